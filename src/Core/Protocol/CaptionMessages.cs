namespace RemoteDesktop.Core.Protocol;

/// <summary>
/// Caption frames (200-209) on a link of their own: join (meeting id, slot), then audio (spoken
/// language, read language, 16 kHz PCM) up and lines (slot, text) or a refusal (code) down.
/// </summary>
public static partial class MessageType
{
    public const byte CaptionJoin = 200;
    public const byte CaptionAudio = 201;
    public const byte CaptionText = 202;
    public const byte CaptionRefused = 203;
}
