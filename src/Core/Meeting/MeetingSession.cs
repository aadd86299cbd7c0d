using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Meeting;

/// <summary>One member's connection to a meeting room on the support server.</summary>
public sealed class MeetingSession : IAsyncDisposable
{
    /// <summary>What a planned meeting reserved on the server: its number, key and password.</summary>
    public sealed record Plan(string Id, string Key, string Password);

    public event Action? CaptionsChanged;
    public event Action<int, byte, int, byte[]>? AudioReceived;
    public event Action<int, VideoFrame>? VideoReceived;
    public event Action<int, VideoFrame>? ScreenReceived;
    public event Action<int, bool>? ScreenChanged;
    public event Action<int>? ScreenTakenOver;
    public event Action? ScreenStopRequested;
    public event Action<int>? SyncRequested;
    public event Action? RosterChanged;
    public event Action<int, bool>? CameraChanged;
    public event Action<int, bool>? MicrophoneChanged;
    public event Action<int, string>? ChatReceived;
    public event Action<MeetingKnock>? Knock;
    public event Action<int>? KnockWithdrawn;
    public event Action<int>? LimitWarning;
    public event Action<string>? RoomFull;
    public event Action? LicenseReported;
    public event Action<string>? Ended;
    public event Action? PermissionsChanged;
    public event Action? MuteRequested;
    public event Action<int, bool>? HandChanged;
    public event Action<bool>? RecordingChanged;

    public static Task<MeetingSession> StartAsync(string relayUrl, string name, string? licenseKey, CancellationToken token,
        Plan? plan, LicenseDevice? device) => throw new NotImplementedException("#9");

    public static Task<MeetingSession> JoinAsync(string relayUrl, string meetingId, string password, string name,
        string? licenseKey, Action onWaiting, CancellationToken token) => throw new NotImplementedException("#9");

    public string MeetingId => throw new NotImplementedException("#9");
    public string Password => throw new NotImplementedException("#9");
    public bool IsOrganizer => throw new NotImplementedException("#9");
    public int MySlot => throw new NotImplementedException("#9");
    public string MyName => throw new NotImplementedException("#9");
    public IReadOnlyList<MeetingMember> Members => throw new NotImplementedException("#9");
    public MeetingMember? Presenter => throw new NotImplementedException("#9");
    public int LimitSeconds => throw new NotImplementedException("#9");
    public bool Recording => throw new NotImplementedException("#9");
    public string License => throw new NotImplementedException("#9");
    public bool CaptionsOn => throw new NotImplementedException("#9");
    public string? CaptionsRefusal => throw new NotImplementedException("#9");
    public MeetingPermission Everyone => throw new NotImplementedException("#9");
    public bool HandRaised => throw new NotImplementedException("#9");
    public bool MuteOnEntry { set => throw new NotImplementedException("#9"); }
    public long SendBacklog => throw new NotImplementedException("#9");

    public void SendAudio(byte codec, byte[] data) => throw new NotImplementedException("#9");
    public void SendVideo(bool key, int width, int height, byte[] data) => throw new NotImplementedException("#9");
    public void SendScreen(bool key, int width, int height, byte[] data) => throw new NotImplementedException("#9");
    public void RequestSync(int slot) => throw new NotImplementedException("#9");
    public bool Can(MeetingPermission permission) => throw new NotImplementedException("#9");
    public MeetingPermission PermissionsOf(int slot) => throw new NotImplementedException("#9");
    public bool ConsumeMute() => throw new NotImplementedException("#9");
    public void SetMicrophone(bool on) => throw new NotImplementedException("#9");
    public void SetCamera(bool on) => throw new NotImplementedException("#9");
    public void SetScreen(bool on) => throw new NotImplementedException("#9");
    public void StopScreenOf(int slot) => throw new NotImplementedException("#9");
    public void SetCaptions(bool on) => throw new NotImplementedException("#9");
    public void SetEveryone(MeetingPermission permission, bool allowed) => throw new NotImplementedException("#9");
    public void SetPermission(int slot, MeetingPermission permission, bool allowed) => throw new NotImplementedException("#9");
    public void Admit(int slot) => throw new NotImplementedException("#9");
    public void Reject(int slot) => throw new NotImplementedException("#9");
    public void GiveFloor(int slot) => throw new NotImplementedException("#9");
    public void MuteAll() => throw new NotImplementedException("#9");
    public void Mute(int slot) => throw new NotImplementedException("#9");
    public void Remove(int slot) => throw new NotImplementedException("#9");
    public void SetHand(bool raised) => throw new NotImplementedException("#9");
    public void SetRecording(bool on) => throw new NotImplementedException("#9");
    public bool SendChat(string text) => throw new NotImplementedException("#9");
    public ValueTask DisposeAsync() => throw new NotImplementedException("#9");
}

public sealed class MeetingException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed record MeetingMember(int Slot, string Name, string Version, bool Microphone, bool Camera, bool Hand);

public sealed record MeetingKnock(int Slot, string Name);

/// <summary>A compressed picture from a member's camera or screen.</summary>
public sealed record VideoFrame(bool Key, int Width, int Height, byte[] Data);

[Flags]
public enum MeetingPermission
{
    None = 0,
    Microphone = 1,
    Camera = 2,
    Screen = 4,
    Chat = 8,
    All = Microphone | Camera | Screen | Chat
}

public static class MeetingPermissionNames
{
    public static IReadOnlyList<MeetingPermission> Order { get; } =
        [MeetingPermission.Microphone, MeetingPermission.Camera, MeetingPermission.Screen, MeetingPermission.Chat];

    public static string Label(MeetingPermission permission) => throw new NotImplementedException("#9");
}

public enum MeetingView { Auto, Grid, Speaker }

public sealed class MeetingStage
{
    public int? Featured => throw new NotImplementedException("#9");
    public int? Pinned => throw new NotImplementedException("#9");
    public MeetingView View { get; set; }
    public void Update(DateTime now, int mySlot, IEnumerable<int> slots, Func<int, bool> isSpeaking) => throw new NotImplementedException("#9");
    public bool IsSpeakerView(int tileCount) => throw new NotImplementedException("#9");
    public void TogglePin(int slot) => throw new NotImplementedException("#9");
}

public static class MeetingClock
{
    public static bool ShowCountdown(TimeSpan left) => throw new NotImplementedException("#9");
    public static string Format(TimeSpan left) => throw new NotImplementedException("#9");
}
