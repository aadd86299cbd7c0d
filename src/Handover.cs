using System.IO;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App;

/// <summary>
/// The identity an unelevated copy hands to the elevated copy it starts ("/yetki"), so that
/// viewers find this machine again under the same ID and password.
/// </summary>
internal static class Handover
{
    public static string? SessionId { get; private set; }
    public static string? Password { get; private set; }

    /// <summary>Writes the handover file and returns its path, the argument of "/yetki".</summary>
    public static string Write(string sessionId, string password)
    {
        var path = Path.Combine(Path.GetTempPath(), "deskwarp-yetki-" + Guid.NewGuid().ToString("N"));
        File.WriteAllLines(path, [sessionId, password]);
        return path;
    }

    public static void Read(string? source)
    {
        try
        {
            if (source is null || !File.Exists(source))
                return;
            var lines = File.ReadAllLines(source);
            File.Delete(source);
            if (lines.Length >= 2 && Credentials.IsValidSessionId(lines[0]))
            {
                SessionId = lines[0];
                Password = lines[1];
            }
        }
        catch
        { }
    }
}
