using System.IO;
using System.Text.Json;

namespace RemoteDesktop.App.Update;

internal static class UpdateRelay
{
    /// <summary>
    /// Folder is settable, and every path below is rebuilt from it on each access.
    /// </summary>
    internal static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeskWarp");

    public static string RequestPath => Path.Combine(Folder, "guncelle-simdi");

    public static string StatePath => Path.Combine(Folder, "guncelleme.json");

    public static bool Request()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Only the file's existence matters to TakeRequest; the timestamp is informational.
            File.WriteAllText(RequestPath, DateTime.UtcNow.ToString("O"));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static State? Read()
    {
        try
        {
            if (!File.Exists(StatePath))
                return null;

            // Sharing ReadWrite and Delete keeps a reader from blocking Report's replacing move.
            using var stream = new FileStream(StatePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A missing, empty or malformed file yields null.
            return JsonSerializer.Deserialize<State>(stream);
        }
        catch
        {
            return null;
        }
    }

    public static bool TakeRequest()
    {
        try
        {
            if (!File.Exists(RequestPath))
                return false;

            // Deleting consumes the request so it is acted on once. If the delete fails, false is
            // returned.
            File.Delete(RequestPath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Report(Stage stage, string version, int percent = 0, string detail = "")
    {
        try
        {
            Directory.CreateDirectory(Folder);

            var state = new State(stage, version, percent, detail, DateTime.UtcNow);
            // Writing to a temp file and moving it over the state file keeps readers from seeing
            // half-written JSON.
            var tmp = StatePath + ".yaziliyor";

            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch
        { }
    }

    public enum Stage
    {
        Checking,
        Downloading,
        UpToDate,
        Installed,
        Failed
    }

    public sealed record State(Stage Stage, string Version, int Percent, string Detail, DateTime WrittenUtc);
}
