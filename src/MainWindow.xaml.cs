/*
 * Main window of a node tool. Its buttons run install scripts into a rich text output, probe TCP
 * ports 31400–31409 on a host the user enters, time a 5 MB test download and add a matching
 * firewall rule. The port check and the speed test share the Cancel button and two flags. Each
 * check refuses to start while the other's flag is set, and Cancel clears both flags, which the
 * loops poll. The port loop runs on a thread-pool task and writes to the UI through
 * Dispatcher.Invoke, while the speed test stays on the UI thread with async reads. The host comes
 * from a SetHostnameDialog kept in a field.
 */
using System.Net.NetworkInformation;
using System.Text;
using AutoUpdaterDotNET;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using SmartNodeOps.InstallScript;
using Button = System.Windows.Controls.Button;
using SmartNodeOps.Options;
using System.Threading.Tasks;
using System.Windows.Controls;
using SmartNodeOps.ViewModels;

namespace SmartNodeOps
{
    public partial class MainWindow
    {
        /// <summary>
        /// Set while the port loop runs; the background loop reads it before each port, and Cancel
        /// or the loop's own end clears it.
        /// </summary>
        private bool isCheckingPorts;
        /// <summary>
        /// Set while the speed test runs; the read loop polls it, and the port check refuses to
        /// start while it is true.
        /// </summary>
        private bool isCheckingSpeed;
        /// <summary>
        /// Kept across checks and cleared at the start of each port check; the summary counts its
        /// lines.
        /// </summary>
        private readonly StringBuilder portResultStringBuilder = new StringBuilder();

        /// <summary>
        /// Last accepted hostname dialog; the port check reads its Hostname.
        /// </summary>
        private SetHostnameDialog? dialog;
        /// <summary>
        /// The speed result divides 40 megabits by the elapsed time, which matches the full 5 MB of
        /// this file.
        /// </summary>
        private const string DownloadUrl = "http://ipv4.download.thinkbroadband.com/5MB.zip";
        /// <summary>
        /// Once true, the port check stops prompting and reuses the hostname stored in the dialog
        /// field.
        /// </summary>
        private bool isHostnameDialogShown;



        public MainWindow()
        {
            InitializeComponent();
            

        }


        private void MainWindow_Load(object sender, EventArgs e)
        {
            AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
            AutoUpdater.Start(); // Start AutoUpdater.NET
        }

