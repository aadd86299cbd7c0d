namespace RemoteDesktop.Core.Protocol;

public static class Capabilities
{
    public static readonly Version Unknown = new(0, 0);
    public static readonly Version Chat = new(1, 5);

    public static bool Supports(Version peer, Version required) => throw new NotImplementedException("#3");
    public static bool SupportsMeetingRecording(string version) => throw new NotImplementedException("#3");
    public static bool SupportsMeetingCaptions(string version) => throw new NotImplementedException("#3");
    public static bool SupportsMeetingPermissions(string version) => throw new NotImplementedException("#3");
}
