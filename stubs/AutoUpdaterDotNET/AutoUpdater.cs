// Stand-in for the Autoupdater.NET.Official package, which the registry here does not serve.
// It holds only the members SmartNodeOps calls: it reads the update feed, compares the feed's
// version with the running program's, and opens the feed's download page with the system shell.
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

public class UpdateInfoEventArgs : EventArgs
{
    public bool IsUpdateAvailable { get; internal set; }

    internal string? DownloadUrl { get; set; }
}

public static class AutoUpdater
{
    private static string? _appCast;

    /// <summary>
    /// When set, DownloadUpdate opens the feed's url in the system shell.
    /// </summary>
    public static bool OpenDownloadPage;

    public static event CheckForUpdateEventHandler? CheckForUpdateEvent;

    /// <summary>
    /// Checks the feed last given to Start(string) again.
    /// </summary>
    public static void Start()
    {
        Start(_appCast!);
    }

    /// <summary>
    /// Fetches the feed without blocking the caller, then raises CheckForUpdateEvent on the
    /// caller's SynchronizationContext, where it had one. A feed that cannot be fetched or read
    /// reports no update.
    /// </summary>
    public static void Start(string appCast)
    {
        _appCast = appCast;
        var context = SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            var args = new UpdateInfoEventArgs();
            try
            {
                using var client = new HttpClient();
                var item = XDocument.Parse(await client.GetStringAsync(appCast)).Descendants("item").First();
                args.DownloadUrl = (string?)item.Element("url");
                var version = Version.Parse((string)item.Element("version")!);
                args.IsUpdateAvailable = version > Assembly.GetEntryAssembly()?.GetName().Version;
            }
            catch (Exception)
            {
                // Left as no update available.
            }

            if (context is null)
            {
                CheckForUpdateEvent?.Invoke(args);
            }
            else
            {
                context.Post(_ => CheckForUpdateEvent?.Invoke(args), null);
            }
        });
    }

    public static void DownloadUpdate(UpdateInfoEventArgs args)
    {
        if (OpenDownloadPage && args.DownloadUrl is not null)
        {
            Process.Start(new ProcessStartInfo(args.DownloadUrl) { UseShellExecute = true });
        }
    }
}
