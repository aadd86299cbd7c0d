/*
 * Connects one member to a meeting room through a relay. StartAsync or JoinAsync sends the opening
 * request and waits, possibly in the waiting room, for a welcome frame. That frame builds the
 * session and starts a background loop that turns incoming frames into events. The loop keeps the
 * roster, permissions, captions, licence and pending-mute state that the properties read. Outgoing
 * actions are single frames sent on the same link. DisposeAsync closes the link and waits for the
 * loop, so Ended is raised only when the room or the link ends without the member leaving.
 */
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.Meeting;

/// <summary>One member's connection to a meeting room on the support server.</summary>
public sealed class MeetingSession : IAsyncDisposable
{
    /// <summary>What a planned meeting reserved on the server: its number, key and password.</summary>
    public sealed record Plan(string Id, string Key, string Password);

    /// <summary>
    /// Every event below is raised from the receive loop's task, so handlers run on that task and
    /// not on the thread that created the session.
    /// </summary>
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

    private readonly FrameLink _link;
    private readonly Task _loop;
    /// <summary>
    /// Members and permissions are replaced as a whole on each roster frame rather than edited in
    /// place.
    /// </summary>
    private IReadOnlyList<MeetingMember> _members = [];
    private IReadOnlyDictionary<int, MeetingPermission> _permissions = new Dictionary<int, MeetingPermission>();
    /// <summary>
    /// A value of -1 means nobody is presenting, and OnRoster raises ScreenChanged only for slots
    /// of 0 or more.
    /// </summary>
    private int _presenter = -1;
    private int _seq;
    /// <summary>
    /// Set by the welcome frame or by a mute request, and cleared by ConsumeMute.
    /// </summary>
    private bool _mute;
    /// <summary>
    /// Lets the receive loop tell the member's own leave apart from the room or link ending.
    /// </summary>
    private bool _leaving;

    private MeetingSession(FrameLink link, PayloadReader welcome)
    {
        _link = link;
        (MeetingId, Password, MySlot, LimitSeconds, _mute) = (welcome.Text(), welcome.Text(), welcome.Int(), welcome.Int(), welcome.Bool());
        ReadRoster(welcome);
        // The loop starts only after the first roster is read, so the initial state is complete
        // before any event can fire.
        _loop = Task.Run(ReceiveAsync);
    }

    /// <summary>
    /// A missing plan, device or licence key goes out as empty strings, because PayloadWriter.Text
    /// writes null as "".
    /// </summary>
    public static Task<MeetingSession> StartAsync(string relayUrl, string name, string? licenseKey, CancellationToken token,
        Plan? plan, LicenseDevice? device) =>
        OpenAsync(relayUrl, MeetingStart, new PayloadWriter().Text(name).Text(Branding.Version).Text(licenseKey)
            .Text(device?.DeviceId).Text(device?.Kind).Text(device?.Name).Text(plan?.Id).Text(plan?.Key).Text(plan?.Password).ToArray(),
            null, token);

    /// <summary>Waits in the room's waiting room until the organizer answers; a licence key is only sent when starting.</summary>
    public static Task<MeetingSession> JoinAsync(string relayUrl, string meetingId, string password, string name,
        string? licenseKey, Action onWaiting, CancellationToken token) =>
        OpenAsync(relayUrl, MeetingJoin, new PayloadWriter().Text(meetingId).Text(password).Text(name).Text(Branding.Version).ToArray(),
            onWaiting, token);

