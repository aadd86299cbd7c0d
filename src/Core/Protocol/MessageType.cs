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
}
