using System.Diagnostics;
using System.Drawing;
using System.Media;

using RemoteDesktop.App.Ui;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using RemoteDesktop.Core.Ui;
using RemoteDesktop.Core.Video.Segmentation;

namespace RemoteDesktop.App.Ui.Meeting;

/// <summary>A running meeting: the organizer's form or a participant's one.</summary>
internal sealed class MeetingForm : Form
{
    /// <summary>The open meeting, if any — starting it again from one of the two
    /// places it can start is refused rather than running a second call.</summary>
    public static MeetingForm? Current { get; private set; }

    /// <summary>How long a notice stays before it fades.</summary>
    private const int NoticeSeconds = 8;

    private readonly AppConfig _config;
    private readonly string _relayUrl;
    private readonly string _name;
    private readonly string? _licenseKey;
    private readonly string? _joinId;
    private readonly string? _joinPassword;
    private readonly MeetingSession.Plan? _plan;
    private readonly MeetingPermission _startPermissions;
    private readonly bool _muteOnEntry;
    private readonly string? _subject;
    private MeetingRecorder? _recorder;
    private RecordingCanvas? _canvas;
    private readonly CancellationTokenSource _connecting = new();
    private MeetingSession? _session;
    private MeetingAudio? _audio;
    private MeetingCamera? _camera;
    private MeetingVideoReceiver? _receiver;
    private MeetingScreenShare? _share;
    private MeetingVideoReceiver? _screenReceiver;
    private readonly ScreenView _screenView;
    private ShareBar? _shareBar;
    private bool _sharing;
    private int? _presenter;
    private bool _fullscreen;
    private FormWindowState _windowStateBeforeFullscreen;

    /// <summary>The bars that hide in full screen, kept so they can be hidden and
    /// shown again.</summary>
    private Panel? _topBar;
    private Control? _bottomBar;
    private readonly Dictionary<int, VideoTile> _tiles = [];
    /// <summary>
    /// Only names that were announced are kept, and only these get a "left" line.
    /// </summary>
    private readonly Dictionary<int, string> _knownNames = [];
    /// <summary>
    /// Kept in arrival order. The first one is the one the notice answers.
    /// </summary>
    private readonly List<MeetingKnock> _knocks = [];
    private readonly MeetingStage _stage = new();
    private MeetingPermission _myPermissions = MeetingPermission.All;

    private readonly Label _title;
    private readonly Button _invite;
    private readonly Label _timeLeft;
    private readonly Label _recordLabel;
    /// <summary>
    /// Every 150 ms: fades notices and captions, updates the recording time and countdown, and
    /// refreshes who is speaking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 150 };
    private readonly Panel _notice;
    private readonly Label _noticeText;
    private readonly Button _noticeAdmit;
    private readonly Button _noticeReject;
    private readonly Button _noticeAction;
    private Action? _noticeActionClick;
    private DateTime _noticeUntil;
    private readonly TileGrid _grid;
    private readonly Button _viewButton;
    private readonly Button _captionButton;
    private readonly Panel _captionBar;
    private readonly Label _captionText;
    private readonly Button _captionLanguage;
    private MeetingCaptions? _captions;
    private string? _captionProblemShown;
    /// <summary>
    /// A caption line fades 6 seconds after it was shown.
    /// </summary>
    private static readonly TimeSpan CaptionLife = TimeSpan.FromSeconds(6);
    private const int CaptionsKeep = 2;

    /// <summary>The terms a captioning provider understands as a target language.</summary>
    private static IEnumerable<string> CaptionLanguages =>
        Texts.AvailableCodes().Where(code => code != "auto");
    private readonly Label _overlay;
    private readonly Panel _side;
    private readonly FlowLayoutPanel _people;
    private readonly Panel _chatPage;
    private readonly RichTextBox _transcript;
    private readonly TextBox _chatInput;
    private readonly Button _chatSend;
    private readonly Button _sidePeopleTab;
    private readonly Button _sideChatTab;
    private readonly Button _micButton;
    private readonly Button _cameraButton;
    private readonly Button _backgroundButton;
    private readonly Button _shareButton;
    private readonly Button _handButton;
    private readonly Button _recordButton;
    private BackgroundEffect? _backgroundEffect;
    private readonly Button _peopleButton;
    private readonly Button _chatButton;
    private readonly Button _leaveButton;
    private DateTime? _deadlineUtc;
    private bool _cameraOn;
    private bool _ended;
    private bool _recordedByHost;
    private bool _echoWarned;
    private int _unreadChat;

    /// <summary>What counts as speaking. Low levels are room noise, which the
    /// server's voice detection already settled whether to forward, so this
    /// only separates a voice from the hiss under it.</summary>
    private const int SpeakingLevel = 8;
    private bool _licenseShown;
    /// <summary>
    /// 1 GiB, checked once before a recording starts.
    /// </summary>
    private const long MinFreeBytes = 1073741824L;

    private bool _microphoneOn = true;

    private MeetingForm(AppConfig config, string name, string? joinId, string? joinPassword,
                        MeetingSession.Plan? plan = null,
                        MeetingPermission startPermissions = MeetingPermission.All,
                        bool muteOnEntry = false,
                        string? subject = null)
    {
        _config = config;
        _relayUrl = config.RelayUrl;
        var key = config.GetLicense();
        // A licence key is sent only when starting a meeting, and only if one is set. A joiner
        // never sends one, and LicenseDevice then returns null.
        _licenseKey = key.Length == 0 || joinId is not null ? null : key;
        // A blank name falls back to the Windows user name. Any other name is trimmed.
        _name = string.IsNullOrWhiteSpace(name) ? Environment.UserName : name.Trim();
        _joinId = joinId;
        _joinPassword = joinPassword;
        _plan = plan;
        _startPermissions = startPermissions;
        _muteOnEntry = muteOnEntry;
        _subject = subject;

        Text = Texts.MeetingTab;
        AppIcon.Apply(this);
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 480);
        ClientSize = new Size(1180, 660);
        KeyPreview = true;

