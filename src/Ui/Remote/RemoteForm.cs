/*
 * Runs the operator's window for one remote session. It builds a toolbar and status bar around a
 * RemoteScreenControl, subscribes to the ViewerClient's events, and marshals most of them onto the
 * UI thread through Ui. It starts the client's receive loop the first time the window is shown.
 * Incoming frames only mark the view dirty, and a 33 ms timer does the actual repainting. Chat,
 * voice and video share one lazily created chat window, while drag-and-drop and clipboard file
 * transfers run as background tasks guarded by interlocked busy flags. Closing stops recording,
 * releases media, raises RestartPending when a restart or reconnect is expected, and cancels the
 * loop.
 */
using RemoteDesktop.App.Ui.Chat;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Ui;
using System.IO;
using System.Windows.Forms;

namespace RemoteDesktop.App.Ui.Remote;

/// <summary>Operatörün müşterinin ekranını gördüğü ve yönettiği pencere.</summary>
internal sealed class RemoteForm : Form
{
    /// <summary>
    /// The single connection this window drives; the form subscribes to its events in the
    /// constructor and disposes it in Dispose.
    /// </summary>
    private readonly ViewerClient _client;
    private readonly string _sessionId;
    private readonly string _operatorName;
    private readonly AppConfig _config;
    private readonly RemoteScreenControl _screen;
    private readonly ToolStrip _toolbar;
    private readonly ToolStripStatusLabel _statusInfo;
    private readonly ToolStripStatusLabel _statusTraffic;
    private readonly ToolStripButton _filesButton;
    private readonly ToolStripButton _fitButton;
    private readonly ToolStripButton _smoothButton;
    private readonly StatusStrip _statusBar;
    /// <summary>
    /// Cancelled in OnFormClosing; every awaited client call here takes its token, so closing ends
    /// RunAsync and the transfer tasks through OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly ClipboardBridge _clipboard = new();
    /// <summary>
    /// 33 ms gives roughly 30 ticks per second, which is the upper bound on how often the remote
    /// picture is invalidated, however fast frames arrive.
    /// </summary>
    private readonly System.Windows.Forms.Timer _repaintTimer = new() { Interval = 33 };
    private readonly ToolStripButton _elevateButton;
    /// <summary>
    /// One-shot flags so that the input-blocked question is asked at most once per window lifetime.
    /// </summary>
    private bool _inputBlockedExplained;
    /// <summary>
    /// Current block state, kept so UpdateStatusLine can show the right short marker whenever it
    /// rebuilds the line.
    /// </summary>
    private bool _inputBlocked;
    /// <summary>
    /// True only while input is blocked and the block comes from the secure desktop; a non-blocked
    /// report always clears it.
    /// </summary>
    private bool _inputBlockedSecure;
    private bool _secureDesktopExplained;
    /// <summary>
    /// Previous co-operator list, diffed against each new list in OnCoOperators to produce joined
    /// and left lines.
    /// </summary>
    private string[] _coOperators = Array.Empty<string>();
    private readonly ToolStripButton _chatButton;
    private readonly ToolStripDropDownButton _screenButton;
    private readonly ToolStripButton _restartButton;
    private FileTransferForm? _fileWindow;
    private ChatForm? _chatWindow;
    private VoiceController? _voice;
    private VideoController? _video;
    /// <summary>
    /// Count of chat and system lines that arrived while the chat window lacked focus; shown in the
    /// chat button caption and reset when the window is opened or activated.
    /// </summary>
    private int _unreadChat;
    private bool _monitorHintShown;
    private bool _restartExpected; // komut verildi, süreç gerçekten düşecek
    private bool _reconnectExpected; // bağlantı kapandı, sunucu yeniden bağlanmayı açtı
    private bool _peerVersionKnown; // muhatap sürümü geldi mi
    /// <summary>
    /// Latest rate state from the client; its Scale and Level decide which reduction marker
    /// UpdateStatusLine adds.
    /// </summary>
    private RateState _rate;
    /// <summary>
    /// Set by FrameUpdated on whatever thread raises it and cleared by the repaint tick on the UI
    /// thread; volatile so the tick sees the write without a lock.
    /// </summary>
    private volatile bool _dirty;
    /// <summary>
    /// Guards OnShown so the receive loop is started only once.
    /// </summary>
    private bool _started;
    private bool _fullScreen;
    /// <summary>
    /// Window state captured when entering full screen and restored on leaving it.
    /// </summary>
    private FormWindowState _previousState;

    /// <summary>
    /// Builds every control and wires every event before a window handle exists; events raised
    /// before the handle is created are dropped by Ui.
    /// </summary>
    public RemoteForm(ViewerClient client, string sessionId, string operatorName, AppConfig config)
    {
        _client = client;
        _sessionId = sessionId;
        _operatorName = operatorName;
        _config = config;

        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "DeskWarp — " + Credentials.FormatSessionId(sessionId);
        AppIcon.Apply(this);
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1180, 720);
        WindowState = FormWindowState.Maximized;
        KeyPreview = false;

        // Fills the space that the toolbar and status bar leave, and forwards input to the same
        // client.
        _screen = new RemoteScreenControl(_client) { Dock = DockStyle.Fill };

