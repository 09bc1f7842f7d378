/*
 * Checks for updates at startup against a fixed appcast URL and asks the user before downloading
 * one. App.OnStartup calls Initialize, which starts the check, sets OpenDownloadPage and
 * subscribes the handler. The handler ignores null results and downloads only when the user
 * answers Yes. Any exception is shown in an error message box instead of leaving the event.
 */
using System;
using AutoUpdaterDotNET;

namespace SmartNodeOps
{
    public static class Updater
    {
        public static void Initialize()
        {
            AutoUpdater.Start("https://updates.example/SmartNodeOps/appcast.xml");
            AutoUpdater.OpenDownloadPage = true;
            AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
        }

        private static void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            try
            {
                if (args is not null && args.IsUpdateAvailable)
                {
                    var result = System.Windows.MessageBox.Show(
                        @"A new version is available. Do you want to update now?",
                        @"Update Available",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Information);

                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        AutoUpdater.DownloadUpdate(args);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the application keeps running.
                System.Windows.MessageBox.Show($"Update check failed: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