    private static async Task<MeetingSession> OpenAsync(string relayUrl, byte type, byte[] request, Action? onWaiting, CancellationToken token)
    {
        var link = await FrameLink.ConnectAsync(relayUrl, token);
        try
        {
            link.Send(type, request);
            // Frames are read until the welcome arrives. A null frame means the link ended before
            // the room answered.
            while (await link.ReceiveAsync(token) is { } frame)
            {
                // Each frame gets its own reader. The welcome's reader is disposed only after the
                // constructor has read everything from it.
                using var r = new PayloadReader(frame.Payload);
                if (frame.Type == MeetingWelcome)
                    return new MeetingSession(link, r);
                // Each waiting frame calls onWaiting. StartAsync passes no callback, so only
                // joiners hear about the waiting room.
                if (frame.Type == MeetingWaiting)
                    onWaiting?.Invoke();
                else if (frame.Type is MeetingRefused or MeetingEnded)
                    throw new MeetingException(r.Text(), Texts.MeetingEndedClosed);
            }
            // The link closed without a welcome, refusal or end, so the result is reported with
            // the code "CLOSED".
            throw new MeetingException("CLOSED", Texts.MeetingEndedClosed);
        }
        catch
        {
            // Any failure, including cancellation and the refusals above, closes the link before
            // rethrowing, so no connection is left open without a session to own it.
            link.Close();
            throw;
        }
    }

    public string MeetingId { get; }
    public string Password { get; }
    /// <summary>
    /// Slot 0 is the organizer, which is also why PermissionsOf grants slot 0 every permission.
    /// </summary>
    public bool IsOrganizer => MySlot == 0;
    public int MySlot { get; }
    /// <summary>
    /// Returns an empty string when the member's own slot is missing from the current roster.
    /// </summary>
    public string MyName => Members.FirstOrDefault(m => m.Slot == MySlot)?.Name ?? "";
    public IReadOnlyList<MeetingMember> Members => _members;
    public MeetingMember? Presenter => Members.FirstOrDefault(m => m.Slot == _presenter);
    public int LimitSeconds { get; }
    public bool Recording { get; private set; }
    public string License { get; private set; } = "";
    public bool CaptionsOn { get; private set; }
    public string? CaptionsRefusal { get; private set; }
    public MeetingPermission Everyone { get; private set; } = MeetingPermission.All;
    public bool HandRaised { get; private set; }
    /// <summary>
    /// This property is write-only: setting it sends a frame at once and stores nothing locally.
    /// </summary>
    public bool MuteOnEntry { set => _link.Send(MeetingMuteOnEntry, Flag(value)); }
    public long SendBacklog => _link.Backlog;

    /// <summary>
    /// Interlocked gives concurrent callers distinct sequence numbers. The first frame sent carries
    /// 1.
    /// </summary>
    public void SendAudio(byte codec, byte[] data) =>
        _link.Send(MeetingAudioFrame, new PayloadWriter().Byte(codec).Int(Interlocked.Increment(ref _seq)).Bytes(data).ToArray());
    public void SendVideo(bool key, int width, int height, byte[] data) => _link.Send(MeetingVideoFrame, Picture(key, width, height, data));
    public void SendScreen(bool key, int width, int height, byte[] data) => _link.Send(MeetingScreenFrame, Picture(key, width, height, data));
    public void RequestSync(int slot) => _link.Send(MeetingSync, Slot(slot));
    /// <summary>
    /// Any overlap counts. For example, Can(Microphone | Camera) is true when only Camera is
    /// allowed.
    /// </summary>
    public bool Can(MeetingPermission permission) => (PermissionsOf(MySlot) & permission) != 0;
    /// <summary>
    /// Permissions resolve in three steps: the organizer always has All, then the roster's entry
    /// for the slot is used, then the room default Everyone.
    /// </summary>
    public MeetingPermission PermissionsOf(int slot) =>
        slot == 0 ? MeetingPermission.All : _permissions.TryGetValue(slot, out var p) ? p : Everyone;

    /// <summary>True once for each mute asked of me, including the organizer's mute on entry.</summary>
    public bool ConsumeMute()
    {
        // Reads and clears the flag, so a second call returns false until another mute arrives.
        var mute = _mute;
        _mute = false;
        return mute;
    }