        _toolbar = UiTheme.ApplyDark(new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            ImageScalingSize = new Size(16, 16),
            Padding = new Padding(6, 3, 6, 3),
        });
        _filesButton = new ToolStripButton(Texts.Files)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = Texts.FilesTip,
        };
        _filesButton.Click += (_, _) => OpenFileWindow();
        _chatButton = new ToolStripButton(Texts.Chat)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = Texts.ChatTip,
        };
        _chatButton.Click += (_, _) => OpenChatWindow();
        // Its drop-down items are built in OnMonitors each time the client reports monitors.
        _screenButton = new ToolStripDropDownButton(Texts.Screen(Texts.ScreenAll))
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            // Bir ekranlı istemcilerde ("Hepsi"ne karşılık gelen tek düğme) açılır menü hiçbir şey
            // sunmaz; araç çubuğunu gereksiz düğmeyle doldurmamak için ancak bir işlevi olduğunda görünür.
            Visible = false,
        };
        _restartButton = new ToolStripButton(Texts.RestartRemote)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = Texts.RestartRemoteTip,
        };
        _restartButton.Click += (_, _) => RequestRestart();
        // The caption starts at Medium, which matches the 65 that RunAsync sends before the loop
        // starts.
        var quality = new ToolStripDropDownButton(Texts.Quality(Texts.QualityMedium))
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        // Each option sends its value to the client and relabels the button; 40, 65 and 85 are
        // passed through unchanged.
        AddQualityOption(quality, Texts.QualityLow, 40);
        AddQualityOption(quality, Texts.QualityMedium, 65);
        AddQualityOption(quality, Texts.QualityHigh, 85);

        _fitButton = new ToolStripButton(Texts.FitToWindow)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Checked = true,
            CheckOnClick = true,
        };
        // Switching between fit and native size only changes how the control paints, so an
        // invalidate is enough and nothing is sent to the remote.
        _fitButton.CheckedChanged += (_, _) =>
        {
            _screen.FitToWindow = _fitButton.Checked;
            _screen.Invalidate();
        };
        _smoothButton = new ToolStripButton(Texts.SmoothScaling)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            CheckOnClick = true,
            ToolTipText = Texts.SmoothScalingTip,
        };
        // Raised by the screen control when it stops smoothing; BeginInvoke runs the status
        // refresh on the UI thread so the slow-smoothing marker appears.
        _screen.SmoothingDropped += () => BeginInvoke(UpdateStatusLine);
        // Rebuilds the status line too, so the slow-smoothing marker is added or removed along
        // with the setting.
        _smoothButton.CheckedChanged += (_, _) =>
        {
            _screen.SmoothRequested = _smoothButton.Checked;
            _screen.Invalidate();
            UpdateStatusLine();
        };
        _elevateButton = new ToolStripButton(Texts.ElevateButton)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ForeColor = UiTheme.Warning,
            // Yalnızca gerektiğinde belirir (bkz. OfferElevation).
            Visible = false,
        };
        // An empty window title and confirm false skip the question dialog and go straight to the
        // elevation request.
        _elevateButton.Click += (_, _) => AskElevation(string.Empty, confirm: false);
        var fullScreen = new ToolStripButton(Texts.FullScreen)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        fullScreen.Click += (_, _) => ToggleFullScreen();
        var tasks = new ToolStripButton(Texts.TaskManager)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = Texts.TaskManagerTip,
        };
        // Ctrl+Shift+Esc
        tasks.Click += (_, _) => _screen.SendCombination(new ushort[] { 0x11, 0x10, 0x1B });
        var shot = new ToolStripButton(Texts.Screenshot)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        shot.Click += (_, _) => SaveScreenshot();
        var refresh = new ToolStripButton(Texts.RefreshFrame)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = Texts.RefreshFrameTip,
        };
        // Asks the remote for a full frame, for example after a corrupted or stale picture.
        refresh.Click += (_, _) => _client.RequestKeyFrame();
        var disconnect = new ToolStripButton(Texts.DropConnection)
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ForeColor = UiTheme.Danger,
            Alignment = ToolStripItemAlignment.Right,
        };
        // Close goes through OnFormClosing, which performs the whole teardown.
        disconnect.Click += (_, _) => Close();

        _toolbar.Items.AddRange(
        [
            _filesButton,
            _chatButton,
            new ToolStripSeparator(),
            _screenButton,
            quality,
            _fitButton,
            _smoothButton,
            fullScreen,
            new ToolStripSeparator(),
            tasks,
            shot,
            refresh,
            _restartButton,
            _elevateButton,
            disconnect,
        ]);

        _statusBar = UiTheme.ApplyDark(new StatusStrip { SizingGrip = false });
        _statusInfo = new ToolStripStatusLabel(Texts.Connecting)
        {
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTheme.TextMuted,
        };
        _statusTraffic = new ToolStripStatusLabel("0 B") { ForeColor = UiTheme.TextMuted };
        _statusBar.Items.AddRange([_statusInfo, _statusTraffic]);

        // Keys the screen control keeps locally instead of forwarding; only F11 is handled here,
        // toggling full screen.
        _screen.LocalShortcut += key =>
        {
            if (key == Keys.F11)
            {
                ToggleFullScreen();
            }
        };

        // WinForms docks controls in reverse order of addition, so the status bar and toolbar
        // claim their edges first and the Fill screen gets what is left.
        Controls.Add(_screen);
        Controls.Add(_toolbar);
        Controls.Add(_statusBar);

        // No marshalling here: the flag is only read by the repaint timer on the UI thread.
        _client.FrameUpdated += _ => _dirty = true;
        // ScreenResized has a second handler further down that starts recording; both are queued
        // in subscription order.
        _client.ScreenResized += size => Ui(() => OnScreenResized(size));
        _client.PermissionsChanged += (input, files) => Ui(() => OnPermissions(input, files));
        _client.NoticeReceived += text => Ui(() => ShowNotice(text));
        _client.InputBlockedChanged += (blocked, title, secure) => Ui(() => OnInputBlocked(blocked, title, secure));
        // StartRecording returns at once when a recorder already exists, so only the first
        // successful resize starts a recording.
        _client.ScreenResized += _ => Ui(() => StartRecording(_config));
        _client.Diagnostic += text => Ui(() => _statusInfo.Text = text);
        // A null reason leaves the status text unchanged; the window itself closes from RunAsync
        // when the loop ends.
        _client.Disconnected += reason => Ui(() =>
        {
            if (reason is not null)
            {
                _statusInfo.Text = Texts.DisconnectedWithReason(reason);
            }
        });
        _client.ChatReceived += text => Ui(() => OnChatReceived(text));
        _client.CoOperatorsChanged += names => Ui(() => OnCoOperators(names));
        _client.ClipboardImageReceived += png => Ui(() => _clipboard.SetImage(png));
        // Voice packets skip the UI queue and go straight to the controller if one exists; before
        // the chat window is created they are discarded.
        _client.VoiceReceived += packet => _voice?.Receive(packet);
        _client.VoiceStateReceived += enabled => Ui(() => OnPeerVoice(enabled));
        _client.VideoReceived += jpeg => Ui(() => _chatWindow?.ShowPeerVideo(jpeg));
        _client.VideoStateReceived += on => Ui(() => OnPeerCamera(on));
        _client.MonitorsChanged += selection => Ui(() => OnMonitors(selection));
        _client.RateChanged += state => Ui(() => OnRateChanged(state));
        // Clearing _restartExpected means closing will not announce a restart that the remote
        // refused.
        _client.RestartFailed += reason => Ui(() =>
        {
            _restartExpected = false;
            ShowNotice(Texts.RestartRefused(reason));
        });
        _client.PeerVersionReceived += version => Ui(() => OnPeerVersion(version));
        _client.UpdateSuggestedByPeer += () => Ui(() => ShowNotice(Texts.UpdateSuggestedByPeer));
        _client.ClipboardReceived += text => Ui(() => _clipboard.SetText(text));

        // Local clipboard changes are pushed to the remote as they happen, and remote text or
        // images arrive through the client handlers above.
        _clipboard.WriteFailed += reason => Ui(() => ShowNotice(Texts.ClipboardWriteFailed(reason)));
        _clipboard.TextCopied += text => _client.SendClipboard(text);
        _clipboard.ImageCopied += png => _client.SendClipboardImage(png);

        // Sürüm bilgisi gelmezse (çok eski sürüm) muhatap bilinmeyen sürüm sayılır.
        var versionProbe = new System.Windows.Forms.Timer { Interval = 4_000 };
        // Fires once after 4 seconds and disposes itself; if no version has arrived by then, the
        // peer is treated as Capabilities.Unknown, which disables chat.
        versionProbe.Tick += (_, _) =>
        {
            versionProbe.Stop();
            versionProbe.Dispose();
            if (!_peerVersionKnown)
                ApplyPeerCapabilities(Capabilities.Unknown);
        };
        versionProbe.Start();

        // Does nothing until a frame has arrived since the last tick, so an idle session costs no
        // painting.
        _repaintTimer.Tick += (_, _) =>
        {
            if (!_dirty)
            {
                return;
            }
            _dirty = false;
            _screen.Invalidate();
            // The traffic label is refreshed only together with a repaint, so it stays frozen
            // while no frames arrive.
            _statusTraffic.Text = FileService.HumanSize(_client.BytesReceived);
        };
        _repaintTimer.Start();

        WireDrop();
        WireRemoteClipboard();
    }

    /// <summary>
    /// Queues the action on the UI thread without waiting; it is silently skipped once the form is
    /// disposed or before its handle exists.
    /// </summary>
    private void Ui(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            // BeginInvoke can still throw if the handle is destroyed between the check above and
            // the call; both catches cover that race.
            BeginInvoke(action);
        }
        catch (ObjectDisposedException)
        {
            // Pencere kapanırken arka plan iş parçacığı geri çağırdı; göz ardı edilir.
        }
        catch (InvalidOperationException)
        {
            // Pencere yok edilirken yarışıyor; göz ardı edilir.
        }
    }

    /// <summary>
    /// Adds one quality choice whose click sends the value and updates the caption.
    /// </summary>
    private void AddQualityOption(ToolStripDropDownButton parent, string text, int value)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) =>
        {
            _client.SetQuality(value);
            // Only the part of the option text before its first space goes into the button
            // caption.
            parent.Text = Texts.Quality(text.Split(' ')[0]);
        };
        parent.DropDownItems.Add(item);
    }

    /// <summary>
    /// Sends identity, initial quality and a key-frame request before entering the client loop, so
    /// the first frame uses the chosen quality; when the loop ends for any reason the window closes
    /// itself.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            _client.SendIdentity(_operatorName);
            _client.SetQuality(65);
            _client.RequestKeyFrame();
            await _client.RunAsync(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Pencere kapandı.
        }
        catch (Exception ex)
        {
            // No dialog on user-initiated close, or when the server asked for a reconnect; the
            // panel is told instead through RestartPending.
            if (!IsDisposed && !_cts.IsCancellationRequested && !_client.ShouldReconnect)
            {
                MessageBox.Show(this, Texts.ConnectionLost(ex.Message), "DeskWarp",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // Sunucu yeniden bağlanmayı istiyorsa (ve bu bir yeniden başlatma değilse) kapanışta
        // panele bildirilir.
        if (!_cts.IsCancellationRequested && !_restartExpected && _client.ShouldReconnect)
        {
            _reconnectExpected = true;
        }
        // Close is queued through Ui so it is skipped if the form has already been disposed.
        Ui(Close);
    }

    private void OnScreenResized(Size size)
    {
        // Writes the plain connected text; UpdateStatusLine later rebuilds it with extra markers.
        _statusInfo.Text = Texts.ConnectedStatus(
            Credentials.FormatSessionId(_sessionId), $"{size.Width}×{size.Height}");
        _screen.Invalidate();
    }

    /// <summary>
    /// Input permission also governs the restart button, since restarting is treated as a control
    /// action; file permission governs both the Files button and drag-and-drop.
    /// </summary>
    private void OnPermissions(bool allowInput, bool allowFiles)
    {
        _screen.InputEnabled = allowInput;
        _screen.DropEnabled = allowFiles;
        _filesButton.Enabled = allowFiles;
        _restartButton.Enabled = allowInput;
        if (!allowInput)
        {
            // Appended rather than set, so it sits after the current status text until the next
            // full rebuild.
            _statusInfo.Text += Texts.ViewOnlyNotice;
        }
    }

    private void ShowNotice(string text)
    {
        MessageBox.Show(this, text, "DeskWarp", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Keeps a single file window: a live one is brought forward, and the reference is cleared when
    /// it closes so the next click creates a new one.
    /// </summary>
    private void OpenFileWindow()
    {
        if (_fileWindow is { IsDisposed: false })
        {
            _fileWindow.Activate();
            return;
        }
        _fileWindow = new FileTransferForm(_client);
        _fileWindow.FormClosed += (_, _) => _fileWindow = null;
        _fileWindow.Show(this);
    }

    /// <summary>
    /// Hides the bars and the border for full screen, and restores them together with the previous
    /// window state.
    /// </summary>
    private void ToggleFullScreen()
    {
        _fullScreen = !_fullScreen;
        if (_fullScreen)
        {
            _previousState = WindowState;
            _toolbar.Visible = false;
            _statusBar.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            // Passing through Normal makes the maximize apply again with the borderless style,
            // even when the window was already maximized.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            _toolbar.Visible = true;
            _statusBar.Visible = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = _previousState;
        }
        // Focus returns to the remote view so keystrokes keep going to the remote.
        _screen.Focus();
    }

    // --- Özel masaüstü / giriş engeli -----------------------------------

    private void OnInputBlocked(bool blocked, string title, bool secureDesktop)
    {
        // The elevation button visibility follows OfferElevation: secure desktop hides it;
        // otherwise a block shows it, and so does an unelevated peer even without a block (blocked
        // false, elevated false gives true).
        _inputBlocked = blocked;
        _inputBlockedSecure = blocked && secureDesktop;
        // Yükseltme düğmesi güvenli masaüstünde gizlenir; aksi halde giriş engelliyse ya da
        // muhatap yönetici haklarıyla çalışmıyorsa görünür.
        _elevateButton.Visible = OfferElevation(blocked, secureDesktop, _client.RemoteElevated);

        // The status line is refreshed for both blocking and unblocking before deciding whether to
        // explain anything.
        UpdateStatusLine();
        if (!blocked)
        {
            return;
        }
        // A secure-desktop block only gets an explanation, because elevating would not help there;
        // an ordinary block offers elevation instead.
        if (_inputBlockedSecure)
        {
            // Güvenli masaüstü oturum boyunca yalnızca bir kez açıklanır.
            if (_secureDesktopExplained)
            {
                return;
            }
            _secureDesktopExplained = true;
            MessageBox.Show(this, Texts.SecureDesktopBody, Texts.SecureDesktopTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_inputBlockedExplained)
        {
            // Oturum başına yalnızca bir kez sorulur.
            return;
        }
        _inputBlockedExplained = true;
        AskElevation(title, confirm: true);
    }

    /// <summary>Yükseltme isteği güvenli masaüstünde sunulmaz; giriş engelliyse ya da muhatap
    /// yönetici haklarıyla çalışmıyorsa sunulur.</summary>
    internal static bool OfferElevation(bool blocked, bool secureDesktop, bool remoteElevated)
        => !secureDesktop && (blocked || !remoteElevated);

    /// <summary>
    /// Optionally asks with a Yes/No dialog naming the blocking window, then sends the elevation
    /// request and tells the operator it was sent.
    /// </summary>
    private void AskElevation(string window, bool confirm)
    {
        if (confirm)
        {
            // An empty window title is shown as "?" so the message still reads sensibly.
            var answer = MessageBox.Show(this,
                Texts.InputBlockedBody(window.Length > 0 ? window : "?"),
                Texts.InputBlockedTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes)
            {
                return;
            }
        }
        _client.RequestElevation();
        ShowNotice(Texts.ElevateAsked);
    }

    /// <summary>
    /// Copies the current remote picture and saves it as PNG where the user chooses; nothing
    /// happens when CloneScreen returns null or the dialog is cancelled.
    /// </summary>
    private void SaveScreenshot()
    {
        using var image = ViewerClientGdi.CloneScreen(_client);
        if (image is null)
        {
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Filter = Texts.ScreenshotFilter,
            FileName = $"destek-{_sessionId}-{DateTime.Now:yyyyMMdd-HHmmss}.png",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            image.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex)
        {
            // Save errors, such as an unwritable folder, are reported and the window stays open.
            MessageBox.Show(this, Texts.SaveFailed(ex.Message), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Focus goes to the screen on every show; the loop starts only on the first.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _screen.Focus();
        if (_started)
        {
            return;
        }
        _started = true;
        // Fire-and-forget: RunAsync catches its own exceptions and closes the window itself.
        _ = RunAsync();
    }

    /// <summary>Pencere kapanırken yeniden bağlantı bekleniyorsa bildirilir; ikinci değer
    /// true ise muhatap yeniden başlatılıyor.</summary>
    internal event Action<string, bool>? RestartPending;

    /// <summary>
    /// Order matters: recording stops while the client is still connected so its stop state can be
    /// sent; RestartPending carries the session id and true for a restart or false for a plain
    /// reconnect; the closing is never cancelled.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        StopRecording();
        try { _video?.Dispose(); } catch { }
        _video = null;
        try { _voice?.Dispose(); } catch { }
        _voice = null;
        if (_restartExpected)
        {
            RestartPending?.Invoke(_sessionId, true);
        }
        else if (_reconnectExpected)
        {
            RestartPending?.Invoke(_sessionId, false);
        }
        _repaintTimer.Stop();
        // Releases modifier keys held through the view so they do not stay pressed on the remote
        // after disconnecting.
        _screen.ReleaseModifiers();
        _client.DisconnectAsync();
        // Cancelling after DisconnectAsync makes RunAsync finish through its
        // OperationCanceledException branch without a dialog.
        _cts.Cancel();
        base.OnFormClosing(e);
    }

    /// <summary>Sohbet penceresini açar ya da öne getirir; okunmamış sayacı sıfırlanır.</summary>
    private void OpenChatWindow()
    {
        // Creating the window here also creates fresh voice and video controllers if none existed.
        var window = EnsureChatWindow();
        _unreadChat = 0;
        _chatButton.Text = Texts.Chat;
        if (!window.Visible)
        {
            window.Show(this);
        }
        if (window.WindowState == FormWindowState.Minimized)
        {
            window.WindowState = FormWindowState.Normal;
        }
        window.Activate();
    }

    /// <summary>
    /// Turns a new co-operator list into chat system lines. For example, a change from [A, B] to
    /// [B, C] yields "C joined" then "A left"; an identical list yields nothing and returns early.
    /// </summary>
    private void OnCoOperators(string[] names)
    {
        var before = _coOperators;
        var lines = names.Except(before).Select(Texts.CoOperatorJoined)
            .Concat(before.Except(names).Select(Texts.CoOperatorLeft))
            .ToArray();
        _coOperators = names;
        if (lines.Length == 0)
        {
            return;
        }

        var window = EnsureChatWindow();
        foreach (var line in lines)
        {
            window.AppendSystem(line);
        }
        window.NotifyIncoming();
        if (window.ContainsFocus)
        {
            return;
        }
        // Each system line counts as one unread item, like a chat message.
        _unreadChat += lines.Length;
        _chatButton.Text = Texts.ChatUnread(_unreadChat);
    }

    /// <summary>
    /// Incoming text always lands in the chat window, creating it hidden if needed; the unread
    /// badge grows only when the window lacks focus.
    /// </summary>
    private void OnChatReceived(string text)
    {
        var window = EnsureChatWindow();
        window.AppendTheirs(text);
        window.NotifyIncoming();
        if (window.ContainsFocus)
        {
            return;
        }
        _unreadChat++;
        _chatButton.Text = Texts.ChatUnread(_unreadChat);
    }

    /// <summary>
    /// Muhatabın uygulamasını yeniden başlatmasını ister; kalıcı kurulumda pencere kapanınca
    /// aynı oturuma yeniden bağlanılması beklenir.
    /// </summary>
    private void RequestRestart()
    {
        // Taşınabilir kopyada önce ayrı bir onay istenir.
        if (!_client.RemotePermanentInstall &&
            MessageBox.Show(this, Texts.RestartAskPortable, "DeskWarp",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            // On a portable copy the operator must confirm twice: first this warning, then the
            // general restart question.
            return;
        }
        if (MessageBox.Show(this, Texts.RestartAsk(Credentials.FormatSessionId(_sessionId)), "DeskWarp",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // The restart request is sent before _restartExpected is set; RestartFailed clears the
        // flag if the remote refuses.
        _client.RequestRestart();
        // Yalnızca kalıcı kurulumda kapanışta yeniden bağlanma beklenir.
        _restartExpected = _client.RemotePermanentInstall;
        ShowNotice(Texts.RestartSent);
    }

    /// <summary>
    /// A peer turning its camera on forces the chat window open so the video can be seen; turning
    /// it off never opens it.
    /// </summary>
    private void OnPeerCamera(bool on)
    {
        _chatWindow?.SetPeerCamera(on);
        if (on && _chatWindow is null)
        {
            OpenChatWindow();
        }
    }

    /// <summary>
    /// Marks the version as known so the 4-second probe does not later apply Unknown over it.
    /// </summary>
    private void OnPeerVersion(Version peer)
    {
        _peerVersionKnown = true;
        ApplyPeerCapabilities(peer);
    }

    /// <summary>
    /// Enables chat only when the peer version supports it; otherwise the tooltip names the needed
    /// version and two notices are appended to the status line.
    /// </summary>
    private void ApplyPeerCapabilities(Version peer)
    {
        var chat = Capabilities.Supports(peer, Capabilities.Chat);
        _chatButton.Enabled = chat;
        _chatButton.ToolTipText = chat ? Texts.ChatTip : Texts.FeatureNeedsNewer(Capabilities.Chat.ToString());
        if (chat)
        {
            return;
        }
        // An unknown version is displayed as "< 1.4" rather than a version number.
        AppendNotice(Texts.PeerOutdated(
            peer == Capabilities.Unknown ? "< 1.4" : peer.ToString()));
        // Peers at 1.4.0 or later get the suggested-update notice, older or unknown ones the
        // manual-update notice.
        AppendNotice(Capabilities.Supports(peer, new Version(1, 4, 0))
            ? Texts.PeerOutdatedSuggested
            : Texts.PeerOutdatedManual);
    }

    /// <summary>
    /// Appends with the same "  ·  " separator that UpdateStatusLine uses between its parts.
    /// </summary>
    private void AppendNotice(string text) => _statusInfo.Text += "  ·  " + text;

    private void OnRateChanged(RateState state)
    {
        _rate = state;
        UpdateStatusLine();
    }

    /// <summary>Durum satırını bağlantı, hız, ölçek, kayıt ve giriş engeli bilgisiyle
    /// yeniden yazar.</summary>
    private void UpdateStatusLine()
    {
        var size = _client.ScreenSize;
        // Nothing is written until the client knows the remote screen size, so the connecting text
        // stays until the first resize.
        if (size.Width <= 0)
        {
            return;
        }
        var parts = new List<string>
        {
            Texts.ConnectedStatus(Credentials.FormatSessionId(_sessionId), $"{size.Width}×{size.Height}"),
        };
        // A scale of 2 or more shows only the half-resolution marker; a lower level marker appears
        // only when scaling is not reduced.
        if (_rate.Scale >= 2)
        {
            parts.Add(Texts.RateHalfResolution);
        }
        else if (_rate.Level > 0)
        {
            parts.Add(Texts.RateReduced(_rate.Level));
        }
        // The scaled-down marker needs fit mode and a known percentage below 100; at 100 or more,
        // or with no value, it is omitted.
        if (_screen.FitToWindow && _screen.ScaledPercent is { } percent and < 100)
        {
            parts.Add(Texts.ScaledDown(percent));
        }
        if (_smoothButton.Checked && _screen.SmoothingTooSlow)
        {
            parts.Add(Texts.SmoothTooSlow);
        }
        if (_recorder is not null)
        {
            parts.Add(Texts.RecordingShort);
        }
        if (_inputBlockedSecure)
        {
            parts.Add(Texts.SecureDesktopShort);
        }
        else if (_inputBlocked)
        {
            parts.Add(Texts.InputBlockedShort);
        }
        _statusInfo.Text = string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Rebuilds the monitor menu from the reported selection, with an "All" option at index -1
    /// followed by one option per monitor.
    /// </summary>
    private void OnMonitors(MonitorSelection selection)
    {
        _screenButton.DropDownItems.Clear();
        // Tek ekranda seçilecek bir şey yoktur; düğme gizlenir.
        if (selection.Monitors.Count < 2)
        {
            _screenButton.Visible = false;
            return;
        }
        _screenButton.Visible = true;
        AddScreenOption(Texts.ScreenAll, -1, selection.Selected);
        foreach (var monitor in selection.Monitors)
        {
            // Monitor indexes are shown one-based, so index 0 is labelled as screen 1.
            var label = Texts.ScreenNumbered(monitor.Index + 1, monitor.Size);
            if (monitor.Primary)
            {
                label += " · " + Texts.ScreenPrimary;
            }
            AddScreenOption(label, monitor.Index, selection.Selected);
        }
        _screenButton.Text = Texts.Screen(CurrentScreenName(selection));
        // The multiple-screens hint is shown once per window and overwrites the status text.
        if (!_monitorHintShown)
        {
            _monitorHintShown = true;
            _statusInfo.Text = Texts.ScreenMultipleHint(selection.Monitors.Count);
        }
    }

    /// <summary>
    /// Returns the caption for the selected monitor; -1, or an index not found in the list, falls
    /// back to "All".
    /// </summary>
    private static string CurrentScreenName(MonitorSelection selection)
    {
        if (selection.Selected < 0)
        {
            return Texts.ScreenAll;
        }
        foreach (var monitor in selection.Monitors)
        {
            if (monitor.Index == selection.Selected)
            {
                return Texts.ScreenNumbered(monitor.Index + 1, monitor.Size);
            }
        }
        return Texts.ScreenAll;
    }

    private void AddScreenOption(string label, int index, int selected)
    {
        // Only the selection reported at build time is checked; clicking an item changes the
        // caption but not the check marks.
        var item = new ToolStripMenuItem(label) { Checked = index == selected };
        item.Click += (_, _) =>
        {
            _client.SelectMonitor(index);
            _screenButton.Text = Texts.Screen(label);
        };
        _screenButton.DropDownItems.Add(item);
    }

    // --- Ses --------------------------------------------------------------

    /// <summary>Muhatap sesi açıp kapadığında sohbet penceresi hazırlanır; açınca haber verilir.</summary>
    private void OnPeerVoice(bool enabled)
    {
        // The chat window is ensured first so that the voice controller exists before the peer
        // state is forwarded.
        var window = EnsureChatWindow();
        _voice?.PeerVoice(enabled);
        if (enabled)
        {
            window.NotifyIncoming();
        }
    }

    /// <summary>
    /// Returns the live chat window, or builds a new one together with new voice and video
    /// controllers, since both controllers are bound to the window they were created with.
    /// </summary>
    private ChatForm EnsureChatWindow()
    {
        if (_chatWindow is { IsDisposed: false })
        {
            return _chatWindow;
        }
        var window = new ChatForm(Credentials.FormatSessionId(_sessionId));
        window.SendRequested += _client.SendChat;
        _voice?.Dispose();
        // The voice controller receives Ui so it can reach the UI thread, and a getter so it reads
        // the peer version on demand.
        _voice = new VoiceController(window, _client.SendVoice, _client.SendVoiceState,
            Ui, () => _client.PeerVersion);
        _video?.Dispose();
        // A video failure resets the camera toggle in this window and shows the message, both on
        // the UI thread.
        _video = new VideoController(_client.SendVideo, _client.SendVideoState, message => Ui(() =>
        {
            window.ResetCamera();
            ShowNotice(message);
        }));
        // Uses the field rather than a captured controller, so a later replacement is picked up.
        window.CameraToggled += on => _video?.Enable(on);
        // Pencere etkinleşince okunmamış sayacı sıfırlanır.
        window.Activated += (_, _) =>
        {
            _unreadChat = 0;
            _chatButton.Text = Texts.Chat;
        };
        _chatWindow = window;
        return window;
    }

    protected override void Dispose(bool disposing)
    {
        // Each media object is disposed in its own try so one failure does not skip the rest.
        if (disposing)
        {
            try { _voice?.Dispose(); } catch { }
            try { _video?.Dispose(); } catch { }
            try { _chatWindow?.Dispose(); } catch { }
            _repaintTimer.Dispose();
            _clipboard.Dispose();
            _cts.Dispose();
            // The async disposal is started but not awaited.
            _client.DisposeAsync();
        }
        base.Dispose(disposing);
    }

    // --- Dosya gönderme ---------------------------------------------------

    private void WireDrop()
    {
        // Dropped paths are handled on the UI thread, where the status label and the Progress
        // callbacks live.
        _screen.FilesDropped += paths => Ui(() => StartDrop(paths));
    }

    /// <summary>
    /// Busy flag for drag-and-drop uploads: 1 while DropAsync runs, 0 otherwise.
    /// </summary>
    private int _dropBusy;

    private void StartDrop(string[] paths)
    {
        // Exchange returns the previous value, so 1 means a drop is already running; the new paths
        // are discarded with a notice.
        if (Interlocked.Exchange(ref _dropBusy, 1) == 1)
        {
            _statusInfo.Text = Texts.TransferInProgress;
            return;
        }
        _ = DropAsync(paths);
    }

    /// <summary>
    /// Uploads dropped files and folders into the remote desktop folder one item at a time, with
    /// progress measured against the total of all items.
    /// </summary>
    private async Task DropAsync(string[] paths)
    {
        try
        {
            _statusInfo.Text = Texts.AskingTargetFolder;
            // The target folder is asked from the remote first, so the plan holds paths in the
            // remote's own form.
            var folder = await _client.GetRemoteFolderAsync(ViewerClient.RemoteFolder.Desktop, _cts.Token);
            var items = TransferPlan.ForUpload(paths, folder, message => Ui(() => _statusInfo.Text = message));
            if (items.Count == 0)
            {
                _statusInfo.Text = Texts.NothingToTransfer;
                return;
            }

            var total = TransferPlan.TotalBytes(items);
            var completed = 0L;
            var done = 0;
            var failed = 0;
            _statusInfo.Text = Texts.SendingFiles(items.Count.ToString(), FileService.HumanSize(total));
            foreach (var item in items)
            {
                var itemBase = completed;
                // Progress shows cumulative bytes: with items of 10 MB and 5 MB, 2 MB into the
                // second item shows 12 MB of 15 MB.
                var progress = new Progress<long>(sent =>
                {
                    var now = itemBase + sent;
                    _statusInfo.Text = Texts.TransferProgress(
                        Path.GetFileName(item.Source), FileService.HumanSize(now), FileService.HumanSize(total));
                });
                try
                {
                    await _client.UploadAsync(item.Source, item.Destination, progress, _cts.Token);
                    done++;
                    TransferLog.Append($"Gonderildi -> {Path.GetFileName(item.Source)} " +
                        $"({FileService.HumanSize(item.Size)})  [{item.Destination}]");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler ends the whole drop quietly
                    // instead of counting a failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed item is counted and the loop moves on to the next one.
                    failed++;
                    _statusInfo.Text = Texts.ItemFailed(Path.GetFileName(item.Source), ex.Message);
                }
                // Added even for failed items, so the next item's base still lines up with the
                // total.
                completed += item.Size;
            }
            _statusInfo.Text = failed == 0 ? Texts.SentToDesktop(done.ToString())
                : Texts.SentWithErrors(done.ToString(), failed.ToString());
        }
        catch (OperationCanceledException)
        {
            // Pencere kapandı.
        }
        catch (Exception ex)
        {
            _statusInfo.Text = Texts.SendFailed(ex.Message);
            MessageBox.Show(this, Texts.SendFailedDialog(ex.Message), "DeskWarp",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs on every exit path, so a failure or cancellation never leaves drops blocked.
            Interlocked.Exchange(ref _dropBusy, 0);
        }
    }

    // --- Pano ile dosya aktarımı -----------------------------------------

    private const long ClipboardLimitBytes = 200L * 1024 * 1024;

    /// <summary>
    /// Shared by push and fetch, so only one clipboard file transfer runs at a time in either
    /// direction; requests arriving meanwhile are dropped without notice. ClipboardLimitBytes is
    /// 200 × 1024 × 1024 = 209,715,200 bytes.
    /// </summary>
    private int _clipboardBusy;

    /// <summary>
    /// Remote copies are fetched to this machine, and local copies are pushed to the remote.
    /// </summary>
    private void WireRemoteClipboard()
    {
        _client.RemoteFilesCopied += files => Ui(() => OnRemoteFilesCopied(files));
        _clipboard.FilesCopied += paths => Ui(() => OnLocalFilesCopied(paths));
    }

    private void OnLocalFilesCopied(string[] paths)
    {
        // An empty copy never takes the busy flag.
        if (paths.Length == 0)
        {
            return;
        }
        if (Interlocked.Exchange(ref _clipboardBusy, 1) == 1)
        {
            return;
        }
        _ = PushClipboardAsync(paths);
    }

    /// <summary>
    /// Uploads locally copied files into the remote temp folder, then places the top-level copies
    /// on the remote clipboard.
    /// </summary>
    private async Task PushClipboardAsync(string[] paths)
    {
        try
        {
            var remoteFolder = await _client.GetRemoteFolderAsync(ViewerClient.RemoteFolder.Temp, _cts.Token);
            var items = TransferPlan.ForUpload(paths, remoteFolder, message => _statusInfo.Text = message);
            if (items.Count == 0)
            {
                return;
            }
            var total = TransferPlan.TotalBytes(items);
            // The size check comes after planning and before any upload, so an oversized copy
            // sends nothing.
            if (total > ClipboardLimitBytes)
            {
                _statusInfo.Text = Texts.CopiedTooLargeOutgoing(FileService.HumanSize(total));
                return;
            }
            var completed = 0L;
            foreach (var item in items)
            {
                var itemBase = completed;
                var progress = new Progress<long>(sent =>
                {
                    var now = itemBase + sent;
                    _statusInfo.Text = Texts.PushingToClipboard(
                        Path.GetFileName(item.Source), FileService.HumanSize(now), FileService.HumanSize(total));
                });
                // Unlike DropAsync, a failing upload ends the whole push through the outer catch.
                await _client.UploadAsync(item.Source, item.Destination, progress, _cts.Token);
                completed += item.Size;
                TransferLog.Append($"Panoya gonderildi -> {Path.GetFileName(item.Source)}  [{item.Destination}]");
            }
            // Builds the remote top-level paths; trailing separators are trimmed so a copied
            // folder keeps its name, and an entry whose name part is empty combines to the folder
            // itself and is dropped by the length check.
            var roots = paths
                .Select(p => Path.Combine(remoteFolder,
                    Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))))
                .Where(p => p.Length > remoteFolder.Length)
                .ToArray();
            // Only the top-level paths go on the remote clipboard; their contents were uploaded
            // above.
            await _client.SetRemoteClipboardFilesAsync(roots, _cts.Token);
            _statusInfo.Text = Texts.ItemsOnRemoteClipboard(roots.Length.ToString());
        }
        catch (OperationCanceledException)
        {
            // Pencere kapandı.
        }
        catch (Exception ex)
        {
            _statusInfo.Text = Texts.ClipboardPushFailed(ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _clipboardBusy, 0);
        }
    }

    private void OnRemoteFilesCopied(ViewerClient.RemoteClipboardFiles files)
    {
        // Same busy flag as the push, so a remote copy that arrives during any clipboard transfer
        // is ignored.
        if (Interlocked.Exchange(ref _clipboardBusy, 1) == 1)
        {
            return;
        }
        _ = FetchClipboardAsync(files);
    }

    /// <summary>
    /// Downloads remotely copied entries into a new local temp folder, then puts the local
    /// top-level copies on this machine's clipboard.
    /// </summary>
    private async Task FetchClipboardAsync(ViewerClient.RemoteClipboardFiles files)
    {
        try
        {
            // Millisecond precision gives each fetch its own folder; CleanupClipboardTemp removes
            // these later.
            var folder = Path.Combine(Path.GetTempPath(), "DeskWarp", "pano", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(folder);
            _statusInfo.Text = Texts.RemoteCopied(files.Entries.Length.ToString());
            // The remote entries are expanded into individual file downloads under the new folder.
            var items = await _client.BuildDownloadPlanAsync(files.Entries, folder, _cts.Token);
            if (items.Count == 0)
            {
                _statusInfo.Text = Texts.CopiedItemsUnavailable;
                return;
            }
            var total = TransferPlan.TotalBytes(items);
            // Same 200 MiB limit as outgoing copies, checked before any download.
            if (total > ClipboardLimitBytes)
            {
                _statusInfo.Text = Texts.CopiedTooLargeIncoming(items.Count.ToString(), FileService.HumanSize(total));
                return;
            }
            var completed = 0L;
            foreach (var item in items)
            {
                var itemBase = completed;
                var progress = new Progress<long>(received =>
                {
                    var now = itemBase + received;
                    _statusInfo.Text = Texts.FetchingToClipboard(
                        Path.GetFileName(item.Source), FileService.HumanSize(now), FileService.HumanSize(total));
                });
                // Parent folders are created per item so nested files from copied folders have
                // somewhere to land.
                var directory = Path.GetDirectoryName(item.Destination);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                await _client.DownloadAsync(item.Source, item.Destination, progress, _cts.Token);
                completed += item.Size;
                TransferLog.Append($"Panoya alindi <- {Path.GetFileName(item.Source)}  [{item.Source}]");
            }
            // Only top-level entries that exist on disk after the downloads are placed on the
            // clipboard.
            var local = files.Entries
                .Select(entry => Path.Combine(folder, entry.Name))
                .Where(p => File.Exists(p) || Directory.Exists(p))
                .ToArray();
            if (local.Length == 0)
            {
                _statusInfo.Text = Texts.CopiedItemsUnavailable;
                return;
            }
            _clipboard.SetFiles(local);
            _statusInfo.Text = Texts.ItemsOnClipboard(local.Length.ToString());
        }
        catch (OperationCanceledException)
        {
            // Pencere kapandı.
        }
        catch (Exception ex)
        {
            _statusInfo.Text = Texts.ClipboardFetchFailed(ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _clipboardBusy, 0);
        }
    }

    /// <summary>Panodan alınan dosyalar için açılan, bir günden eski geçici klasörleri siler.</summary>
    internal static void CleanupClipboardTemp()
    {
        // Removes clipboard fetch folders last written more than 24 hours ago, together with their
        // contents.
        try
        {
            var root = Path.Combine(Path.GetTempPath(), "DeskWarp", "pano");
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                try
                {
                    // Compared in UTC so a change in the local clock offset does not shift the
                    // cutoff.
                    if (Directory.GetLastWriteTimeUtc(directory) < DateTime.UtcNow.AddDays(-1))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                catch
                {
                    // Kullanımdaki klasör atlanır.
                }
            }
        }
        catch
        {
            // Geçici dizine erişilemiyorsa temizlik atlanır.
        }
    }

    // --- Otomatik kayıt ---------------------------------------------------

    private SessionRecorder? _recorder;

    /// <summary>Dizin ayarı boşsa belgeler altındaki DeskWarp\Kayitlar kullanılır.</summary>
    internal static string ResolveRecordFolder(string configured)
    {
        // Whitespace-only counts as unset; a set value is used trimmed.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(documents, "DeskWarp", "Kayitlar");
    }

    internal static string BuildRecordName(string sessionId, DateTimeOffset started)
    {
        // Keeps only the digits of the session id, so a formatted id with spaces or dashes becomes
        // one digit run; an id with no digits becomes "oturum".
        var digits = System.Text.RegularExpressions.Regex.Replace(sessionId ?? string.Empty, "[^0-9]", string.Empty);
        if (digits.Length == 0)
        {
            digits = "oturum";
        }
        // The start time is converted to local time for the name, so the file names follow the
        // operator's clock.
        return $"{started.LocalDateTime:yyyy-MM-dd_HH-mm-ss}_{digits}.dwr";
    }

    /// <summary>Ayarda açıksa oturumu dosyaya kaydetmeye başlar; kayıt açılamazsa operatöre
    /// bildirilir.</summary>
    private void StartRecording(AppConfig config)
    {
        // Called on every screen resize; returns at once when recording is off or already running.
        // After a failed attempt the recorder stays null, so the next resize tries again.
        if (!config.RecordSessions || _recorder is not null)
        {
            return;
        }
        var started = DateTimeOffset.UtcNow;
        var path = Path.Combine(ResolveRecordFolder(config.RecordFolder), BuildRecordName(_sessionId, started));
        var header = new RecordingHeader(_sessionId, _operatorName, _client.ScreenSize.Width, _client.ScreenSize.Height, started);
        // The header takes the screen size current at the first resize.
        var recorder = new SessionRecorder(path, header);
        if (recorder.Failed)
        {
            recorder.Dispose();
            ShowNotice(Texts.RecordingFailed);
            return;
        }
        _recorder = recorder;
        // The recorder is given to the client before the state is announced and the first event is
        // logged, so that event goes into the file.
        _client.Recorder = recorder;
        _client.SendRecordingState(true);
        _client.RecordEvent("oturum baslatildi");
        UpdateStatusLine();
    }

    /// <summary>
    /// Raised after a successful recording closes, with the file path and its size formatted by
    /// FormatSize.
    /// </summary>
    internal event Action<string, string>? RecordingFinished;

    /// <summary>
    /// Detaches the recorder from the client before writing the final event and disposing it, so
    /// the client stops writing first.
    /// </summary>
    private void StopRecording()
    {
        var recorder = _recorder;
        if (recorder is null)
        {
            return;
        }
        _recorder = null;
        _client.Recorder = null;
        // Sending the stop state can fail when the connection is already gone; the recording is
        // closed regardless.
        try { _client.SendRecordingState(false); } catch { }
        recorder.WriteEvent("oturum bitti");
        // Bytes are read before Dispose so the reported size comes from the live recorder.
        var bytes = recorder.Bytes;
        recorder.Dispose();
        if (!recorder.Failed)
        {
            RecordingFinished?.Invoke(recorder.Path, FormatSize(bytes));
        }
    }

    /// <summary>
    /// Binary units: 1,572,864 bytes becomes "1.5 MB" and 2,048 becomes "2 KB"; kilobytes have no
    /// decimals, and the decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:0.0} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:0.0} MB",
        >= 1024L => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} B",
    };

    /// <summary>Belirtilen günden eski kayıt dosyalarını siler ve silinen dosya sayısını
    /// döndürür.</summary>
    internal static int CleanupRecordings(string folder, int keepDays, DateTimeOffset now)
    {
        // A keepDays of zero or less keeps all recordings and reports 0 removed.
        if (keepDays <= 0 || !Directory.Exists(folder))
        {
            return 0;
        }
        // With keepDays 30, files last written more than 30 days before now are deleted; a file
        // exactly at the cutoff is kept.
        var cutoff = now.AddDays(-keepDays);
        var removed = 0;
        // Only .dwr files directly in the folder are considered; subfolders are not searched.
        foreach (var file in Directory.EnumerateFiles(folder, "*.dwr"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) >= cutoff.UtcDateTime)
                {
                    continue;
                }
                File.Delete(file);
                removed++;
            }
            catch
            {
                // Kullanımdaki kayıt dosyası silinemez; atlanır.
            }
        }
        // Counts only files actually deleted; skipped or locked files are not included.
        return removed;
    }
}
