using System.IO;

namespace RemoteDesktop.App.Ui;

/// <summary>
/// A second desktop copy asks the running one to come forward by touching a file in the user's
/// folder; the running window watches for it.
/// </summary>
internal static class SingleInstance
{
    private static string SignalPath => Path.Combine(Path.GetDirectoryName(Core.Config.AppConfig.UserPath)!, "goster");

    public static void Broadcast()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SignalPath)!);
            File.WriteAllText(SignalPath, DateTime.UtcNow.ToString("O"));
        }
        catch
        { }
    }

    /// <summary>Calls <paramref name="show"/> on the watcher's thread each time a second copy signals.</summary>
    public static IDisposable? Listen(Action show)
    {
        try
        {
            var folder = Path.GetDirectoryName(SignalPath)!;
            Directory.CreateDirectory(folder);
            var watcher = new FileSystemWatcher(folder, Path.GetFileName(SignalPath));
            watcher.Created += (_, _) => show();
            watcher.Changed += (_, _) => show();
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch
        {
            return null;
        }
    }
}