    public void SetMicrophone(bool on) => _link.Send(MeetingMicrophoneState, Flag(on));
    public void SetCamera(bool on) => _link.Send(MeetingCameraState, Flag(on));
    public void SetScreen(bool on) => _link.Send(MeetingPresenting, Flag(on));
    public void StopScreenOf(int slot) => _link.Send(MeetingStopScreen, Slot(slot));
    public void SetCaptions(bool on) => _link.Send(MeetingCaptionState, Flag(on));
    /// <summary>
    /// Slot -1 addresses the room default rather than a single member.
    /// </summary>
    public void SetEveryone(MeetingPermission permission, bool allowed) => SetPermission(-1, permission, allowed);
    public void SetPermission(int slot, MeetingPermission permission, bool allowed) =>
        _link.Send(MeetingAllow, new PayloadWriter().Int(slot).Int((int)permission).Bool(allowed).ToArray());
    public void Admit(int slot) => _link.Send(MeetingAdmit, Slot(slot));
    public void Reject(int slot) => _link.Send(MeetingReject, Slot(slot));
    public void GiveFloor(int slot) => _link.Send(MeetingGiveFloor, Slot(slot));
    /// <summary>
    /// Slot -1 asks for every member to be muted.
    /// </summary>
    public void MuteAll() => Mute(-1);
    public void Mute(int slot) => _link.Send(MeetingMute, Slot(slot));
    public void Remove(int slot) => _link.Send(MeetingRemove, Slot(slot));

    public void SetHand(bool raised)
    {
        // HandRaised is kept locally. Roster frames raise HandChanged but never write this
        // property.
        HandRaised = raised;
        _link.Send(MeetingHand, Flag(raised));
    }

    public void SetRecording(bool on) => _link.Send(MeetingRecording, Flag(on));

    /// <summary>False, and nothing sent, when chat is not allowed to me.</summary>
    public bool SendChat(string text)
    {
        // The check uses the permissions from the last roster received, so a change still in
        // flight is not seen yet.
        if (!Can(MeetingPermission.Chat))
            return false;
        _link.Send(MeetingChat, new PayloadWriter().Text(text).ToArray());
        return true;
    }

    /// <summary>Leaves the room; the organizer leaving ends it for everyone.</summary>
    public async ValueTask DisposeAsync()
    {
        // The flag is set before closing, so the loop's exit sees it and skips Ended.
        _leaving = true;
        _link.Close();
        // Once this await completes, the loop has finished and no further events can be raised.
        await _loop;
    }

    private static byte[] Flag(bool on) => new PayloadWriter().Bool(on).ToArray();
    private static byte[] Slot(int slot) => new PayloadWriter().Int(slot).ToArray();
    private static byte[] Picture(bool key, int width, int height, byte[] data) =>
        new PayloadWriter().Bool(key).Int(width).Int(height).Bytes(data).ToArray();
    /// <summary>
    /// Reads the fields in the same order Picture writes them: key flag, width, height, data.
    /// </summary>
    private static VideoFrame ReadPicture(PayloadReader r) => new(r.Bool(), r.Int(), r.Int(), r.Bytes());

    private async Task ReceiveAsync()
    {
        // Reported through Ended if the link ends without a MeetingEnded frame giving a reason.
        var reason = "CLOSED";
        try
        {
            // No token is passed, so the loop stops only when the link yields no frame or throws.
            while (await _link.ReceiveAsync(CancellationToken.None) is { } frame)
            {
                using var r = new PayloadReader(frame.Payload);
                switch (frame.Type)
                {
                    // The relay's reason is kept for Ended. Closing the link here makes the next
                    // receive end the loop.
                    case MeetingEnded: reason = r.Text(); _link.Close(); break;
                    case MeetingRoster: OnRoster(r); break;
                    // Fields are read in the event's argument order: a leading Int, then the codec
                    // byte, the sequence Int and the data.
                    case MeetingAudioFrame: AudioReceived?.Invoke(r.Int(), r.Byte(), r.Int(), r.Bytes()); break;
                    case MeetingVideoFrame: VideoReceived?.Invoke(r.Int(), ReadPicture(r)); break;
                    case MeetingScreenFrame: ScreenReceived?.Invoke(r.Int(), ReadPicture(r)); break;
                    case MeetingSync: SyncRequested?.Invoke(r.Int()); break;
                    case MeetingChat: ChatReceived?.Invoke(r.Int(), r.Text()); break;
                    case MeetingKnocked: Knock?.Invoke(new MeetingKnock(r.Int(), r.Text())); break;
                    case MeetingKnockWithdrawn: KnockWithdrawn?.Invoke(r.Int()); break;
                    case MeetingLimitWarning: LimitWarning?.Invoke(r.Int()); break;
                    case MeetingFull: RoomFull?.Invoke(r.Text()); break;
                    case MeetingTakenOver: ScreenTakenOver?.Invoke(r.Int()); break;
                    case MeetingStopRequest: ScreenStopRequested?.Invoke(); break;
                    case MeetingLicense:
                        License = r.Text();
                        LicenseReported?.Invoke();
                        break;
                    case MeetingCaptionState:
                        (CaptionsOn, CaptionsRefusal) = (r.Bool(), r.Text() is { Length: > 0 } refusal ? refusal : null);
                        CaptionsChanged?.Invoke();
                        break;
                    case MeetingMuteRequest:
                        // The flag is set before the event fires, so a handler that calls
                        // ConsumeMute gets true.
                        _mute = true;
                        MuteRequested?.Invoke();
                        break;
                }
            }
        }
        catch (Exception) { }
        // Any exception, including one from a truncated payload, ends the loop quietly. Unless the
        // member is leaving, it is then reported as Ended with the last reason seen.
        if (!_leaving)
            Ended?.Invoke(reason);
    }

