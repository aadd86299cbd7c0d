namespace RemoteDesktop.Core.Protocol;

/// <summary>
/// Meeting frames (120-179). Relayed media carry the sender's slot in front of what the member sent:
/// audio (codec byte, seq, data), video and screen (key, width, height, data), chat (text).
/// Frames 150 and up are the organizer's and are ignored from anyone else.
/// </summary>
public static partial class MessageType
{
    public const byte MeetingStart = 120;
    public const byte MeetingJoin = 121;
    public const byte MeetingWelcome = 122;
    public const byte MeetingRefused = 123;
    public const byte MeetingWaiting = 124;
    public const byte MeetingKnocked = 125;
    public const byte MeetingKnockWithdrawn = 126;
    public const byte MeetingRoster = 127;
    public const byte MeetingEnded = 128;
    public const byte MeetingLimitWarning = 129;
    public const byte MeetingLicense = 130;
    public const byte MeetingFull = 131;
    public const byte MeetingMuteRequest = 132;
    public const byte MeetingTakenOver = 133;
    public const byte MeetingStopRequest = 134;
    public const byte MeetingAudioFrame = 140;
    public const byte MeetingVideoFrame = 141;
    public const byte MeetingScreenFrame = 142;
    public const byte MeetingSync = 143;
    public const byte MeetingChat = 144;
    public const byte MeetingMicrophoneState = 145;
    public const byte MeetingCameraState = 146;
    public const byte MeetingHand = 147;
    public const byte MeetingPresenting = 148;
    public const byte MeetingAdmit = 150;
    public const byte MeetingReject = 151;
    public const byte MeetingRemove = 152;
    public const byte MeetingGiveFloor = 153;
    public const byte MeetingMute = 154;
    public const byte MeetingStopScreen = 155;
    public const byte MeetingAllow = 156;
    public const byte MeetingRecording = 157;
    public const byte MeetingMuteOnEntry = 158;
    public const byte MeetingCaptionState = 159;
}
