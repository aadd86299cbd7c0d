namespace RemoteDesktop.Core.Protocol;

/// <summary>Which peer versions know which features; compared with <see cref="Config.Branding.Version"/> on the other side.</summary>
public static class Capabilities
{
    /// <summary>A peer that never said its version (older than 1.4).</summary>
    public static readonly Version Unknown = new(0, 0);
    public static readonly Version Chat = new(1, 5);
    private static readonly Version MeetingPermissions = new(1, 8);
    private static readonly Version MeetingRecording = new(1, 9);
    private static readonly Version MeetingCaptions = new(2, 0);

    public static bool Supports(Version peer, Version required) => peer >= required;

    public static bool SupportsMeetingRecording(string version) => Supports(version, MeetingRecording);
    public static bool SupportsMeetingCaptions(string version) => Supports(version, MeetingCaptions);
    public static bool SupportsMeetingPermissions(string version) => Supports(version, MeetingPermissions);

    private static bool Supports(string version, Version required) => Version.TryParse(version, out var v) && Supports(v, required);
}