    /// <summary>The room as the relay sees it: presenter, room default, recording flag and every member with its permissions.</summary>
    private void ReadRoster(PayloadReader r)
    {
        // The roster layout is presenter slot, room default permissions, recording flag, member
        // count, then for each member its fields followed by its permissions.
        _presenter = r.Int();
        Everyone = (MeetingPermission)r.Int();
        Recording = r.Bool();
        var members = new List<MeetingMember>();
        var permissions = new Dictionary<int, MeetingPermission>();
        for (var n = r.Int(); n > 0; n--)
        {
            members.Add(new MeetingMember(r.Int(), r.Text(), r.Text(), r.Bool(), r.Bool(), r.Bool()));
            // Permissions are keyed by slot, so a slot listed twice keeps the last value.
            permissions[members[^1].Slot] = (MeetingPermission)r.Int();
        }
        (_members, _permissions) = (members, permissions);
    }

    /// <summary>Reads a new roster and raises an event for each thing that changed in it.</summary>
    private void OnRoster(PayloadReader r)
    {
        // Snapshots the previous state before ReadRoster replaces it, so each change can be
        // detected afterwards.
        var (was, presenter, everyone, permissions, recording) = (_members.ToDictionary(m => m.Slot), _presenter, Everyone, _permissions, Recording);
        ReadRoster(r);
        // RosterChanged always fires first, even when nothing else changed. The finer events
        // follow it.
        RosterChanged?.Invoke();
        foreach (var m in _members)
        {
            // Members who just joined have nothing to compare against, so they raise no per-member
            // events.
            if (!was.TryGetValue(m.Slot, out var old))
                continue;
            if (old.Microphone != m.Microphone)
                MicrophoneChanged?.Invoke(m.Slot, m.Microphone);
            if (old.Camera != m.Camera)
                CameraChanged?.Invoke(m.Slot, m.Camera);
            if (old.Hand != m.Hand)
                HandChanged?.Invoke(m.Slot, m.Hand);
        }
        // For example, a presenter change from 2 to 5 raises (2, false) and then (5, true). A
        // change from -1 to 3 raises only (3, true).
        if (presenter != _presenter)
        {
            if (presenter >= 0)
                ScreenChanged?.Invoke(presenter, false);
            if (_presenter >= 0)
                ScreenChanged?.Invoke(_presenter, true);
        }
        // The check fires when the room default changed, or when any slot in the new roster is new
        // or has different permissions. A slot that only disappeared is not checked here.
        if (everyone != Everyone || _permissions.Any(p => !permissions.TryGetValue(p.Key, out var old) || old != p.Value))
            PermissionsChanged?.Invoke();
        if (recording != Recording)
            RecordingChanged?.Invoke(Recording);
    }
}

/// <summary>
/// Code holds the relay's text (or "CLOSED"), while Message holds the text meant for display.
/// </summary>
public sealed class MeetingException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed record MeetingMember(int Slot, string Name, string Version, bool Microphone, bool Camera, bool Hand);

