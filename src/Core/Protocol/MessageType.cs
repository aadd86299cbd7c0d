namespace RemoteDesktop.Core.Protocol;

/// <summary>
/// Frame type bytes. Ranges: 1-49 remote sessions and screen, 50-79 files, 80-109 clipboard, chat,
/// voice and camera, 110-119 session recording, 120-179 meetings, 180-199 invitations, 200-209 captions.
/// Frames 10 and 11 carry the same payloads as the records of a session recording.
/// </summary>
public static partial class MessageType
{
    public const byte HostRegister = 1;
    public const byte ViewerConnect = 2;
    public const byte Accepted = 3;
    public const byte Refused = 4;
    public const byte ViewerJoined = 5;
    public const byte ViewerLeft = 6;
    public const byte Reconnect = 7;
    public const byte Envelope = 8;
    public const byte ScreenInfo = 10;
    public const byte Frame = 11;
    public const byte Hello = 12;
    public const byte Identity = 13;
    public const byte Permissions = 14;
    public const byte Monitors = 15;
    public const byte Rate = 16;
    public const byte InputBlocked = 17;
    public const byte Notice = 18;
    public const byte Diagnostic = 19;
    public const byte CoOperators = 20;
    public const byte Quality = 21;
    public const byte KeyFrame = 22;
    public const byte SelectMonitor = 23;
    public const byte Mouse = 24;
    public const byte Key = 25;
    public const byte Elevate = 26;
    public const byte Restart = 27;
    public const byte RestartFailed = 28;
    public const byte UpdateSuggested = 29;
    public const byte Bye = 30;
    public const byte FrameAck = 31;
}