        var top = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Surface };
        _title = new Label { AutoSize = true, Font = UiTheme.BodyBold, Location = new Point(14, 14), Text = Texts.MeetingTab };
        top.Controls.Add(_title);
        _invite = UiTheme.SecondaryButton(Texts.MeetingCopyInvite);
        _invite.AutoSize = true;
        _invite.Visible = false;
        _invite.Click += (_, _) => CopyInvite();
        top.Controls.Add(_invite);
        _timeLeft = new Label { AutoSize = true, Font = UiTheme.Caption, ForeColor = UiTheme.TextMuted,
                                Anchor = AnchorStyles.Top | AnchorStyles.Right };
        top.Controls.Add(_timeLeft);
        _viewButton = UiTheme.SecondaryButton(Texts.MeetingViewSpeaker);
        _viewButton.AutoSize = true;
        _viewButton.Visible = false;
        _viewButton.Click += (_, _) => ToggleView();
        _captionButton = UiTheme.SecondaryButton(Texts.CaptionsButtonOff);
        _captionButton.AutoSize = true;
        _captionButton.Visible = false;
        _captionButton.Click += (_, _) => ToggleCaptions();
        top.Controls.Add(_captionButton);

        // A caption belongs to nobody in particular, so it goes under everyone's
        // eyes rather than over one tile — and older ones stay a while, since a
        // turn of conversation is read, not glanced at.
        _captionBar = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = UiTheme.Surface,
                                  Visible = false, Padding = new Padding(14, 4, 14, 6) };
        _captionText = new Label
        {
            Dock = DockStyle.Fill, Font = UiTheme.BodyBold, ForeColor = UiTheme.Text,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _captionLanguage = UiTheme.SecondaryButton(Texts.CaptionsLanguage);
        _captionLanguage.Dock = DockStyle.Right;
        _captionLanguage.Width = 120;
        _captionLanguage.Click += (_, _) => ShowCaptionLanguageMenu();
        var privacy = new Label
        {
            Dock = DockStyle.Top, Height = 20, Font = UiTheme.Caption,
            ForeColor = UiTheme.Warning, Text = Texts.CaptionsPrivacy, AutoEllipsis = true,
        };
        _captionBar.Controls.Add(_captionText);
        _captionBar.Controls.Add(_captionLanguage);
        _captionBar.Controls.Add(privacy);
        top.Controls.Add(_viewButton);
        _recordLabel = new Label { AutoSize = true, Font = UiTheme.BodyBold, ForeColor = UiTheme.Danger,
                                   Visible = false };
        top.Controls.Add(_recordLabel);
        top.Resize += (_, _) => LayoutTop(top);

        _notice = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.SurfaceRaised, Visible = false };
        _noticeText = new Label { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                                  Padding = new Padding(14, 0, 0, 0), Font = UiTheme.BodyBold };
        _noticeAdmit = UiTheme.PrimaryButton(Texts.MeetingAdmit);
        _noticeAdmit.AutoSize = true;
        _noticeAdmit.Click += (_, _) => DecideFirstKnock(admit: true);
        _noticeReject = UiTheme.SecondaryButton(Texts.MeetingReject);
        _noticeReject.AutoSize = true;
        _noticeReject.Click += (_, _) => DecideFirstKnock(admit: false);
        var noticeButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true,
                                                  FlowDirection = FlowDirection.LeftToRight,
                                                  WrapContents = false, Padding = new Padding(0, 6, 8, 0),
                                                  BackColor = UiTheme.SurfaceRaised };
        _noticeAction = UiTheme.SecondaryButton(string.Empty);
        _noticeAction.AutoSize = true;
        _noticeAction.Visible = false;
        _noticeAction.Click += (_, _) => _noticeActionClick?.Invoke();
        noticeButtons.Controls.Add(_noticeAction);
        noticeButtons.Controls.Add(_noticeAdmit);
        noticeButtons.Controls.Add(_noticeReject);
        _notice.Controls.Add(_noticeText);
        _notice.Controls.Add(noticeButtons);

        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 56, BackColor = UiTheme.Surface,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Padding = new Padding(12, 10, 12, 0),
        };
        _micButton = BarButton(Texts.MeetingMicOn, 160);
        _micButton.Click += (_, _) => ToggleMicrophone();
        _cameraButton = BarButton(Texts.CameraOff, 160);
        _cameraButton.Click += (_, _) => ToggleCamera();
        _backgroundButton = BarButton(Texts.MeetingBackground, 110);
        _backgroundButton.Click += (_, _) => ShowBackgroundMenu();
        _shareButton = BarButton(Texts.MeetingShareScreen, 140);
        _shareButton.Click += (_, _) => ToggleShare();
        _handButton = BarButton(Texts.MeetingRaiseHand, 120);
        _handButton.Visible = false;
        _handButton.Click += (_, _) => ToggleHand();
        _recordButton = BarButton(Texts.MeetingRecord, 110);
        _recordButton.Visible = false;
        _recordButton.Click += (_, _) => ToggleRecording();
        _peopleButton = BarButton(Texts.MeetingParticipants, 130);
        _peopleButton.Click += (_, _) => ToggleSide(people: true);
        _chatButton = BarButton(Texts.Chat, 100);
        _chatButton.Click += (_, _) => ToggleSide(people: false);
        _leaveButton = UiTheme.DangerButton(Texts.MeetingLeave);
        _leaveButton.Width = 140;
        _leaveButton.Margin = new Padding(24, 0, 0, 0);
        _leaveButton.Click += (_, _) => LeaveMeeting();
        controls.Controls.AddRange([_micButton, _cameraButton, _backgroundButton, _shareButton,
                                    _handButton, _recordButton, _peopleButton, _chatButton, _leaveButton]);
        foreach (Control button in controls.Controls)
        {
            button.Enabled = false;    // Until the meeting has begun
        }

        _side = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = UiTheme.Surface, Visible = false };
        var sideTabs = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = UiTheme.Surface };
        _sidePeopleTab = SideTab(Texts.MeetingParticipants, 0);
        _sidePeopleTab.Click += (_, _) => ShowSide(people: true);
        _sideChatTab = SideTab(Texts.Chat, 150);
        _sideChatTab.Click += (_, _) => ShowSide(people: false);
        sideTabs.Controls.Add(_sidePeopleTab);
        sideTabs.Controls.Add(_sideChatTab);

        _people = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(10, 6, 6, 6), BackColor = UiTheme.Surface,
        };

        _chatPage = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Surface, Visible = false };
        _transcript = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = UiTheme.Surface, ForeColor = UiTheme.Text, Font = UiTheme.Body,
            ScrollBars = RichTextBoxScrollBars.Vertical, DetectUrls = false,
        };
        var entry = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(8, 6, 8, 6),
                                BackColor = UiTheme.Surface };
        _chatInput = UiTheme.Style(new TextBox { Dock = DockStyle.Fill, PlaceholderText = Texts.MeetingChatPlaceholder,
                                                 MaxLength = 2000 });
        _chatInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SendChat(); }
        };
        _chatSend = UiTheme.PrimaryButton(Texts.ChatSend);
        _chatSend.Dock = DockStyle.Right;
        _chatSend.Width = 76;
        _chatSend.Click += (_, _) => SendChat();
        entry.Controls.Add(_chatInput);
        entry.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 6, BackColor = UiTheme.Surface });
        entry.Controls.Add(_chatSend);
        _chatPage.Controls.Add(_transcript);
        _chatPage.Controls.Add(entry);

        _side.Controls.Add(_people);
        _side.Controls.Add(_chatPage);
        _side.Controls.Add(sideTabs);
        _side.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.Border);
            e.Graphics.DrawLine(pen, 0, 0, 0, _side.Height);
        };

        _grid = new TileGrid { Dock = DockStyle.Fill };
        _overlay = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            Font = UiTheme.Heading, ForeColor = UiTheme.TextMuted, BackColor = UiTheme.Background,
            Text = joinId is null ? Texts.MeetingStarting : Texts.MeetingConnecting,
        };

        _screenView = new ScreenView { Dock = DockStyle.Fill, Visible = false };
        _screenView.DoubleClick += (_, _) => ToggleFullscreen();
        _screenView.StopRequested += () => { if (_presenter is { } p) _session?.StopScreenOf(p); };

        _topBar = top;
        _bottomBar = controls;

        Controls.Add(_screenView);
        Controls.Add(_overlay);
        Controls.Add(_grid);
        Controls.Add(_side);
        Controls.Add(_notice);
        Controls.Add(top);
        Controls.Add(_captionBar);
        Controls.Add(controls);
        _grid.Visible = false;
        _tick.Tick += (_, _) => OnTick();
    }

    /// <summary>Refuses a meeting while another is running, then shows it. The form
    /// shows itself rather than the caller showing it, so anything that is allowed to
    /// start one is also the thing that decides there is room for it.</summary>
    private static void Open(IWin32Window? owner, MeetingForm form)
    {
        var open = Current;
        // A form that was opened and then closed is still referenced but disposed, so it does not
        // block a new meeting.
        if (open is { IsDisposed: false })
        {
            // The refused form was never shown, so disposing it is all the cleanup it needs and it
            // never connects.
            form.Dispose();
            if (open.WindowState == FormWindowState.Minimized)
            {
                open.WindowState = FormWindowState.Normal;
            }
            open.Activate();
            MessageBox.Show(owner, Texts.MeetingAlreadyOpen, "DeskWarp", MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
            return;
        }
        // Set before Show, so a second start made while this one is still connecting is refused
        // too.
        Current = form;
        form.Show();
    }

    public static void StartNew(IWin32Window? owner, AppConfig config, string name) =>
        Open(owner, new MeetingForm(config, name, null, null));

    public static void StartPlanned(IWin32Window? owner, AppConfig config, string name,
                                    PlannedMeeting meeting) =>
        Open(owner, new MeetingForm(config, name,
            null, null, meeting.ToPlan(), meeting.Permissions, meeting.MuteOnEntry, meeting.Subject));

    public static void Join(IWin32Window? owner, AppConfig config,
                            string meetingId, string password, string name) =>
        Open(owner, new MeetingForm(config, name, meetingId, password));

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            var session = _joinId is null
                ? await MeetingSession.StartAsync(_relayUrl, _name, _licenseKey, _connecting.Token, _plan,
                                                  LicenseDevice())
                : await JoinWhenStartedAsync();
            // The window may have closed while the relay was being reached. The closing code has
            // already run and never saw this session, so it is disposed here or it would stay
            // connected.
            if (IsDisposed || _connecting.IsCancellationRequested)
            {
                await session.DisposeAsync();
                return;
            }
            Begin(session);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A disposed form cannot own a message box.
            if (IsDisposed)
            {
                return;
            }
            var message = ex is MeetingException meeting ? Describe(meeting) : ex.Message;
            MessageBox.Show(this, _joinId is null ? Texts.MeetingStartFailed(message) : Texts.MeetingJoinFailed(message),
                            "DeskWarp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
    }

    /// <summary>A joiner may look the meeting up before the organizer has started it,
    /// rather than being turned away with what looks like a wrong password.</summary>
    private async Task<MeetingSession> JoinWhenStartedAsync()
    {
        // Only NOTSTARTED is retried, every 5 seconds. Any other failure goes to OnShown's catch.
        // Closing cancels the delay, and the resulting OperationCanceledException is swallowed
        // there.
        while (true)
        {
            try
            {
                // _joinId is non-null here, since this is only reached when joining. A missing
                // password is sent as an empty string.
                return await MeetingSession.JoinAsync(_relayUrl, _joinId!, _joinPassword ?? string.Empty, _name, _licenseKey,
                                                      onWaiting: () => Ui(
                                                          () => _overlay.Text = Texts.MeetingWaitingApproval),
                                                      token: _connecting.Token);
            }
            catch (MeetingException ex) when (ex.Code == "NOTSTARTED")
            {
                // Only while this form is doing the looking up — once the meeting
                // has begun, not finding it is what it is.
                _overlay.Text = Texts.MeetingNotStarted;
                await Task.Delay(TimeSpan.FromSeconds(5), _connecting.Token);
            }
        }
    }

    /// <summary>
    /// A code that is not listed shows the exception's own message.
    /// </summary>
    private static string Describe(MeetingException ex) => ex.Code switch
    {
        "RESERVED" => Texts.MeetingErrorReserved,
        "OPEN" => Texts.MeetingErrorOpen,
        "NOROOM" => Texts.MeetingErrorNoRoom,
        "PASSWORD" => Texts.MeetingErrorPassword,
        "REJECTED" => Texts.MeetingErrorRejected,
        "FULL" => Texts.MeetingFull,
        "HOST" => Texts.MeetingEndedHost,
        "LIMIT" => Texts.MeetingEndedLimit,
        _ => ex.Message,
    };

    private void Begin(MeetingSession session)
    {
        _session = session;
        _title.Text = Texts.MeetingTitle(Credentials.FormatSessionId(session.MeetingId));
        // The window caption is set before the password is appended to the title label, so the
        // password appears only inside the form and never in the caption.
        Text = _title.Text;
        if (session.IsOrganizer)
        {
            _title.Text += $"     {Texts.Password}: {session.Password}";
        }
        _invite.Visible = session.IsOrganizer;
        _leaveButton.Text = session.IsOrganizer ? Texts.MeetingEnd : Texts.MeetingLeave;
        LayoutTop(_title.Parent!);

        // Only the organizer starts the countdown from the start. Anyone else gets a deadline only
        // when a LimitWarning arrives.
        if (session.IsOrganizer && session.LimitSeconds > 0)
        {
            _deadlineUtc = DateTime.UtcNow.AddSeconds(session.LimitSeconds);
        }

        _audio = new MeetingAudio((codec, data) => session.SendAudio(codec, data));
        _captions = new MeetingCaptions(session, new CaptionClient(_relayUrl),
                                        () => CaptionSpokenLanguage(), () => CaptionReadLanguage());
        _audio.MicrophoneFrame += _captions.OnMicrophoneFrame;
        _captions.Shown += (slot, text) => Ui(() => ShowCaption(slot, text));
        _captions.Problem += code => Ui(() => OnCaptionProblem(code));
        session.CaptionsChanged += () => Ui(OnCaptionsChanged);
        _captionButton.Visible = session.IsOrganizer;
        _audio.CaptureChanged += () => Ui(OnCaptureChanged);
        // _audio is read at call time, because closing sets it to null while the session can still
        // raise events.
        session.AudioReceived += (slot, codec, seq, data) => _audio?.Receive(slot, codec, seq, data);

        _receiver = new MeetingVideoReceiver(session.RequestSync,
                                             (slot, bitmap) => Ui(() => ShowFrame(slot, bitmap), bitmap));
        session.VideoReceived += (slot, video) => _receiver?.Receive(slot, video);

        _camera = new MeetingCamera((key, width, height, data) => session.SendVideo(key, width, height, data),
                                    bitmap => Ui(() => ShowFrame(session.MySlot, bitmap), bitmap),
                                    message => Ui(() => ShowNotice(message)));
        // When the camera stops by itself, this goes through SetCamera, so the room, the buttons
        // and my tile all say it is off.
        _camera.Stopped += () => Ui(() => SetCamera(false));
        // The choice outlives the meeting — turning the camera on again, or
        // joining another one, keeps whichever was picked last.
        ApplyBackground(_config.MeetingBackground, save: false, quiet: true);

        _share = new MeetingScreenShare((key, width, height, data) => session.SendScreen(key, width, height, data),
                                        () => session.SendBacklog);
        _share.Stopped += reason => Ui(() =>
        {
            StopSharing();
            if (reason is not null)
            {
                ShowNotice(reason);
            }
        });
        _screenReceiver = new MeetingVideoReceiver(session.RequestSync,
                                                   (slot, bitmap) => Ui(() => ShowScreen(slot, bitmap), bitmap));
        session.ScreenReceived += (slot, video) => _screenReceiver?.Receive(slot, video);
        // The receiver is cleared on the event's own thread, straight away, before the UI update
        // is queued.
        session.ScreenChanged += (slot, on) =>
        {
            if (!on)
            {
                // The last frame drawn is of no one's screen once the
                // share is over, and must not be shown again should the
                // same person start another one.
                _screenReceiver?.Clear(slot);
            }
            Ui(() => OnScreenChanged(slot, on));
        };
        session.ScreenTakenOver += slot => Ui(() =>
        {
            StopSharing();
            ShowNotice(Texts.MeetingShareTakenOver(NameOf(slot)));
        });
        session.ScreenStopRequested += () => Ui(() =>
        {
            if (!_sharing)
            {
                return;
            }
            StopSharing();
            ShowNotice(Texts.MeetingShareStoppedByHost);
        });
        // The slot is not looked at: any request for a sync makes both the camera and the share
        // send a key frame.
        session.SyncRequested += _ =>
        {
            _camera?.RequestKeyFrame();
            _share?.RequestKeyFrame();
        };

        session.RosterChanged += () => Ui(SyncTiles);
        session.CameraChanged += (slot, on) =>
        {
            if (!on)
            {
                _receiver?.Clear(slot);
            }
        };
        session.MicrophoneChanged += (slot, on) => Ui(() =>
        {
            if (_tiles.TryGetValue(slot, out var tile))
            {
                tile.Microphone = on;
            }
        });
        session.ChatReceived += (slot, text) => Ui(() => OnChat(slot, text));
        session.Knock += knock => Ui(() => OnKnock(knock));
        session.KnockWithdrawn += slot => Ui(() => RemoveKnock(slot));
        session.LimitWarning += seconds => Ui(() => OnLimitWarning(seconds));
        session.RoomFull += _ => Ui(() => ShowNotice(Texts.MeetingFull));
        session.LicenseReported += () => Ui(OnLicenseReported);
        session.Ended += reason => Ui(() => OnEnded(reason));
        session.PermissionsChanged += () => Ui(OnPermissionsChanged);
        session.MuteRequested += () => Ui(OnMuteRequested);
        session.HandChanged += (slot, raised) => Ui(() => OnHandChanged(slot, raised));
        session.RecordingChanged += on => Ui(() => OnRecordingChanged(on));
        if (session.IsOrganizer)
        {
            // Asked alongside the meeting it belongs to, because muting
            // somebody who never joined, by hand, is not what was planned.
            session.MuteOnEntry = _muteOnEntry;
        }
        if (session.IsOrganizer)
        {
            // Whatever the meeting was planned to allow — the default at the
            // server was everything, which is what an unplanned meeting gets.
            foreach (var permission in MeetingPermissionNames.Order)
            {
                // Only what the plan leaves out is switched off. An unplanned meeting passes All,
                // so nothing is sent.
                if ((_startPermissions & permission) == 0)
                {
                    session.SetEveryone(permission, false);
                }
            }
        }

        _overlay.Visible = false;
        _grid.Visible = true;
        // Every bar button is enabled, including the hand and record buttons, which are then shown
        // or hidden by role.
        foreach (Control button in _micButton.Parent!.Controls)
        {
            button.Enabled = true;
        }
        _handButton.Visible = !session.IsOrganizer;
        _recordButton.Visible = session.IsOrganizer;
        // A participant who joins while a recording is already running is told at once, rather
        // than waiting for the next change.
        if (!session.IsOrganizer && session.Recording)
        {
            OnRecordingChanged(true);
        }
        if (session.IsOrganizer && session.License.Length > 0)
        {
            // A licence answer that arrived before this handler was attached would otherwise never
            // be reported. _licenseShown keeps the later event from repeating it.
            OnLicenseReported();
        }
        // Tiles are synced before the tick starts on purpose: SyncTiles only writes a "joined"
        // line while the timer is enabled, so the people already in the room are recorded by name
        // without each one being announced as if they had just arrived.
        SyncTiles();
        // The starting set is taken here so that the first PermissionsChanged compares against
        // what this member actually had, not against All.
        _myPermissions = session.PermissionsOf(session.MySlot);
        // Only reaches here when it was asked alongside this meeting's plan and
        // the room is one that may be muted — otherwise the microphone opens at
        // once, as it always has.
        SetMicrophone(!session.ConsumeMute() && session.Can(MeetingPermission.Microphone));
        _tick.Start();
    }

    /// <summary>Brings the tiles in line with who is in the room, without
    /// creating and destroying video surfaces for people who stayed.</summary>
    private void SyncTiles()
    {
        if (_session is null)
        {
            return;
        }
        var members = _session.Members;
        var present = members.Select(m => m.Slot).ToHashSet();
        // Copied to a list first, because the dictionary is changed inside the loop.
        foreach (var slot in _tiles.Keys.Where(slot => !present.Contains(slot)).ToList())
        {
            if (_knownNames.TryGetValue(slot, out var name))
            {
                // Only slots that were ever recorded by name get a "left" line. Names starting
                // with '#' never are.
                AppendSystem(Texts.MeetingLeft(name));
            }
            _knownNames.Remove(slot);
            _grid.Controls.Remove(_tiles[slot]);
            _tiles[slot].Dispose();
            _tiles.Remove(slot);
            _receiver?.Clear(slot);
            _screenReceiver?.Clear(slot);
            _audio?.Remove(slot);
        }
        foreach (var member in members)
        {
            var me = member.Slot == _session.MySlot;
            if (!_tiles.TryGetValue(member.Slot, out var tile))
            {
                tile = new VideoTile(member.Slot) { Cursor = Cursors.Hand };
                var slot = member.Slot;
                tile.MouseClick += (_, e) =>
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        TogglePin(slot);
                    }
                };
                _tiles[member.Slot] = tile;
                _grid.Controls.Add(tile);
            }
            // Shown to the rest of the room as it is, for the same reason the
            // knock's name is — not holding it to the grammar someone set up for
            // ordinary participant names on the server, which this came past.
            var memberName = member.Name;
            tile.DisplayName = me ? Texts.MeetingYou(memberName) : memberName;
            tile.Microphone = me ? _microphoneOn : member.Microphone;
            tile.Hand = member.Hand;
            // A name starting with '#' is not announced and not kept, the same form NameOf falls
            // back to for an unknown slot.
            var announced = !member.Name.StartsWith('#');
            if (!me && announced && !_knownNames.ContainsKey(member.Slot))
            {
                _knownNames[member.Slot] = tile.DisplayName;
                // False during Begin's first sync and after the meeting ends, so neither of those
                // announces anyone.
                if (_tick.Enabled)
                {
                    AppendSystem(Texts.MeetingJoined(tile.DisplayName));
                }
                // Nobody tells the organizer what someone joined with, and until
                // now a participant who had not updated was simply absent from
                // every peer's recording — silently, for the rest of the meeting.
                if (_recorder is not null && _session.IsOrganizer &&
                    member.Version.Length > 0 && !Capabilities.SupportsMeetingRecording(member.Version))
                {
                    ShowNotice(Texts.MeetingRecordOldVersion(memberName));
                }
            }
            else if (announced)
            {
                // Kept up to date so a later message is shown with the
                // name it actually goes by.
                _knownNames[member.Slot] = memberName;
            }
        }
        // Everyone else by slot, with my own tile last.
        var order = 0;
        // My tile sorts as int.MaxValue. For example, with other slots 0 and 3 and my slot 2, the
        // order is 0, 3, 2.
        foreach (var tile in _tiles.Values.OrderBy(t => t.Slot == _session!.MySlot ? int.MaxValue : t.Slot))
        {
            _grid.Controls.SetChildIndex(tile, order++);
        }
        UpdateStage(DateTime.UtcNow);
        _grid.PerformLayout();
        RefreshPeople();
        UpdatePresentation();            // In case the presenter was among them
    }

    /// <summary>Who is talking, who is laid out, and who is featured —
    /// recomputed on each beat so a falling microphone eventually lets the
    /// featured tile go.</summary>
    private void UpdateStage(DateTime now)
    {
        if (_session is null)
        {
            return;
        }
        var audio = _audio;
        var me = _session.MySlot;
        // _audio is copied to a local so the predicate is not affected by closing, which sets the
        // field to null.
        _stage.Update(now, me, _tiles.Keys,
                      slot => audio is not null &&
                              (slot == me ? audio.MyLevel : audio.Level(slot)) >= SpeakingLevel);
        ApplyStage();
    }

    /// <summary>Puts the featured tile forward in the speaker view and marks a pinned
    /// one; neither applies while a screen is shown or once the meeting is over.</summary>
    private void ApplyStage()
    {
        // The speaker view is used only while nobody else's screen is shown and the meeting is
        // still going.
        var speaker = _presenter is null && !_ended && _stage.IsSpeakerView(_tiles.Count);
        VideoTile? featured = speaker && _stage.Featured is { } featuredSlot &&
                              _tiles.TryGetValue(featuredSlot, out var found) ? found : null;
        foreach (var tile in _tiles.Values)
        {
            // The pinned mark shows only when there is a featured tile, so a pin has no visible
            // effect in the grid.
            tile.Pinned = featured is not null && tile.Slot == _stage.Pinned;
        }
        _grid.Featured = featured;
        _viewButton.Text = speaker ? Texts.MeetingViewGrid : Texts.MeetingViewSpeaker;
        // Hidden below two tiles, where the two views would look the same.
        _viewButton.Visible = _presenter is null && !_ended && _tiles.Count >= 2;
        LayoutTop(_topBar!);
    }

    /// <summary>Toggles the speaker view, or back to everyone if it is the one
    /// we are in.</summary>
    private void ToggleView()
    {
        var isSpeaker = _stage.IsSpeakerView(_tiles.Count);
        _stage.View = isSpeaker ? MeetingView.Grid : MeetingView.Speaker;
        ApplyStage();
    }

    private void TogglePin(int slot)
    {
        if (_presenter is not null || _ended)
        {
            return;
        }
        _stage.TogglePin(slot);
        // Pinning someone only shows them if we are in the speaker view to do it —
        // which switching into does, since a pin in the wall view is hard to find.
        if (_stage.Pinned is not null && !_stage.IsSpeakerView(_tiles.Count))
        {
            _stage.View = MeetingView.Speaker;
        }
        UpdateStage(DateTime.UtcNow);
    }

    /// <summary>A bitmap is disposed here rather than wherever it happened to be
    /// decoded — unless it was shown, in which case it belongs to that tile and is
    /// disposed with the tile, like any other picture this window shows.</summary>
    private void ShowFrame(int slot, Bitmap? bitmap)
    {
        // Only peers' decoded frames go to the canvas here. My own camera reaches it as raw BGRA
        // through _camera.Frame, which is set in StartRecording.
        if (bitmap is not null && _canvas is not null && slot != _session?.MySlot)
        {
            // Each canvas copies it, which is why nothing is given up here.
            _canvas.SetCamera(slot, bitmap);
        }
        if (_tiles.TryGetValue(slot, out var tile))
        {
            tile.SetImage(bitmap);
        }
        else
        {
            // A frame for a slot that has no tile (someone who just left) is released here.
            bitmap?.Dispose();
        }
    }

    /// <summary>A click turns it off at once; turning it back on is asked of the
    /// room when that is how this room is run.</summary>
    private void ToggleMicrophone()
    {
        // Turning off is never refused. Only turning on needs permission.
        if (!_microphoneOn && !Can(MeetingPermission.Microphone))
        {
            ShowNotice(Texts.MeetingMicNotAllowed);
            return;
        }
        SetMicrophone(!_microphoneOn);
    }

    private void SetMicrophone(bool on)
    {
        // A revocation must switch the microphone off rather than leave it open,
        // since the server stops forwarding the audio either way — and a control
        // that still said "on" over a silent microphone would be a lie.
        on &= Can(MeetingPermission.Microphone);
        _microphoneOn = on;
        if (_audio is not null)
        {
            _audio.MicrophoneOn = on;
        }
        if (!on)
        {
            // What was said before it cut out may still be in the buffer;
            // once the microphone is off it must not be recognized later.
            _captions?.Discard();
        }
        // The room is told even when the state did not change, so the server matches the local
        // state.
        _session?.SetMicrophone(on);
        UpdateButtons();
        if (_session is not null && _tiles.TryGetValue(_session.MySlot, out var mine))
        {
            mine.Microphone = on;
        }
    }

    /// <summary>
    /// Everything is allowed before the session exists, so the controls built before Begin are not
    /// restricted.
    /// </summary>
    private bool Can(MeetingPermission permission) => _session?.Can(permission) ?? true;

    private void OnCaptureChanged()
    {
        // A failing or echoing line matters only while the microphone is meant to be open.
        if (_audio is null || !_microphoneOn)
        {
            return;
        }
        // The line died — switch to the explanation rather than pretend to
        // be listening, which is what a microphone that silently stopped is.
        if (_audio.CaptureProblem is { } problem)
        {
            ShowNotice(Texts.MeetingMicFailed(problem));
            SetMicrophone(false);
            return;
        }
        // Once, and only once we know — a voice that was never cancelled
        // is the thing this situation exists to avoid.
        if (!_audio.EchoCancellation && !_echoWarned)
        {
            _echoWarned = true;
            ShowNotice(Texts.MeetingNoEcho);
        }
    }

    private void ToggleCamera()
    {
        // Refused here for the same reason the microphone is: the server would
        // reject the video anyway, but a control that still said "present" over a
        // picture nobody received would be a lie.
        if (!_cameraOn && !Can(MeetingPermission.Camera))
        {
            ShowNotice(Texts.MeetingCameraNotAllowed);
            return;
        }
        SetCamera(!_cameraOn);
    }

    private void SetCamera(bool on)
    {
        // The same masking as the microphone, so a revoked camera can never be switched on.
        on &= Can(MeetingPermission.Camera);
        _cameraOn = on;
        _camera?.Enable(on);
        _session?.SetCamera(on);
        UpdateButtons();
        if (!on && _session is not null)
        {
            // A null frame clears my own tile, so a stopped camera does not leave its last picture
            // up.
            ShowFrame(_session.MySlot, null);
        }
    }

    private void ToggleShare()
    {
        if (_sharing)
        {
            StopSharing();
            return;
        }
        // Stopping a share is never refused. Only starting one needs permission.
        if (!Can(MeetingPermission.Screen))
        {
            ShowNotice(Texts.MeetingShareNotAllowed);
            return;
        }
        using var picker = new SharePicker();
        if (picker.ShowDialog(this) != DialogResult.OK || picker.Selected is not { } target)
        {
            return;
        }
        StartSharing(target);
    }

    private void StartSharing(ShareTarget target)
    {
        // Checked again, since permission can be taken, or the meeting end, while the picker is open.
        if (_session is null || _share is null || !Can(MeetingPermission.Screen) || _ended)
        {
            return;
        }
        _sharing = true;
        _session.SetScreen(true);
        _share.Start(target);
        _shareButton.Text = Texts.MeetingShareStop;
        _shareButton.ForeColor = UiTheme.Danger;

        // Kept out of the picture so it cannot appear in itself and stay visible
        // in the shared screen for ever.
        ShareCapture.ExcludeFromCapture(Handle, true);
        // For anything other than a whole monitor, the bar goes on the monitor this window is on.
        var area = (target as ShareTarget.Monitor)?.Bounds ?? Screen.FromHandle(Handle).Bounds;
        _shareBar = new ShareBar(target.Name, area);
        _shareBar.StopClicked += StopSharing;
        _shareBar.Show();
        ShowNotice(Texts.MeetingShareSelf);
        UpdatePresentation();
    }

    private void StopSharing()
    {
        if (!_sharing)
        {
            // This guard makes repeated calls harmless. Stopping is reached from the bar, the
            // button, a takeover, the host, a revocation, the end and closing.
            return;
        }
        _sharing = false;
        _share?.Stop();
        _session?.SetScreen(false);
        UpdateButtons();
        // Reading Handle on a window without one would create one while it is closing.
        if (IsHandleCreated)
        {
            ShareCapture.ExcludeFromCapture(Handle, false);
        }
        _shareBar?.Close();
        _shareBar = null;
        UpdatePresentation();
    }

    /// <summary>Told that someone's screen became shown or stopped being shown,
    /// and names them unless it is our own.</summary>
    private void OnScreenChanged(int slot, bool on)
    {
        if (on && _session is not null && slot != _session.MySlot)
        {
            AppendSystem(Texts.MeetingShareStarted(NameOf(slot)));
        }
        UpdatePresentation();
    }

    private void UpdatePresentation()
    {
        if (_session is null)
        {
            return;
        }
        var presenter = _session.Presenter;
        // My own share never becomes _presenter, so my screen is not shown back to me and the grid
        // keeps its place.
        var id = presenter is null || presenter.Slot == _session.MySlot ? (int?)null : presenter.Slot;
        if (id != _presenter)
        {
            // A different screen appeared or went — start from a request for a key
            // frame, so a model lost in between cannot leave the picture starved.
            _presenter = id;
            // The previous presenter's last picture is cleared, so it is not shown under a new
            // presenter's name.
            _screenView.SetImage(null);
            if (id is { } present)
            {
                _session.RequestSync(present);
            }
        }

        if (id is null)
        {
            if (_fullscreen)
            {
                // It cannot be left covering the whole screen by itself — the user
                // is full screen or not, the cause has to be decided somewhere.
                ToggleFullscreen();
            }
            _screenView.Visible = false;
            _grid.Dock = DockStyle.Fill;
        }
        else
        {
            _screenView.Presenter = NameOf(id.Value);
            _screenView.CanStop = _session.IsOrganizer;
            // Alongside a screen here means along the side, like anywhere that has
            // room for both — not shrunk down to something too small to see.
            _grid.Dock = DockStyle.Right;
            // The grid becomes a 250-pixel strip along the right edge.
            _grid.Width = 250;
            _grid.Visible = !_fullscreen && !_ended;
            _screenView.Visible = !_ended;
        }
        ApplyStage();
        _grid.PerformLayout();
    }

    /// <summary>A decoded copy of what one peer is sharing, shown only while that
    /// peer is the one accepted as presenter and the window is not closing.
    /// Anything else is released rather than left for the form's end to find,
    /// where it could already have been taken over by another share.</summary>
    private void ShowScreen(int slot, Bitmap? bitmap)
    {
        // Only the accepted presenter's frames reach the recording. Frames from anyone else fall
        // through to the dispose below.
        if (bitmap is not null && slot == _presenter)
        {
            _canvas?.SetScreen(slot, bitmap);
        }
        if (slot == _presenter)
        {
            _screenView.SetImage(bitmap);
        }
        else
        {
            bitmap?.Dispose();
        }
    }

    /// <summary>Full screen on and off — the whole window or its usual size. The
    /// surrounding rows are hidden rather than covered, because a share is worth
    /// them and there is nothing underneath to cover otherwise.</summary>
    private void ToggleFullscreen()
    {
        // Entering full screen needs a shown screen. Leaving it is always allowed.
        if (!_fullscreen && !_screenView.Visible)
        {
            return;        // Nothing being shared to look at
        }
        _fullscreen = !_fullscreen;
        SuspendLayout();
        if (_fullscreen)
        {
            // Remembered so that leaving full screen returns to minimized, normal or maximized,
            // whichever it was.
            _windowStateBeforeFullscreen = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Going through Normal first means the last assignment really changes the state.
            // Setting Maximized on a window that is already maximized does nothing, and the
            // borderless window would not be laid out again over the whole screen.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = _windowStateBeforeFullscreen;
        }
        // The bars come back when leaving full screen. The side panel does not, and stays hidden
        // until it is opened again.
        _topBar!.Visible = _bottomBar!.Visible = !_fullscreen;
        // Alongside the picture would defeat it entirely, and an ended meeting shows no tiles.
        _grid.Visible = !_fullscreen && !_ended;
        if (_fullscreen)
        {
            _side.Visible = false;
        }
        ResumeLayout();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // KeyPreview is set, so Escape reaches the form before the focused control. It is used
        // only in full screen, and any other key goes on as usual.
        if (e.KeyCode == Keys.Escape && _fullscreen)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>The language captions are read as, and the language they are
    /// translated to for anyone else.</summary>
    private string CaptionSpokenLanguage() =>
        _config.MeetingCaptionSpeak.Length > 0 ? _config.MeetingCaptionSpeak : Texts.EffectiveCode;

    private string CaptionReadLanguage() =>
        _config.MeetingCaptionRead == "-" ? "" :
        _config.MeetingCaptionRead.Length > 0 ? _config.MeetingCaptionRead : Texts.EffectiveCode;

    /// <summary>The organizer turns them on for the room; anyone else only sees what
    /// that did. The request is refused up front rather than left to a log nobody reads.</summary>
    private void ToggleCaptions()
    {
        if (_session is not { IsOrganizer: true } session)
        {
            return;
        }
        // The licence has to be "ok" only to turn captions on. Turning them off is never refused.
        if (!session.CaptionsOn && session.License != "ok")
        {
            ShowNotice(Texts.CaptionsNeedLicense);
            return;
        }
        var on = !session.CaptionsOn;
        session.SetCaptions(on);
        if (on)
        {
            // Turning them on means someone is going to speak, and a client that
            // will not hear any of it is worth saying so about now.
            var behind = session.Members.FirstOrDefault(m =>
                m.Version.Length > 0 && !Capabilities.SupportsMeetingCaptions(m.Version));
            if (behind is not null)
            {
                ShowNotice(Texts.CaptionsOldVersion(behind.Name));
            }
        }
    }

    /// <summary>Whether the room agreed as well — the request goes through the
    /// organizer, so the button shows the room rather than the wish.</summary>
    private void OnCaptionsChanged()
    {
        if (_session is not { } session)
        {
            return;
        }
        var on = session.CaptionsOn;
        _captionBar.Visible = on;
        _captionButton.Text = on ? Texts.CaptionsButtonOn : Texts.CaptionsButtonOff;
        LayoutTop(_topBar!);

        if (on)
        {
            // Reset so that a problem in this new run of captions is reported again, even if it
            // was reported in an earlier one.
            _captionProblemShown = null;
            AppendSystem(Texts.CaptionsPrivacy);
        }
        else
        {
            // Nothing about them stays on the screen once they stop — a sentence
            // still sitting there would read as one still being said.
            _captionLines.Clear();
            RenderCaptions();
            // A refusal replaces the "turned off" line, because the notice already says why.
            if (session.CaptionsRefusal == "license")
            {
                ShowNotice(Texts.CaptionsNeedLicense);
                return;
            }
            if (session.CaptionsRefusal == "unavailable")
            {
                ShowNotice(Texts.CaptionsUnavailable);
                return;
            }
            AppendSystem(Texts.CaptionsTurnedOff);
        }
    }

    // The latest few, each with when it was shown, so they fade after a while.
    private readonly List<(DateTime At, string Text)> _captionLines = [];

    private void ShowCaption(int slot, string text)
    {
        if (_session is not { CaptionsOn: true })
        {
            return;
        }
        _captionLines.Add((DateTime.UtcNow, $"{NameOf(slot)}: {text}"));
        // At most CaptionsKeep lines (2): a third caption pushes out the oldest.
        while (_captionLines.Count > CaptionsKeep)
        {
            _captionLines.RemoveAt(0);
        }
        RenderCaptions();
    }

    private void RenderCaptions() =>
        _captionText.Text = string.Join(Environment.NewLine, _captionLines.Select(l => l.Text));

    /// <summary>Whoever could not be reached — spoken once, not on every sentence
    /// somebody went on to say.</summary>
    private void OnCaptionProblem(string code)
    {
        if (_captionProblemShown == code)
        {
            return;
        }
        _captionProblemShown = code;
        ShowNotice(code == "quota" ? Texts.CaptionsQuota : Texts.CaptionsServiceError);
    }

    private void ShowCaptionLanguageMenu()
    {
        var menu = UiTheme.ApplyDark(new ContextMenuStrip());
        var read = new ToolStripMenuItem(Texts.CaptionsReadIn);
        // "-" is kept as its own value so that the "no translation" item is the one checked.
        var translating = _config.MeetingCaptionRead == "-" ? "-" : CaptionReadLanguage();
        // Only the reading menu gets "-". Speech always has to be recognised as some language.
        foreach (var code in CaptionLanguages.Append("-"))
        {
            var selected = code;
            var item = new ToolStripMenuItem(
                code == "-" ? Texts.CaptionsNoTranslate : Texts.DisplayName(code))
            {
                Checked = translating == code,
            };
            item.Click += (_, _) => { _config.MeetingCaptionRead = selected; SaveConfig(); };
            read.DropDownItems.Add(item);
        }
        var speak = new ToolStripMenuItem(Texts.CaptionsSpeakIn);
        var spoken = CaptionSpokenLanguage();
        foreach (var code in CaptionLanguages)
        {
            var selected = code;
            var item = new ToolStripMenuItem(Texts.DisplayName(code)) { Checked = spoken == code };
            item.Click += (_, _) => { _config.MeetingCaptionSpeak = selected; SaveConfig(); };
            speak.DropDownItems.Add(item);
        }
        menu.Items.Add(read);
        menu.Items.Add(speak);
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(_captionLanguage, new Point(0, 0), ToolStripDropDownDirection.AboveRight);
    }

    /// <summary>Whoever is behind a slot, by name, where the room still has them.</summary>
    private string NameOf(int slot) =>
        _session?.Members.FirstOrDefault(m => m.Slot == slot)?.Name ?? $"#{slot}";

    /// <summary>What one peer's camera shows them as — applied to the live
    /// camera as well, since a picker that only took effect next time would
    /// feel broken.</summary>
    private void ShowBackgroundMenu()
    {
        var menu = UiTheme.ApplyDark(new ContextMenuStrip());
        var level = _config.MeetingBlurLevel;

        ToolStripMenuItem Option(string text, string mode)
        {
            var item = new ToolStripMenuItem(text) { Checked = _config.MeetingBackground == mode };
            item.Click += (_, _) => ApplyBackground(mode, save: true, quiet: false);
            menu.Items.Add(item);
            return item;
        }

        var none = Option(Texts.MeetingBackgroundNone, "none");
        var blur = Option(Texts.MeetingBackgroundBlur, "blur");
        menu.Items.Add(new ToolStripSeparator());
        var picture = new ToolStripMenuItem(Texts.MeetingBackgroundPicture)
        {
            Checked = _config.MeetingBackground == "picture",
        };
        picture.Click += (_, _) => ChooseBackgroundPicture();

        // Index 2 puts the slider right after None and Blur, ahead of the separator added above,
        // and before Picture, which is added next.
        menu.Items.Insert(2, BlurLevelControl(() =>
        {
            // Dragging while another mode is active switches to blur, and the open menu's checks
            // are brought in line.
            none.Checked = picture.Checked = false;
            blur.Checked = true;
        }));
        menu.Items.Add(picture);
        menu.Closed += (_, _) =>
        {
            // Saved once when the menu closes rather than on every notch dragged —
            // sliding the control to find a value should not write to disk each time.
            if (_config.MeetingBlurLevel != level)
            {
                SaveConfig();
            }
            // Deferred, because disposing the menu inside its own Closed handler would pull it
            // down while the handler is still running.
            BeginInvoke(menu.Dispose);
        };
        // Above the button, because that is where there is room for a menu at all.
        menu.Show(_backgroundButton, new Point(0, -menu.PreferredSize.Height));
    }

    /// <summary>Dragging it down is how someone with moving in front of them gets more
    /// of it behind them; it takes effect as soon as it is released.</summary>
    private ToolStripItem BlurLevelControl(Action blurTurnedOn)
    {
        // TrackBar rather than NumericUpDown: the menu's own items are what a click
        // refers to, and an editable control inside one swallows the keyboard.
        var track = new TrackBar
        {
            Minimum = 1, Maximum = 10, Value = Math.Clamp(_config.MeetingBlurLevel, 1, 10),
            TickStyle = TickStyle.None, AutoSize = false, Size = new Size(170, 28),
            BackColor = UiTheme.Surface,
        };
        track.ValueChanged += (_, _) =>
        {
            _config.MeetingBlurLevel = track.Value;
            // While already blurring, only the existing effect's level changes. Otherwise a new
            // blur is built and saved as the mode.
            if (_config.MeetingBackground == "blur" && _backgroundEffect is { } effect)
            {
                effect.BlurLevel = track.Value;
                return;
            }
            // Taking effect as it is dragged is what makes finding a level useful.
            ApplyBackground("blur", save: true, quiet: false);
            blurTurnedOn();
        };
        var labelled = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, BackColor = UiTheme.Surface,
            Padding = new Padding(24, 2, 6, 2),
            Controls =
            {
                new Label
                {
                    Text = Texts.MeetingBlurLevel, AutoSize = true, ForeColor = UiTheme.TextMuted,
                    Font = UiTheme.Caption, Margin = new Padding(0, 6, 6, 0),
                },
                track,
            },
        };
        return new ToolStripControlHost(labelled) { AutoSize = true, BackColor = UiTheme.Surface };
    }

    /// <summary>Only the local settings file — never the account's, which is shared
    /// with another device. A failure to write is not worth interrupting a meeting for.</summary>
    private void SaveConfig()
    {
        try
        {
            _config.Save(AppConfig.UserPath);
        }
        catch
        {
        }
    }

    private void ChooseBackgroundPicture()
    {
        using var dialog = new OpenFileDialog { Filter = Texts.MeetingBackgroundPictures + "|*.jpg;*.jpeg;*.png;*.bmp", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _config.MeetingBackgroundPicture = dialog.FileName;
        ApplyBackground("picture", save: true, quiet: false);
    }

    /// <summary>Applied to the live camera's background at once, and remembered
    /// when asked to.</summary>
    private void ApplyBackground(string mode, bool save, bool quiet)
    {
        // The size of the frames the camera produces.
        const int width = 640, height = 360;
        BackgroundEffect? effect = null;
        try
        {
            effect = mode switch
            {
                "blur" => BackgroundEffect.Blur(width, height, _config.MeetingBlurLevel),
                "picture" => LoadPicture(_config.MeetingBackgroundPicture, width, height),
                _ => null,
            };
        }
        catch (Exception error)
        {
            if (!quiet)
            {
                ShowNotice(Texts.MeetingBackgroundPictureFailed(error.Message));
            }
            // The effect stays null, so with save it is stored as "none" rather than as the mode
            // that failed.
            mode = "none";
        }
        _backgroundEffect = effect;
        _camera?.SetBackground(effect);
        if (!save)
        {
            return;
        }
        // An unknown mode also builds no effect and is stored as "none".
        _config.MeetingBackground = effect is null ? "none" : mode;
        SaveConfig();
    }

    /// <summary>The picture is read from its file and released once the effect has
    /// been built from it.</summary>
    private static BackgroundEffect LoadPicture(string path, int width, int height)
    {
        // The bitmap is disposed once the effect is built, so the file is not kept locked.
        using var bitmap = new Bitmap(path);
        return BackgroundEffect.Picture(bitmap, width, height);
    }

    /// <summary>Takes the room with it — that is the point of <c>end</c>, and the
    /// reason it is not offered to someone who only joined.</summary>
    private void LeaveMeeting()
    {
        // After the end, or before the meeting began, there is nothing to confirm.
        if (_ended || _session is null)
        {
            Close();
            return;
        }
        // Only the organizer is asked, since only the organizer's leaving ends the room.
        if (_session.IsOrganizer &&
            MessageBox.Show(this, Texts.MeetingEndConfirm, "DeskWarp",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        Close();
    }

    /// <summary>Words for someone to type rather than something to click on, which
    /// is what both people would otherwise share a screen recording to do.</summary>
    private void CopyInvite()
    {
        if (_session is null)
        {
            return;
        }
        try
        {
            // Bare `\n` line breaks would not show as such everywhere it is pasted.
            Clipboard.SetText(Texts.MeetingInvite(Credentials.FormatSessionId(_session.MeetingId),
                                                  _session.Password).Replace("\n", Environment.NewLine));
            ShowNotice(Texts.MeetingInviteCopied);
        }
        catch (Exception ex)
        {
            ShowNotice(Texts.ClipboardWriteFailed(ex.Message));
        }
    }

    private void OnKnock(MeetingKnock knock)
    {
        // A second knock from the same slot replaces the first and moves to the back of the queue.
        _knocks.RemoveAll(k => k.Slot == knock.Slot);
        _knocks.Add(knock);
        UpdateKnockNotice();
        RefreshPeople();
        SystemSounds.Asterisk.Play();
        if (!ContainsFocus)
        {
            FlashWindow.Start(this);
        }
    }

    private void RemoveKnock(int slot)
    {
        _knocks.RemoveAll(k => k.Slot == slot);
        UpdateKnockNotice();
        RefreshPeople();
    }

    private void Decide(MeetingKnock knock, bool admit)
    {
        if (_session is null)
        {
            return;
        }
        if (admit)
        {
            _session.Admit(knock.Slot);
        }
        else
        {
            _session.Reject(knock.Slot);
        }
        RemoveKnock(knock.Slot);
    }

    private void DecideFirstKnock(bool admit)
    {
        if (_knocks.Count > 0)
        {
            // The notice always shows the oldest knock, so its buttons answer that one.
            Decide(_knocks[0], admit);
        }
    }

    private void UpdateKnockNotice()
    {
        if (_knocks.Count == 0)
        {
            // Only an organizer's notice holds buttons — one left over
            // from a knock since admitted would have nothing true to say.
            if (_noticeAdmit.Visible)
            {
                _notice.Visible = false;
            }
            _noticeAdmit.Visible = _noticeReject.Visible = false;
            return;
        }
        var text = Texts.MeetingWantsToJoin(_knocks[0].Name);
        if (_knocks.Count > 1)
        {
            // For example, three people waiting shows the first name followed by "(+2)".
            text += $"  (+{_knocks.Count - 1})";
        }
        _noticeText.Text = text;
        _noticeText.ForeColor = UiTheme.Accent;
        _noticeAdmit.Visible = _noticeReject.Visible = true;
        _noticeAction.Visible = false;
        // MaxValue means OnTick never lets it fade.
        _noticeUntil = DateTime.MaxValue;          // Waits for an answer
        _notice.Visible = true;
    }

    private void ShowNotice(string text) => ShowNotice(text, null);

    private void ShowNotice(string text, (string Text, Action Click)? action,
                            int seconds = NoticeSeconds)
    {
        // While someone waits, notices go to the transcript only, so the admit and reject buttons
        // stay in view.
        if (_knocks.Count > 0)
        {
            // Held for the answer rather than hidden behind it.
            AppendSystem(text);
            return;
        }
        _noticeText.Text = text;
        _noticeText.ForeColor = UiTheme.Text;
        _noticeAdmit.Visible = _noticeReject.Visible = false;
        _noticeAction.Visible = action is not null;
        _noticeAction.Text = action?.Text ?? string.Empty;
        _noticeActionClick = action?.Click;
        _noticeUntil = DateTime.UtcNow.AddSeconds(seconds);
        _notice.Visible = true;
        // Every notice is also written to the chat, so it can be read after it fades.
        AppendSystem(text);
    }

    private void OnLimitWarning(int seconds)
    {
        // The server is what ends it — counted here too, so the clock does not
        // wait on a message to start.
        _deadlineUtc = DateTime.UtcNow.AddSeconds(seconds);
        // Minutes rounded to even, never below 1. For example, 150 s shows 2, 90 s shows 2 and 30
        // s shows 1.
        ShowNotice(Texts.MeetingLimitWarning(Math.Max(1, (int)Math.Round(seconds / 60.0))));
    }

    private void OnEnded(string reason)
    {
        if (_ended)
        {
            return;
        }
        _ended = true;
        // The recording is stopped first, while camera and share still exist. Its path is kept for
        // the notice at the end.
        var recorded = StopRecording(announce: false);
        _tick.Stop();
        SetCamera(false);
        StopSharing();
        if (_audio is not null)
        {
            _audio.MicrophoneOn = false;
        }
        var text = reason switch
        {
            "HOST" => Texts.MeetingEndedHost,
            "LIMIT" => Texts.MeetingEndedLimit,
            "REMOVED" => Texts.MeetingEndedRemoved,
            _ => Texts.MeetingEndedClosed,
        };
        foreach (Control button in _micButton.Parent!.Controls)
        {
            // Only the leave button stays usable, relabelled so it simply closes the window.
            button.Enabled = button == _leaveButton;
        }
        _leaveButton.Text = Texts.Ok;
        _grid.Visible = false;
        if (_fullscreen)
        {
            ToggleFullscreen();
        }
        _screenView.Visible = false;
        _overlay.Text = text;
        _overlay.Visible = true;
        _notice.Visible = false;
        // Run once _ended is set, so the view button and the featured tile go.
        ApplyStage();
        // A meeting leaving on its own must not be what stops the file from being
        // closed — the MP4 is not playable until its index is written out.
        if (recorded is not null)
        {
            // Shown only after the notice bar was hidden above, which would otherwise hide this
            // one too.
            ShowNotice(Texts.MeetingRecordStoppedAtEnd + " " + Texts.MeetingRecordSaved(recorded),
                       (Texts.MeetingRecordOpenFolder, () => OpenFolder(recorded)), seconds: 600);
        }
    }

    private void OnTick()
    {
        if (_notice.Visible && DateTime.UtcNow > _noticeUntil)
        {
            _notice.Visible = false;
        }
        // Walked backwards so RemoveAt does not skip the line after the one removed.
        for (var i = _captionLines.Count - 1; i >= 0; i--)
        {
            if (DateTime.UtcNow - _captionLines[i].At > CaptionLife)
            {
                _captionLines.RemoveAt(i);
                RenderCaptions();
            }
        }
        if (_recorder is { } recorder)
        {
            var elapsed = recorder.Elapsed;
            _recordLabel.Text = Texts.MeetingRecordingTime(
                $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}");
            LayoutTop(_recordLabel.Parent!);
        }
        if (_deadlineUtc is { } deadline)
        {
            var left = deadline - DateTime.UtcNow;
            _timeLeft.Text = MeetingClock.ShowCountdown(left) ? Texts.MeetingTimeLeft(MeetingClock.Format(left)) : string.Empty;
            // The warning colour starts at 10 minutes and stays once the deadline has passed.
            _timeLeft.ForeColor = left.TotalMinutes <= 10 ? UiTheme.Warning : UiTheme.TextMuted;
            LayoutTop(_timeLeft.Parent!);
        }
        if (_session is null || _audio is null)
        {
            return;
        }
        foreach (var tile in _tiles.Values)
        {
            // Mine comes straight off the microphone, so it stands out the
            // instant I speak rather than when the server's echoes come
            // back; anyone else's is what actually arrived.
            var level = tile.Slot == _session.MySlot ? _audio.MyLevel : _audio.Level(tile.Slot);
            // A tile counts as speaking at SpeakingLevel (8) or above.
            tile.Speaking = level >= SpeakingLevel;
        }
        UpdateStage(DateTime.UtcNow);
    }

    /// <summary>Switches to a panel, or back to the video if it is already shown.</summary>
    private void ToggleSide(bool people)
    {
        var showingPeople = _people.Visible;
        // Clicking the button for the panel already shown hides the side.
        if (_side.Visible && showingPeople == people)
        {
            _side.Visible = false;
            return;
        }
        ShowSide(people);
    }

    private void ShowSide(bool people)
    {
        _side.Visible = true;
        _people.Visible = people;
        _chatPage.Visible = !people;
        StyleSideTab(_sidePeopleTab, people);
        StyleSideTab(_sideChatTab, !people);
        if (!people)
        {
            // Opening the chat clears the unread count from its button.
            _unreadChat = 0;
            _chatButton.Text = Texts.Chat;
            _chatInput.Focus();
        }
        else
        {
            RefreshPeople();
        }
    }

    private void RefreshPeople()
    {
        // Only rebuilt while the list is visible. ShowSide rebuilds it when the people page is
        // opened.
        if (_session is null || !_people.Visible)
        {
            return;
        }
        _people.SuspendLayout();
        // Copied before disposing, since disposing a control removes it from the collection being
        // walked.
        foreach (var row in _people.Controls.Cast<Control>().ToList())
        {
            row.Dispose();
        }
        _people.Controls.Clear();
        // With the side panel at 300, rows are 270 wide.
        var width = _side.Width - 30;       // Room for the scrollbar
        if (_knocks.Count > 0)
        {
            _people.Controls.Add(Heading(Texts.MeetingWaitingRoom, width));
            foreach (var knock in _knocks)
            {
                var held = knock;
                _people.Controls.Add(PersonRow(knock.Name, null, width,
                    (Texts.MeetingAdmit, () => Decide(held, true), true),
                    (Texts.MeetingReject, () => Decide(held, false), false)));
            }
        }
        var members = _session.Members;
        if (_session.IsOrganizer)
        {
            _people.Controls.Add(Heading(Texts.MeetingPermissionsHeading, width));
            _people.Controls.Add(PermissionsPanel(width, members));
        }
        _people.Controls.Add(Heading($"{Texts.MeetingParticipants} ({members.Count})", width));
        foreach (var member in members)
        {
            var me = member.Slot == _session.MySlot;
            var label = me ? Texts.MeetingYou(member.Name) : member.Name;
            var flags = new List<string>();
            // Slot 0 is shown as the organizer.
            if (member.Slot == 0)
            {
                flags.Add(Texts.MeetingOrganizer);
            }
            if (member.Hand)
            {
                flags.Add(Texts.MeetingHandRaised);
            }
            if (_session.IsOrganizer && OldVersion(member))
            {
                flags.Add(Texts.MeetingOldVersion);
            }
            var detail = flags.Count > 0 ? string.Join(" · ", flags) : null;
            if (_session.IsOrganizer && !me)
            {
                var target = member;
                var actions = new List<(string, Action, bool)>();
                if (target.Hand)
                {
                    // The point of raising a hand: the organizer hands that person the floor.
                    actions.Add((Texts.MeetingGiveFloor, () => _session?.GiveFloor(target.Slot), true));
                }
                actions.Add((Texts.MeetingPermissionsMenu, () => ShowMemberMenu(target), false));
                _people.Controls.Add(PersonRow(label, detail, width, [.. actions]));
            }
            else
            {
                _people.Controls.Add(PersonRow(label, detail, width));
            }
        }
        _people.ResumeLayout();
    }

    /// <summary>Whether a member runs a version that does not know meeting
    /// permissions.</summary>
    private static bool OldVersion(MeetingMember member) =>
        member.Version.Length > 0 && !Capabilities.SupportsMeetingPermissions(member.Version);

    /// <summary>What everyone who joined afterwards starts with, and the switch for
    /// each one — turning something off here is how a room is quietened.</summary>
    private Control PermissionsPanel(int width, IReadOnlyList<MeetingMember> members)
    {
        var panel = new Panel { Width = width, BackColor = UiTheme.Surface, Margin = new Padding(0, 0, 0, 4) };
        // Non-null here, since RefreshPeople checked the session before calling this.
        var everyone = _session!.Everyone;
        var y = 0;
        foreach (var permission in MeetingPermissionNames.Order)
        {
            var selected = permission;
            var box = new CheckBox
            {
                Text = MeetingPermissionNames.Label(selected), Checked = (everyone & selected) != 0,
                AutoSize = true, MaximumSize = new Size(width, 24), Location = new Point(0, y * 26),
                ForeColor = UiTheme.Text,
            };
            // Each tick or untick is sent to the room at once.
            box.CheckedChanged += (_, _) => _session?.SetEveryone(selected, box.Checked);
            panel.Controls.Add(box);
            y++;
        }
        var mute = UiTheme.SecondaryButton(Texts.MeetingMuteAll);
        mute.AutoSize = true;
        // 26 pixels per row. For example, four permissions put the button at 108.
        mute.Location = new Point(0, y * 26 + 4);
        mute.Click += (_, _) => _session?.MuteAll();
        panel.Controls.Add(mute);
        var below = mute.Bottom + 6;
        // Said at all only when it is true — a meeting of current clients needs no
        // such sentence, and adding one nobody reads is its own clutter.
        if (members.Any(OldVersion))
        {
            var note = new Label
            {
                Text = Texts.MeetingOldVersionNote, Font = UiTheme.Caption, ForeColor = UiTheme.TextMuted,
                AutoSize = true, MaximumSize = new Size(width, 0), Location = new Point(0, below),
            };
            panel.Controls.Add(note);
            below = note.Bottom + 4;
        }
        panel.Height = below;
        return panel;
    }

    private void ShowMemberMenu(MeetingMember member)
    {
        if (_session is null)
        {
            return;
        }
        var menu = UiTheme.ApplyDark(new ContextMenuStrip());
        var permissions = _session.PermissionsOf(member.Slot);
        foreach (var permission in MeetingPermissionNames.Order)
        {
            var selected = permission;
            // The state is read when the menu is built, and a click sends its opposite.
            var allowed = (permissions & selected) != 0;
            var item = new ToolStripMenuItem(MeetingPermissionNames.Label(selected)) { Checked = allowed };
            item.Click += (_, _) => _session?.SetPermission(member.Slot, selected, !allowed);
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        var mute = new ToolStripMenuItem(Texts.MeetingMute);
        mute.Click += (_, _) => _session?.Mute(member.Slot);
        menu.Items.Add(mute);
        var remove = new ToolStripMenuItem(Texts.MeetingRemove);
        remove.Click += (_, _) => RemoveMember(member);
        menu.Items.Add(remove);
        // Disposed once it has closed.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(Cursor.Position);
    }

    private LicenseDevice? LicenseDevice()
    {
        if (_licenseKey is null)
        {
            return null;
        }
        var identity = new LicenseDevice(_config.DeviceId(), "pc", Environment.MachineName);
        SaveConfig();
        return identity;
    }

    /// <summary>Reported once the organizer has the room's answer, so that a
    /// verification which failed the meeting is said so in place of the
    /// licensed-ness it asked for, and so a lapse mid-meeting is still spoken.</summary>
    private void OnLicenseReported()
    {
        // Reported once per form, to an organizer who sent a key.
        if (_session is not { IsOrganizer: true } session || _licenseShown || _licenseKey is null)
        {
            return;
        }
        _licenseShown = true;
        if (session.License == "ok")
        {
            AppendSystem(Texts.MeetingLicensed);
        }
        else if (LicenseStatus.Problem(session.License) is { } problem)
        {
            ShowNotice(Texts.MeetingLicenseFallback(problem));
        }
        // Written only when the stored state differs, so a meeting does not rewrite the settings
        // each time.
        if (_config.LicenseState != session.License)
        {
            _config.LicenseState = session.License;
            SaveConfig();
        }
    }

    private void ToggleRecording()
    {
        if (_recorder is null)
        {
            StartRecording();
            return;
        }
        StopRecording(announce: true);
    }

    private void StartRecording()
    {
        // Recording needs the organizer, a live audio pipeline, no recording already running, and
        // a meeting that has not ended.
        if (_session is not { IsOrganizer: true } session || _audio is null || _recorder is not null || _ended)
        {
            return;
        }
        try
        {
            var folder = RecordingFolder();
            Directory.CreateDirectory(folder);
            // Checked once, before anything starts writing, because a disk that runs
            // out part-way through is the one case the MP4 cannot be made readable —
            // it is moved into place once finished, so there is no file left to open.
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace < MinFreeBytes)
            {
                ShowNotice(Texts.MeetingRecordNoSpace);
                return;
            }
            var path = RecordingPath(folder, session);
            var me = session.MySlot;
            // The canvas asks for members and presenter each time it draws. The presenter includes
            // my own slot, unlike _presenter.
            var canvas = new RecordingCanvas(RecordingPeople, () => _session?.Presenter?.Slot);
            try
            {
                _recorder = MeetingRecorder.Start(path, canvas);
            }
            catch
            {
                // Nothing else holds it yet — releasing the constructor's reference
                // would leave it to a collection far less prompt than this.
                canvas.Dispose();
                throw;
            }
            // Kept only once the recorder has started, so ShowFrame and ShowScreen never feed a
            // canvas with no file behind it.
            _canvas = canvas;
            _recorder.Failed += reason => Ui(() =>
            {
                // Stops everything at once rather than only this — a
                // recording that failed should not carry on pretending
                // to be one.
                StopRecording(announce: false);
                ShowNotice(Texts.MeetingRecordFailed(reason));
            });
            _audio.RemoteTap = _recorder.AddRemote;
            _audio.LocalTap = _recorder.AddLocal;
            if (_camera is not null)
            {
                // My slot is captured once, since the canvas needs it on every frame.
                _camera.Frame = (bgra, width, height) => canvas.SetCamera(me, bgra, width, height);
            }
            if (_share is not null)
            {
                _share.Frame = (bgra, width, height) => canvas.SetScreen(me, bgra, width, height);
                // Nothing new is coming until something on screen moves — without
                // asking, the first picture in the file would stay up for however
                // long that is, rather than from whenever this was started.
                _share.RequestFrame();
            }
            if (_presenter is { } sharingSlot)
            {
                // Asked of the person sharing rather than waited for: the share
                // model was delivered once, when it began, and may have been lost
                // like any other datagram — which would leave nothing of it here.
                session.RequestSync(sharingSlot);
            }
        }
        catch (Exception ex)
        {
            ShowNotice(Texts.MeetingRecordFailed(ex.Message));
            return;
        }
        // The room is told only once everything above has succeeded.
        session.SetRecording(true);
        _recordButton.Text = Texts.MeetingRecordStop;
        _recordButton.ForeColor = UiTheme.Danger;
        _recordLabel.Text = Texts.MeetingRecordingTime("0:00:00");
        _recordLabel.Visible = true;
        LayoutTop(_recordLabel.Parent!);
        // Those already here whose version cannot be recorded are named once, at the
        // start; anyone joining later is named as they arrive.
        var old = string.Join(", ", session.Members
            .Where(m => m.Version.Length > 0 && !Capabilities.SupportsMeetingRecording(m.Version))
            .Select(m => m.Name));
        if (old.Length > 0)
        {
            // With older clients present, the notice goes to naming them, and the start itself
            // goes to the transcript.
            AppendSystem(Texts.MeetingRecordStarted);
            ShowNotice(Texts.MeetingRecordOldVersion(old));
        }
        else
        {
            ShowNotice(Texts.MeetingRecordStarted);
        }
    }

    /// <summary>Finalises the file if there is one. Blocks for as long as writing
    /// it takes, which is brief — the recorder keeps the window alive meanwhile.</summary>
    private string? StopRecording(bool announce)
    {
        var recorder = _recorder;
        if (recorder is null)
        {
            return null;
        }
        // Cleared before anything else, so a second call (from the recorder's Failed handler, or
        // from closing during OnEnded) finds nothing and returns null instead of stopping the file
        // twice.
        _recorder = null;
        if (_audio is not null)
        {
            // The taps and frame hooks are detached before Stop, so no audio or picture is handed
            // to a recorder that is finishing.
            _audio.RemoteTap = null;
            _audio.LocalTap = null;
        }
        if (_camera is not null)
        {
            _camera.Frame = null;
        }
        if (_share is not null)
        {
            _share.Frame = null;
        }
        _session?.SetRecording(false);
        // Restored in finally, so a Stop that throws does not leave the wait cursor up.
        var cursor = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            recorder.Stop();
        }
        finally
        {
            Cursor.Current = cursor;
        }
        // The canvas is disposed only after the recorder has stopped, because the recorder was
        // started with it and may draw from it until then.
        _canvas?.Dispose();
        _canvas = null;
        // This can run from closing, after the controls are disposed.
        if (!IsDisposed)
        {
            _recordButton.Text = Texts.MeetingRecord;
            _recordButton.ForeColor = UiTheme.Text;
            _recordLabel.Visible = false;
        }
        if (announce)
        {
            var path = recorder.Path;
            ShowNotice(Texts.MeetingRecordSaved(path),
                       (Texts.MeetingRecordOpenFolder, () => OpenFolder(path)), seconds: 30);
        }
        // The path is returned even without an announcement, so OnEnded can offer the folder.
        return recorder.Path;
    }

    /// <summary>The organizer's say-so, shown as it lands rather than found out
    /// about afterwards — a recording that started without its recorder noticing
    /// is the one this exists to avoid.</summary>
    private void OnRecordingChanged(bool on)
    {
        // The organizer both switches it and hears it, so the confirmation they
        // already saw in the button is not said again here.
        // Kept apart from the label, whose Visible reads false while full screen hides the top bar.
        if (_session is null || _session.IsOrganizer || _recordedByHost == on)
        {
            return;
        }
        _recordedByHost = on;
        _recordLabel.Text = Texts.MeetingBeingRecorded;
        _recordLabel.Visible = on;
        LayoutTop(_recordLabel.Parent!);
        ShowNotice(on ? Texts.MeetingRecordStartedByHost : Texts.MeetingRecordStoppedByHost);
        if (on)
        {
            SystemSounds.Asterisk.Play();
            if (!ContainsFocus)
            {
                FlashWindow.Start(this);
            }
        }
    }

    /// <summary>Called on the UI thread each beat, so the file always carries the
    /// meeting as it stands then rather than as it stood when someone joined.</summary>
    private IReadOnlyList<RecordingPerson> RecordingPeople()
    {
        var session = _session;
        if (session is null)
        {
            return Array.Empty<RecordingPerson>();
        }
        // My own microphone comes from local state rather than from the roster.
        return session.Members.Select(m => new RecordingPerson(m.Slot, m.Name, m.Camera,
            m.Slot == session.MySlot ? _microphoneOn : m.Microphone)).ToList();
    }

    /// <summary>Under the Videos folder — where a video recording is expected by
    /// default — in a folder of its own. Falls back to Documents for the few
    /// accounts whose profile has no Videos folder at all.</summary>
    private static string RecordingFolder()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        // An empty path means the profile has no Videos folder.
        if (string.IsNullOrEmpty(folder))
        {
            folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        return Path.Combine(folder, "DeskWarp");
    }

    private string RecordingPath(string folder, MeetingSession session)
    {
        var subject = string.IsNullOrWhiteSpace(_subject) ? Texts.MeetingTab + " " + Credentials.FormatSessionId(session.MeetingId) : _subject!.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            // Characters not allowed in file names are replaced with '_', so any subject makes a
            // valid name.
            subject = subject.Replace(invalid, '_');
        }
        // Kept short so the full path stays within what the file system allows.
        if (subject.Length > 60)
        {
            // Cut to 60 characters, then trimmed, so a cut at a space does not leave a space
            // before the extension.
            subject = subject[..60].Trim();
        }
        // Minute precision: a second recording in the same minute gets " (2)", then " (3)", and so
        // on.
        var stamp = $"{DateTime.Now:yyyy-MM-dd_HH-mm}";
        var path = Path.Combine(folder, stamp + " " + subject + ".mp4");
        for (var n = 2; File.Exists(path); n++)
        {
            path = Path.Combine(folder, $"{stamp} {subject} ({n}).mp4");
        }
        return path;
    }

    private static void OpenFolder(string path)
    {
        try
        {
            // /select opens the folder with the file selected. The path is quoted for spaces.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    private void OnPermissionsChanged()
    {
        if (_session is null || _ended)
        {
            return;
        }
        var now = _session.PermissionsOf(_session.MySlot);
        // Bit differences between the old and new sets. For example, from Microphone|Camera to
        // Camera alone, taken is Microphone and given is empty.
        var taken = _myPermissions & ~now;
        var given = now & ~_myPermissions;
        _myPermissions = now;
        // Anything taken away is switched off, and said so.
        if ((taken & MeetingPermission.Microphone) != 0)
        {
            if (_microphoneOn)
            {
                SetMicrophone(false);
            }
            // Said even when the microphone was already off, since the button changes as well.
            ShowNotice(Texts.MeetingMicRevoked);
        }
        if ((taken & MeetingPermission.Camera) != 0)
        {
            if (_cameraOn)
            {
                SetCamera(false);
            }
            ShowNotice(Texts.MeetingCameraRevoked);
        }
        if ((taken & MeetingPermission.Screen) != 0)
        {
            StopSharing();
            ShowNotice(Texts.MeetingShareRevoked);
        }
        if ((taken & MeetingPermission.Chat) != 0)
        {
            ShowNotice(Texts.MeetingChatNotAllowed);
        }
        // Anything given is said so; nothing is switched on by it.
        if ((given & MeetingPermission.Microphone) != 0)
        {
            // A raised hand has been answered.
            _session.SetHand(false);
            ShowNotice(Texts.MeetingMicAllowed);
        }
        if ((given & MeetingPermission.Camera) != 0)
        {
            ShowNotice(Texts.MeetingCameraAllowed);
        }
        if ((given & MeetingPermission.Screen) != 0)
        {
            ShowNotice(Texts.MeetingShareAllowed);
        }
        if ((given & MeetingPermission.Chat) != 0)
        {
            ShowNotice(Texts.MeetingChatAllowed);
        }
        UpdateButtons();
        RefreshPeople();
    }

    private void OnMuteRequested()
    {
        // ConsumeMute is called before the microphone is checked, so the request is used up even
        // when the microphone was already off.
        if (_session is null || !_session.ConsumeMute() || !_microphoneOn)
        {
            return;
        }
        SetMicrophone(false);
        ShowNotice(Texts.MeetingMutedByHost);
    }

    private void OnHandChanged(int slot, bool raised)
    {
        if (_session is null)
        {
            return;
        }
        if (_tiles.TryGetValue(slot, out var tile))
        {
            tile.Hand = raised;
        }
        // Only the organizer is alerted, and never about their own hand.
        if (raised && _session.IsOrganizer && slot != _session.MySlot)
        {
            ShowNotice(Texts.MeetingWantsToSpeak(NameOf(slot)));
            SystemSounds.Asterisk.Play();
            if (!ContainsFocus)
            {
                FlashWindow.Start(this);
            }
        }
        UpdateButtons();
        RefreshPeople();
    }

    /// <summary>Sent whether or not it is allowed to speak — where a microphone may
    /// not be opened, raising a hand asks the organizer rather than doing nothing.</summary>
    private void ToggleHand()
    {
        if (_session is null)
        {
            return;
        }
        _session.SetHand(!_session.HandRaised);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var micAllowed = Can(MeetingPermission.Microphone);
        // Three labels: on, off and allowed, or off and not allowed.
        _micButton.Text = _microphoneOn ? Texts.MeetingMicOn : micAllowed ? Texts.MeetingMicOff : Texts.MeetingMicRestricted;
        _micButton.ForeColor = micAllowed ? UiTheme.Text : UiTheme.TextMuted;
        var cameraAllowed = Can(MeetingPermission.Camera);
        _cameraButton.Text = _cameraOn ? Texts.CameraOn : cameraAllowed ? Texts.CameraOff : Texts.MeetingCameraRestricted;
        _cameraButton.ForeColor = cameraAllowed ? UiTheme.Text : UiTheme.TextMuted;
        // While sharing, the button keeps its "stop" label and colour.
        if (!_sharing)
        {
            var screenAllowed = Can(MeetingPermission.Screen);
            _shareButton.Text = screenAllowed ? Texts.MeetingShareScreen : Texts.MeetingShareRestricted;
            _shareButton.ForeColor = screenAllowed ? UiTheme.Text : UiTheme.TextMuted;
        }
        var raised = _session?.HandRaised ?? false;
        _handButton.Text = raised ? Texts.MeetingLowerHand : Texts.MeetingRaiseHand;
        _handButton.ForeColor = raised ? UiTheme.Accent : UiTheme.Text;
        var chatAllowed = Can(MeetingPermission.Chat);
        // Changed only when the permission flips, so typing is not wiped on every refresh. When
        // disabled, the box holds the explanation.
        if (chatAllowed != _chatInput.Enabled)
        {
            _chatInput.Enabled = _chatSend.Enabled = chatAllowed;
            _chatInput.Text = chatAllowed ? string.Empty : Texts.MeetingChatNotAllowed;
        }
    }

    /// <summary>Irreversible, so it is confirmed first — and it is not a mute,
    /// which anyone who was taken off the microphone could simply press again.</summary>
    private void RemoveMember(MeetingMember member)
    {
        if (_session is null)
        {
            return;
        }
        if (MessageBox.Show(this, Texts.MeetingRemoveConfirm(member.Name), "DeskWarp",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            _session.Remove(member.Slot);
        }
    }

    private static Label Heading(string text, int width) => new()
    {
        Text = text, Font = UiTheme.Caption, ForeColor = UiTheme.TextMuted,
        AutoSize = false, Size = new Size(width, 26), TextAlign = ContentAlignment.BottomLeft,
        Margin = new Padding(0, 4, 0, 2),
    };

    private static Control PersonRow(string name, string? detail, int width,
                                     params (string Text, Action Click, bool Primary)[] actions)
    {
        var row = new Panel { Size = new Size(width, 40), Margin = new Padding(0, 1, 0, 1),
                              BackColor = UiTheme.Surface };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, WrapContents = false,
            BackColor = UiTheme.Surface, Padding = new Padding(0, 3, 0, 0),
        };
        foreach (var (text, click, primary) in actions)
        {
            var button = primary ? UiTheme.PrimaryButton(text) : UiTheme.SecondaryButton(text);
            button.AutoSize = true;
            button.Margin = new Padding(4, 0, 0, 0);
            button.Click += (_, _) => click();
            buttons.Controls.Add(button);
        }
        var nameLabel = new Label
        {
            Text = name, AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
        };
        if (detail is null)
        {
            row.Controls.Add(nameLabel);
            row.Controls.Add(buttons);
            return row;
        }
        var detailLabel = new Label
        {
            Text = detail, Font = UiTheme.Caption, ForeColor = UiTheme.TextMuted,
            AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill,
            TextAlign = actions.Length == 0 ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft,
            UseMnemonic = false,
        };
        // Two lines of text need the row to be taller than one — without
        // it the name and the note stacked on each other over the buttons.
        nameLabel.Dock = DockStyle.Top;
        nameLabel.Height = 20;
        nameLabel.TextAlign = ContentAlignment.BottomLeft;
        if (actions.Length == 0)
        {
            row.Controls.Add(detailLabel);
            row.Controls.Add(nameLabel);
            return row;
        }
        // 58 instead of 40, to fit the name line above the note and buttons.
        row.Height = 58;
        buttons.Padding = new Padding(0, 2, 0, 0);
        // The note and the buttons share a panel under the name rather than
        // docking name and note against each other, which left the note with
        // no height and cut its second line in half.
        var textPanel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Surface };
        textPanel.Controls.Add(detailLabel);
        textPanel.Controls.Add(buttons);
        row.Controls.Add(textPanel);
        row.Controls.Add(nameLabel);
        return row;
    }

    private void SendChat()
    {
        var text = _chatInput.Text.Trim();
        if (text.Length == 0 || _session is null || _ended)
        {
            return;
        }
        // The server would refuse it anyway — showing it locally as sent would
        // be showing something others could not have seen.
        if (!_session.SendChat(text))
        {
            ShowNotice(Texts.MeetingChatNotAllowed);
            return;
        }
        AppendLine(Texts.MeetingYou(_session.MyName), text, UiTheme.Accent);
        _chatInput.Clear();
    }

    private void OnChat(int slot, string text)
    {
        // Names come from _knownNames, which is kept current. An unknown slot shows as "#" and its
        // number.
        var sender = _knownNames.TryGetValue(slot, out var name) ? name : $"#{slot}";
        AppendLine(sender, text, UiTheme.Success);
        // Counted as unread only while the chat page is not on screen.
        if (!_side.Visible || !_chatPage.Visible)
        {
            _unreadChat++;
            _chatButton.Text = $"{Texts.Chat} ({_unreadChat})";
            if (!ContainsFocus)
            {
                FlashWindow.Start(this);
            }
        }
    }

    private void AppendLine(string who, string text, Color color)
    {
        // The caret is moved to the end so the colour and font apply to the text appended next.
        _transcript.SelectionStart = _transcript.TextLength;
        _transcript.SelectionColor = color;
        _transcript.SelectionFont = UiTheme.BodyBold;
        _transcript.AppendText($"{who}  {DateTime.Now:HH:mm}{Environment.NewLine}");
        _transcript.SelectionColor = UiTheme.Text;
        _transcript.SelectionFont = UiTheme.Body;
        _transcript.AppendText(text + Environment.NewLine + Environment.NewLine);
        // Below the visible area would hide what someone just said.
        _transcript.ScrollToCaret();
    }

    private void AppendSystem(string text)
    {
        _transcript.SelectionStart = _transcript.TextLength;
        _transcript.SelectionColor = UiTheme.TextMuted;
        _transcript.SelectionFont = UiTheme.Caption;
        _transcript.AppendText(text + Environment.NewLine + Environment.NewLine);
        _transcript.ScrollToCaret();
    }

    /// <summary>Lays the top bar out by its right edge, because how much text it
    /// has to show changes as the meeting and the number of people do.</summary>
    private void LayoutTop(Control top)
    {
        _invite.Location = new Point(_title.Right + 16,
                                     (top.Height - _invite.Height) / 2);
        _timeLeft.Location = new Point(top.Width - _timeLeft.Width - 16,
                                       (top.Height - _timeLeft.Height) / 2);
        // With the countdown empty, everything lines up 16 pixels from the right edge. For
        // example, a 1180-wide bar gives 1164.
        var before = _timeLeft.Text.Length > 0 ? _timeLeft.Left - 16 : top.Width - 16;
        _viewButton.Location = new Point(before - _viewButton.Width,
                                         (top.Height - _viewButton.Height) / 2);
        var beforeView = _viewButton.Visible ? _viewButton.Left - 10 : before;
        _captionButton.Location = new Point(beforeView - _captionButton.Width,
                                            (top.Height - _captionButton.Height) / 2);
        _recordLabel.Location = new Point((_invite.Visible ? _invite.Right : _title.Right) + 20,
                                          (top.Height - _recordLabel.Height) / 2);
    }

    private static Button BarButton(string text, int width)
    {
        var button = UiTheme.SecondaryButton(text);
        button.Width = width;
        button.Margin = new Padding(0, 0, 8, 0);
        button.AutoEllipsis = true;
        return button;
    }

    private static Button SideTab(string text, int x)
    {
        // Not UiTheme.SecondaryButton — that one is sized for the bar along the
        // bottom, and used up here it turned a header into a row of pills.
        var tab = new Button { Text = text };
        tab.FlatStyle = FlatStyle.Flat;
        tab.Bounds = new Rectangle(x, 0, 150, 34);
        tab.Cursor = Cursors.Hand;
        tab.UseVisualStyleBackColor = false;
        tab.TabStop = false;
        tab.FlatAppearance.BorderSize = 0;
        return tab;
    }

    private static void StyleSideTab(Button tab, bool active)
    {
        tab.BackColor = active ? UiTheme.SurfaceRaised : UiTheme.Surface;
        tab.ForeColor = active ? UiTheme.Accent : UiTheme.TextMuted;
        tab.Font = active ? UiTheme.BodyBold : UiTheme.Caption;
    }

    /// <summary>Marshals onto the form, and drops the work — disposing what came
    /// with it — if the form has already closed.</summary>
    private void Ui(Action action, IDisposable? dispose = null)
    {
        // BeginInvoke needs a handle. Without one, the work is dropped and its object released.
        if (IsDisposed || !IsHandleCreated)
        {
            dispose?.Dispose();
            return;
        }
        try
        {
            // A close between the check and the call must not leak a bitmap.
            BeginInvoke(() =>
            {
                if (IsDisposed)
                {
                    dispose?.Dispose();
                    return;
                }
                action();
            });
        }
        catch (InvalidOperationException)
        {
            dispose?.Dispose();
        }
    }

    /// <summary>Closing the window leaves the meeting — the server treats that as
    /// the member being gone rather than as a decision to end it for everyone.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The base runs first, so a handler that cancels the close leaves the meeting untouched.
        base.OnFormClosing(e);
        if (e.Cancel)
        {
            return;
        }
        // Cancelling here is what lets OnShown see, after its await, that the form has gone, and
        // dispose a session that arrived too late instead of beginning it.
        _connecting.Cancel();
        _tick.Stop();
        // Recording is stopped before camera and share are disposed, while its hooks are still in
        // place. Each step is wrapped so one failure does not stop the rest.
        try { StopRecording(announce: false); } catch { }
        try { _camera?.Dispose(); } catch { }
        _camera = null;
        try { StopSharing(); } catch { }
        try { _share?.Dispose(); } catch { }
        _share = null;
        try { _screenReceiver?.Dispose(); } catch { }
        _screenReceiver = null;
        var captions = _captions;
        _captions = null;
        // Dropped without waiting — closing this window must not wait on the captions.
        _ = captions?.DisposeAsync();
        try { _audio?.Dispose(); } catch { }
        _audio = null;
        try { _receiver?.Dispose(); } catch { }
        _receiver = null;
        // Cleared before disposal, so handlers still queued find no session.
        var session = _session;
        _session = null;
        _ = session?.DisposeAsync();
        // Cleared only when it still points at this form. A form that Open refused is disposed
        // without ever being shown, so it never gets here.
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and the token source live as long as the form, not the meeting.
            _tick.Dispose();
            _connecting.Dispose();
            try { _camera?.Dispose(); } catch { }
            try { _audio?.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }
}