        /// <summary>
        /// Null args and "no update" results do nothing, and the download starts only on Yes.
        /// </summary>
        private void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args is not null && args.IsUpdateAvailable)
            {
                var result = System.Windows.MessageBox.Show(
                    @"A new version is available. Do you want to update now?",
                    @"Update Available", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    AutoUpdater.DownloadUpdate(args);
                }
            }
        }
        private async void EnableVirtualMachinePlatformButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the awaited script completes, so a second click
            // cannot start it again.
            EnableVirtualMachinePlatformButton.IsEnabled = false;
            await InstallationScript.RunInstallationScript(OutputTextBox, EnableVirtualMachinePlatformButton);
            EnableVirtualMachinePlatformButton.IsEnabled = true;
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            InstallButton.IsEnabled = false;
            // Runs the download script on a thread-pool thread, and the button is re-enabled only
            // after it finishes.
            await Task.Run(async () =>
            {
                await InstallationScript.RunDownloadScript(OutputTextBox, InstallButton);
            });

            InstallButton.IsEnabled = true;
        }

        private void ClearOutputButton_Click(object sender, RoutedEventArgs e)
        {
            // Removes every block of the output document.
            OutputTextBox.Document.Blocks.Clear();
        }

        /// <summary>
        /// Runs netsh through PowerShell to add an inbound TCP allow rule for 31400–31409, the same
        /// range the port check probes. The calling thread waits until the process exits.
        /// </summary>
        private static void OpenFirewallPorts()
        {
            var command = "netsh advfirewall firewall add rule name='Pi Network Ports' dir=in action=allow protocol=TCP localport=31400-31409";

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-Command \"" + command + "\"",
                Verb = "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (var process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                process.WaitForExit();
            }
        }

        private async void CheckPortsButton_Click(object? sender, RoutedEventArgs e)
        {
            // Only one check may run at a time, because the two checks share the Cancel button and
            // the result box.
            if (isCheckingSpeed)
            {
                ShowErrorMessage("Cannot check ports while checking speed.");
                return;
            }
            // The first check prompts for a host; if the user cancels, nothing starts and the flag
            // stays false, so the next click prompts again.
            if (!isHostnameDialogShown)
            {
                dialog = new SetHostnameDialog();
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                isHostnameDialogShown = true;
            }

            isCheckingPorts = true;
            CheckPortsButton.IsEnabled = false;
            CancelButton.Visibility = Visibility.Visible;
            ResultTextBox.Text = "Checking ports...\n";

            // Not null here: the dialog was either just accepted or stored earlier when the flag
            // was set.
            var hostname = dialog.Hostname;
            portResultStringBuilder.Clear();

            await Task.Run(async () =>
            {
                Dispatcher.Invoke(() =>
                {
                    ResultTextBox.Text = $"Checking ports for IP: {hostname}\n";
                });
                // Ten ports, 31400 to 31409 inclusive, which matches the "out of 10" summary.
                for (var port = 31400; port <= 31409; port++)
                {
                    // Checked once per port, before connecting, so a cancel takes effect only
                    // after the current connect attempt returns.
                    if (!isCheckingPorts)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            ResultTextBox.Text += $"Port check canceled.\n";
                        });
                        break;
                    }

                    try
                    {
                        using var tcpClient = new System.Net.Sockets.TcpClient();
                        // Connect blocks until it succeeds or throws. Any exception, such as a
                        // refused connection, a timeout or an unresolvable host, is recorded as
                        // "not open".
                        tcpClient.Connect(hostname, port);
                        portResultStringBuilder.Append($"Port {port} is open.\n");
                    }
                    catch (Exception)
                    {
                        portResultStringBuilder.Append($"Port {port} is not open.\n");
                    }

                    // Rewrites the whole box each time, so it shows the header and every result so
                    // far.
                    Dispatcher.Invoke(() =>
                    {
                        ResultTextBox.Text = $"Checking ports for IP: {hostname}\n";
                        ResultTextBox.Text += portResultStringBuilder.ToString();
                    });
                    // Adds a 100 ms pause between ports.
                    await Task.Delay(100);
                }

                // Cleared after a normal finish too, so the speed test can start again.
                isCheckingPorts = false;

                // Replaces everything written so far, including a cancel notice, with the final
                // summary.
                Dispatcher.Invoke(() =>
                {
                    CheckPortsButton.IsEnabled = true;
                    CancelButton.Visibility = Visibility.Hidden;
                    ResultTextBox.Text = "Windows firewall ports:\n";

                    ResultTextBox.Text += "\nPort results:\n";
                    ResultTextBox.Text += portResultStringBuilder.ToString();

                    // "is not open" does not contain "is open", so only open ports count. For
                    // example, open results on 31400 and 31401 give 2.
                    var openPortCount = portResultStringBuilder.ToString().Split('\n').Count(line => line.Contains("is open"));
                    ResultTextBox.Text += $"\n{openPortCount} out of 10 ports are open.";
                    
                    // Add specific advice based on the results
                    if (openPortCount >= 3)
                    {
                        // Shown for 3 or more open ports; counts of 1 or 2 get neither message.
                        ResultTextBox.Text += "\n\nPi Consensus container is running and required ports are open.";
                    }

                    if (openPortCount == 0)
                    {
                        ResultTextBox.Text += "\n\nConsider the following steps:\n";
                        ResultTextBox.Text += "1. Check your router's port forwarding settings.\n";
                        ResultTextBox.Text += "2. Run 'Open Firewall Ports' from the 'Options' menu.";
                    }
                });
            });
        }

        /// <summary>
        /// Runs on the UI thread; the awaits resume there, so the direct control updates after the
        /// try block are allowed.
        /// </summary>
        private async void CheckSpeedButton_Click(object? sender, RoutedEventArgs e)
        {
            if (isCheckingPorts)
            {
                ShowErrorMessage("Cannot check speed while checking ports.");
                return;
            }

            isCheckingSpeed = true;
            CheckSpeedButton.IsEnabled = false;
            CancelButton.Visibility = Visibility.Visible;
            ResultTextBox.Text = "Testing...";

            try
            {
                var stopwatch = new Stopwatch();

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));

                    // Returns as soon as the headers arrive, and the body is then read as a
                    // stream.
                    var response = await client.GetAsync(new Uri(DownloadUrl), HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        var buffer = new byte[8192];
                        var totalBytesRead = 0.0;
                        // Timing starts only after the headers, so connecting and waiting for the
                        // response are not counted.
                        stopwatch.Start();

                        while (true)
                        {
                            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                            // A read of zero bytes marks the end of the stream. Cancel clears the
                            // flag and so stops the download.
                            if (bytesRead <= 0 || !isCheckingSpeed) break;

                            totalBytesRead += bytesRead;

                            // Fires on the read that crosses a MiB boundary, whatever its size.
                            if (totalBytesRead % (1024 * 1024) < bytesRead) // Update UI every 1MB downloaded
                            {
                                // For example, after 1 MiB of the 5 MiB file this shows "1.00 MB
                                // (20.00%)"; the percentage assumes a 5 MiB total.
                                var downloaded = totalBytesRead / (1024 * 1024); // MB
                                var percentage = totalBytesRead / (5 * 1024 * 1024) * 100;
                                Dispatcher.Invoke(() =>
                                {
                                    ResultTextBox.Text = $"Downloaded {downloaded:F2} MB ({percentage:F2}%)\n";
                                });
                            }
                        }

                        stopwatch.Stop();
                    }
                }

                var elapsedTime = stopwatch.Elapsed.TotalSeconds;
                // 5 MB times 8 bits gives 40 megabits. A download that takes 8 s reports 5.00
                // Mbps.
                var speedMbps = 40.0 / elapsedTime;

                // A canceled test reports no speed.
                if (isCheckingSpeed)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ResultTextBox.Text += $"\nDownload speed: {speedMbps:F2} Mbps";
                    });
                }
            }
            catch (Exception)
            {
                // Any failure, whether an HTTP error status, a network error or a stream error,
                // ends with this line, and the code below still restores the button.
                Dispatcher.Invoke(() =>
                {
                    ResultTextBox.Text += $"\nError occurred";
                });
            }

            // Reached after success, cancel or error, so the Cancel button and the speed button
            // always return to their idle state.
            isCheckingSpeed = false;
            CheckSpeedButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Clears the flags. The port loop stops at its next port and the speed test at its next
        /// read; each restores its own button then, so a new check cannot start beside the old one.
        /// </summary>
        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            isCheckingPorts = false;
            isCheckingSpeed = false;
            CancelButton.Visibility = Visibility.Hidden;
            ResultTextBox.Text += "\nOperation canceled.";
        }

        private void SetHostnameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The new host replaces the stored one only on OK; if the user cancels, the previous
            // hostname stays.
            var dialog = new SetHostnameDialog();
            if (dialog.ShowDialog() == true)
            {
                this.dialog = dialog;
                isHostnameDialogShown = true;
            }
        }

        private void OpenFirewallPortsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenFirewallPorts();
            // Appended once the process has exited; the process's exit code is not checked.
            ResultTextBox.Text += "\nOpened Windows firewall ports.";
        }

        private static void ShowErrorMessage(string message)
        {
            // Used to refuse a check that would overlap the one already running.
            System.Windows.MessageBox.Show(message, @"Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

    }
}
