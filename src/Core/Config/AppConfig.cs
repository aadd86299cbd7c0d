using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RemoteDesktop.Core.Config;

/// <summary>
/// Settings kept as JSON: one file per user for the desktop window, one for the machine that the
/// installed service and its agent read.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string UserPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DeskWarp", "ayarlar.json");

    public static string MachinePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeskWarp", "ayarlar.json");

    public string RelayUrl { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Password { get; set; } = "";
    public string Language { get; set; } = "auto";
    public string? UpdateUrl { get; set; }

    public bool AllowInput { get; set; } = true;
    public bool AllowFiles { get; set; } = true;
    public bool AllowRun { get; set; } = true;

    public bool RecordSessions { get; set; }
    public string RecordFolder { get; set; } = "";
    public int RecordKeepDays { get; set; } = 30;

    public string MeetingBackground { get; set; } = "none";
    public string MeetingBackgroundPicture { get; set; } = "";
    public int MeetingBlurLevel { get; set; } = 5;
    public string MeetingCaptionSpeak { get; set; } = "";
    public string MeetingCaptionRead { get; set; } = "";

    public string License { get; set; } = "";
    public string LicenseState { get; set; } = "";
    public string Device { get; set; } = "";
    public string OrganizerEmail { get; set; } = "";
    public string InviteToken { get; set; } = "";
    public List<PlannedMeeting> PlannedMeetings { get; set; } = [];

    /// <summary>The machine install is complete: a support server and an identity to register under.</summary>
    [JsonIgnore]
    public bool IsConfigured => RelayUrl.Trim().Length > 0 && Credentials.IsValidSessionId(SessionId) && Password.Length > 0;

    /// <summary>A licence key is set and the support server last said it is valid.</summary>
    [JsonIgnore]
    public bool Licensed => GetLicense().Length > 0 && LicenseState == "ok";

    public string GetLicense() => License ?? "";

    public string GetInviteToken() => InviteToken ?? "";

    public void SetInviteToken(string? token) => InviteToken = token ?? "";

    /// <summary>A stable identifier of this installation, made on first use.</summary>
    public string DeviceId()
    {
        if (string.IsNullOrEmpty(Device))
            Device = Guid.NewGuid().ToString("N");
        return Device;
    }

    /// <summary>Never throws and never returns null: a missing or unreadable file gives the defaults.</summary>
    public static AppConfig Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Json) ?? new AppConfig();
        }
        catch
        { }

        return new AppConfig();
    }

    /// <summary>The settings whose language drives the windows: the user's own.</summary>
    public static AppConfig LoadForUi() => Load(UserPath);

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