public sealed record MeetingKnock(int Slot, string Name);

/// <summary>A compressed picture from a member's camera or screen.</summary>
public sealed record VideoFrame(bool Key, int Width, int Height, byte[] Data);

/// <summary>
/// The values are bits, so permissions combine with | and are tested with &amp;.
/// </summary>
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
    /// <summary>
    /// Gives the fixed order for listing the single permissions.
    /// </summary>
    public static IReadOnlyList<MeetingPermission> Order { get; } =
        [MeetingPermission.Microphone, MeetingPermission.Camera, MeetingPermission.Screen, MeetingPermission.Chat];

    /// <summary>
    /// Any value other than the first three, including combinations and None, gets the chat label.
    /// </summary>
    public static string Label(MeetingPermission permission) => permission switch
    {
        MeetingPermission.Microphone => Texts.MeetingPermissionMicrophone,
        MeetingPermission.Camera => Texts.MeetingPermissionCamera,
        MeetingPermission.Screen => Texts.MeetingPermissionScreen,
        _ => Texts.Chat
    };
}

public enum MeetingView { Auto, Grid, Speaker }

/// <summary>Who the speaker view puts forward: the pinned tile, else whoever spoke last, held a moment after they stop.</summary>
public sealed class MeetingStage
{
    /// <summary>
    /// How long the last speaker stays featured after someone else starts talking.
    /// </summary>
    private static readonly TimeSpan Hold = TimeSpan.FromSeconds(3);
    private int? _speaker;
    private DateTime _spokeAt;

    /// <summary>
    /// A pin always wins over the detected speaker.
    /// </summary>
    public int? Featured => Pinned ?? _speaker;
    public int? Pinned { get; private set; }
    public MeetingView View { get; set; }

    /// <summary>
    /// Example with Hold at 3 s: slot 2 was last heard at t=10 and slot 5 starts at t=11. Since 11
    /// − 10 is not over 3, slot 2 stays featured. At t=13.5 the gap exceeds Hold and slot 5 takes
    /// over.
    /// </summary>
    public void Update(DateTime now, int mySlot, IEnumerable<int> slots, Func<int, bool> isSpeaking)
    {
        var all = slots.ToList();
        // The member's own slot is never featured. Sorting means the lowest-numbered speaker wins
        // when several talk at once.
        var others = all.Where(s => s != mySlot).OrderBy(s => s).ToList();
        // Clears a pin whose member has left the room.
        if (Pinned is { } pinned && !all.Contains(pinned))
            Pinned = null;
        // A featured speaker who left is dropped, so a new speaker can take over at once.
        var current = _speaker is { } s && others.Contains(s) ? s : (int?)null;
        if (current is { } held && isSpeaking(held))
            _spokeAt = now;
        else if (others.Where(isSpeaking).Select(x => (int?)x).FirstOrDefault() is { } next && (current is null || now - _spokeAt > Hold))
            (current, _spokeAt) = (next, now);
        // With nobody featured and nobody speaking, the lowest other slot is shown. An empty room
        // gives null.
        _speaker = current ?? (others.Count > 0 ? others[0] : null);
    }

    /// <summary>
    /// Auto never counts as speaker view here. Only an explicit Speaker choice with at least two
    /// tiles does.
    /// </summary>
    public bool IsSpeakerView(int tileCount) => tileCount >= 2 && View == MeetingView.Speaker;

    public void TogglePin(int slot) => Pinned = Pinned == slot ? null : slot;
}

/// <summary>The countdown to the room's time limit.</summary>
public static class MeetingClock
{
    /// <summary>
    /// The countdown shows at exactly one hour left and below.
    /// </summary>
    public static bool ShowCountdown(TimeSpan left) => left <= TimeSpan.FromHours(1);

    public static string Format(TimeSpan left)
    {
        // The time is rounded up and clamped at zero. For example, 61.2 s gives 62, shown as
        // "1:02", and a negative time shows "0:00".
        var seconds = Math.Max(0, (int)Math.Ceiling(left.TotalSeconds));
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
