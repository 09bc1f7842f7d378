/*
 * Drives an installer screen with two public entry points. One enables two Windows optional
 * features by running dism under PowerShell. The other downloads three installers into a fixed
 * folder on drive C and then runs each one in turn. Both first disable the given button and clear
 * the given RichTextBox on the UI dispatcher. They then stream each child process's stdout and
 * stderr lines into that box in black and red, with status lines in blue or green. Every step is
 * awaited before the next one starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;

namespace SmartNodeOps.InstallScript
{
    public static class InstallationScript
    {
        /// <summary>
        /// Each command is awaited, so the second starts only after the first process has exited.
        /// ExecutePowerShellCommand reports failures in the box instead of throwing, so control
        /// always reaches the final line that re-enables the button.
        /// </summary>
        public static async Task RunInstallationScript(System.Windows.Controls.RichTextBox outputTextBox, System.Windows.Controls.Button installButton)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                installButton.IsEnabled = false;
                ClearOutputTextBox(outputTextBox);
            });

            // /all also enables any parent features the named feature depends on, and /norestart
            // stops dism from rebooting the machine by itself.
            await ExecutePowerShellCommand("dism.exe /online /enable-feature /featurename:Microsoft-Windows-Subsystem-Linux /all /norestart", outputTextBox);
            await ExecutePowerShellCommand("dism.exe /online /enable-feature /featurename:VirtualMachinePlatform /all /norestart", outputTextBox);

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => installButton.IsEnabled = true);
        }

        /// <summary>
        /// Runs the command through powershell -Command with the command wrapped in double quotes.
        /// Completion is reported once the process exits, whatever its exit code. Only exceptions
        /// from starting or waiting reach the catch, which shows them in red.
        /// </summary>
        private static async Task ExecutePowerShellCommand(string command, System.Windows.Controls.RichTextBox outputTextBox)
        {
            // This is awaited so the header line is in the box before any output from the process
            // can arrive.
            await outputTextBox.Dispatcher.InvokeAsync(() => AppendToOutputTextBox(outputTextBox, $"Executing command: {command}\n", Brushes.Black));

            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "powershell.exe";
                    process.StartInfo.Arguments = $"-Command \"{command}\"";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    // Redirecting the streams requires UseShellExecute to be false, and
                    // CreateNoWindow keeps a console window from appearing.
                    process.StartInfo.UseShellExecute = false;

                    process.OutputDataReceived += (sender, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            // These handlers run off the UI thread, so each line is marshalled
                            // across with a blocking Invoke. Blank lines are dropped, and so is
                            // the null that marks the end of the stream.
                            outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, e.Data, Brushes.Black));
                        }
                    };

                    process.ErrorDataReceived += (sender, e) =>
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data))
                        {
                            outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, e.Data, Brushes.Red));
                        }
                    };

                    process.Start();

                    // Asynchronous reading has to begin after Start and before the wait, so the
                    // child never stalls on a full pipe.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // Awaiting the exit keeps the UI thread free while the child process runs.
                    await process.WaitForExitAsync();

                    outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Command execution completed.\n", Brushes.Green));
                }
            }
            catch (Exception ex)
            {
                outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Failed to execute command: {ex.Message}\n", Brushes.Red));
            }
        }

        /// <summary>
        /// Returns true when the folder exists afterwards, whether it was created now or already
        /// present. After logging the exception it returns false, and the caller uses that result
        /// to decide whether to go on.
        /// </summary>
        private static bool CreateDirectory(string directoryPath, System.Windows.Controls.RichTextBox outputTextBox)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                    outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Created directory: {directoryPath}\n", Brushes.Black));
                }
                else
                {
                    outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Directory already exists: {directoryPath}\n", Brushes.Black));
                }
                return true;
            }
            catch (Exception ex)
            {
                outputTextBox.Dispatcher.Invoke(() =>
                {
                    AppendToOutputTextBox(outputTextBox, $"Failed to create directory: {directoryPath}\n", Brushes.Red);
                    AppendToOutputTextBox(outputTextBox, ex.Message, Brushes.Red);
                });
                return false;
            }
        }

        public static async Task RunDownloadScript(System.Windows.Controls.RichTextBox outputTextBox, System.Windows.Controls.Button installButton)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                installButton.IsEnabled = false;
                ClearOutputTextBox(outputTextBox);
            });

            // This is a fixed absolute path. Files left here by an earlier run are overwritten,
            // because File.Create truncates them.
            string downloadDir = Path.Combine("C:\\", "pinodechat_temp");
            if (CreateDirectory(downloadDir, outputTextBox))
            {
                // fileUrls and fileNames are parallel arrays: the URL at index i is saved under
                // the name at index i. The loop runs over fileUrls.Length, so fileNames must be at
                // least as long.
                string[] fileUrls = {
                    "https://wslstorestorage.blob.core.windows.net/wslblob/wsl_update_x64.msi",
                    "https://desktop.docker.com/win/main/amd64/85629/Docker%20Desktop%20Installer.exe",
                    "https://node-cdn.minepi.com/Pi%20Network%20Setup%200.4.5.exe"
                };

                // Each file's extension decides how InstallFileAsync launches it, and the order of
                // this array is also the install order.
                string[] fileNames = {
                    "wsl_update_x64.msi",
                    "DockerDesktopInstaller.exe",
                    "PiNetworkSetup.exe"
                };

                // A failed download leaves a missing or partial file, so nothing is installed then.
                if (await DownloadFilesAsync(fileUrls, fileNames, downloadDir, outputTextBox))
                {
                    await InstallFilesAsync(fileNames, downloadDir, outputTextBox);
                }

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => installButton.IsEnabled = true);
            }
        }

        /// <summary>
        /// Downloads one file at a time and carries on after a failure, so every failure gets
        /// logged. The non-short-circuit &amp;= makes the result false as soon as any download
        /// fails. For example, results true, false, true give true, then false, then false.
        /// </summary>
        private static async Task<bool> DownloadFilesAsync(string[] fileUrls, string[] fileNames, string downloadDir, System.Windows.Controls.RichTextBox outputTextBox)
        {
            bool allDownloaded = true;
            for (int i = 0; i < fileUrls.Length; i++)
            {
                string fileUrl = fileUrls[i];
                string fileName = fileNames[i];
                string outputFilePath = Path.Combine(downloadDir, fileName);
                allDownloaded &= await DownloadFileAsync(fileUrl, outputFilePath, outputTextBox);
            }
            return allDownloaded;
        }

        private static async Task<bool> DownloadFileAsync(string url, string outputFilePath, System.Windows.Controls.RichTextBox outputTextBox)
        {
            try
            {
                // A new HttpClient is made for each file. ResponseHeadersRead returns once the
                // headers arrive, so the body streams to disk instead of being buffered in memory.
                using (HttpClient httpClient = new HttpClient())
                using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws here, before any file is created, and the catch
                    // turns it into a red line and a false result.
                    response.EnsureSuccessStatusCode();

                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                    using (FileStream fileStream = File.Create(outputFilePath))
                    {
                        // If the copy fails partway, the partial file stays on disk. False is
                        // still returned, so the install step is skipped.
                        await contentStream.CopyToAsync(fileStream);
                    }
                }

                outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Downloaded file: {outputFilePath}", Brushes.Green));
                return true;
            }
            catch (Exception ex)
            {
                outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Download failed: {ex.Message}", Brushes.Red));
                return false;
            }
        }

        /// <summary>
        /// Installs in array order, one at a time. InstallFileAsync catches its own exceptions, so
        /// a failed install does not stop the next one.
        /// </summary>
        private static async Task InstallFilesAsync(string[] fileNames, string downloadDir, System.Windows.Controls.RichTextBox outputTextBox)
        {
            foreach (string fileName in fileNames)
            {
                string filePath = Path.Combine(downloadDir, fileName);
                await InstallFileAsync(filePath, outputTextBox);
            }
        }

        private static async Task InstallFileAsync(string filePath, System.Windows.Controls.RichTextBox outputTextBox)
        {
            try
            {
                outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Installing file: {filePath}", Brushes.Blue));

                // The launcher is chosen by extension, using a case-sensitive, culture-aware
                // match. A .msi file goes to msiexec. A .exe file is run directly with the single
                // argument install. Anything else is run as a PowerShell script file.
                if (filePath.EndsWith(".msi"))
                {
                    // Install .msi files silently
                    string arguments = $"/i \"{filePath}\" /qn";
                    await ExecuteProcessAsync("msiexec.exe", arguments, outputTextBox);
                }
                else if (filePath.EndsWith(".exe"))
                {
                    string arguments = "install";
                    await ExecuteProcessAsync(filePath, arguments, outputTextBox);
                }
                else
                {
                    await ExecuteProcessAsync("powershell.exe", $"-ExecutionPolicy Bypass -File \"{filePath}\"", outputTextBox);
                }

                // Reached only when ExecuteProcessAsync returned without throwing, which means the
                // exit code was 0 or 3010.
                outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Installation completed: {filePath}", Brushes.Green));
            }
            catch (Exception ex)
            {
                outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, $"Installation failed: {ex.Message}", Brushes.Red));
            }
        }

        /// <summary>
        /// Uses the same launch and streaming setup as ExecutePowerShellCommand but has no catch. A
        /// start failure or a rejected exit code propagates to InstallFileAsync, which reports it.
        /// </summary>
        private static async Task ExecuteProcessAsync(string fileName, string arguments, System.Windows.Controls.RichTextBox outputTextBox)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;

                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, e.Data, Brushes.Black));
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        outputTextBox.Dispatcher.Invoke(() => AppendToOutputTextBox(outputTextBox, e.Data, Brushes.Red));
                    }
                };

                process.Start();

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                await process.WaitForExitAsync();

                // 3010 is Windows Installer's success that asks for a restart.
                if (process.ExitCode != 0 && process.ExitCode != 3010)
                {
                    // This is thrown inside the using block, so the process is disposed before the
                    // caller's catch runs.
                    throw new InvalidOperationException($"{fileName} exited with code {process.ExitCode}");
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread, which is why every caller goes through the dispatcher. The
        /// empty range at ContentEnd receives the text, which appends it to the document. Only that
        /// newly inserted run takes the colour.
        /// </summary>
        private static void AppendToOutputTextBox(System.Windows.Controls.RichTextBox outputTextBox, string text, Brush color)
        {
            var textRange = new System.Windows.Documents.TextRange(outputTextBox.Document.ContentEnd, outputTextBox.Document.ContentEnd)
            {
                Text = text + "\n"
            };
            textRange.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, color);
        }

        private static void ClearOutputTextBox(System.Windows.Controls.RichTextBox outputTextBox)
        {
            // Removes all blocks, leaving an empty document for the new run's output.
            outputTextBox.Document.Blocks.Clear();
        }
    }
}
