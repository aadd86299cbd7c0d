using System.Diagnostics;
using System.Windows.Forms;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui.Remote;

/// <summary>Paints the remote screen with GDI and turns user input into commands.</summary>
internal sealed class RemoteScreenControl : Control
{
    private readonly ViewerClient _client;
    private Rectangle _target = Rectangle.Empty;
    private readonly Stopwatch _moveClock = Stopwatch.StartNew();
    private long _lastMoveMs;

    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;

    public RemoteScreenControl(ViewerClient client)
    {
        _client = client;
        // Double buffering with all painting in WM_PAINT keeps the scaled image from flickering.
        // ResizeRedraw repaints on every resize, so the target rectangle is recomputed. Selectable
        // lets the control take keyboard focus.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        BackColor = UiTheme.Background;
        TabStop = true;
        Cursor = Cursors.Cross;
        AllowDrop = true;
        DragEnter += (_, e) => e.Effect = DropEffect(e);
        DragOver += (_, e) => e.Effect = DropEffect(e);
        DragDrop += (_, e) =>
        {
            if (e.Data?.GetDataPresent(DataFormats.FileDrop) != true) return;
            // An empty path list raises nothing.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0) FilesDropped?.Invoke(paths);
        };
    }

    /// <summary>Fed the paths of the dropped files.</summary>
    public event Action<string[]>? FilesDropped;

    /// <summary>
    /// Copy is offered only while drops are enabled and the data carries files. Anything else shows
    /// the no-drop cursor.
    /// </summary>
    private DragDropEffects DropEffect(DragEventArgs e)
        => DropEnabled && e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Allow the drag through elevation, the box is run as administrator and the file manager
        // commonly is not: see DragDropFilter, without it nothing would become draggable here.
        DragDropFilter.Allow(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var remote = _client.ScreenSize;
        // No frame size is known yet, so there is nothing to scale. Returning here also keeps
        // ComputeTarget from dividing by zero.
        if (remote.Width <= 0 || remote.Height <= 0)
        {
            using var brush = new SolidBrush(UiTheme.TextMuted);
            e.Graphics.DrawString(Texts.WaitingForImage, Font, brush, 16, 16);
            return;
        }
        // Stored so that TryMapPoint maps the pointer against the rectangle last drawn, not the
        // one the next paint will compute.
        _target = ComputeTarget(remote);
        bool wantSmooth = _target.Width != remote.Width || _target.Height != remote.Height;

        // A new target size gets a fresh measurement: a verdict taken at one size says nothing
        // about another.
        if (_measuredFor != _target.Size)
        {
            _measuredFor = _target.Size;
            _paintMs = 0; _tooSlowToSmooth = false;
        }

        if (!SmoothRequested || !wantSmooth || _tooSlowToSmooth)
        {
            // A screen at native size needs no interpolation, so it takes the fast path.
            ViewerClientGdi.Render(_client, e.Graphics, _target, hq: false);
            return;
        }

        // Interpolating is there to make a smaller screen look right and it is the right thing to
        // pay for: it is what the user asked for. But a machine that cannot do it quickly should
        // say so once and keep going, rather than drag the box with every frame of it. Measured,
        // and where it exceeds any plausible frame budget it stops.
        _paintClock.Restart();
        ViewerClientGdi.Render(_client, e.Graphics, _target, hq: true);
        _paintClock.Stop();
        double ms = _paintClock.Elapsed.TotalMilliseconds;
        // The first sample is taken as it is, and later ones are blended 70/30. Example: an
        // average of 8 ms and a 20 ms frame gives 11.6, which stays under budget. An average of 10
        // ms and a 20 ms frame gives 13, and smoothing stops.
        _paintMs = _paintMs <= 0 ? ms : (_paintMs * 0.7 + ms * 0.3);
        if (_paintMs <= PaintBudgetMs) return;

        // The verdict stays until the target size changes or smoothing is requested again. Later
        // paints take the fast path, so the event fires once per verdict.
        _tooSlowToSmooth = true;
        SmoothingDropped?.Invoke();
    }

    private const double PaintBudgetMs = 12;
    private readonly Stopwatch _paintClock = new Stopwatch();
    private double _paintMs;
    private bool _tooSlowToSmooth;
    private bool _smoothRequested;
    private Size _measuredFor = Size.Empty;

    /// <summary>Whether the user asked for per-frame interpolation instead of the fast scaling.</summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool SmoothRequested
    {
        get => _smoothRequested;
        set
        {
            _smoothRequested = value;
            if (!value) return; // the user asked; an earlier verdict no longer applies
            _paintMs = 0;
            _tooSlowToSmooth = false;
        }
    }

    /// <summary>True when interpolation was measured too slow on this machine and disabled to keep up.</summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool SmoothingTooSlow => _tooSlowToSmooth;

    /// <summary>Raised once when smoothing had to be dropped, so the window can say why it stopped.</summary>
    public event Action? SmoothingDropped;

    /// <summary>Size of the image as it is drawn, as a percentage of the remote screen.</summary>
    public int? ScaledPercent
    {
        get
        {
            var remote = _client.ScreenSize;
            // Null until a frame has been painted at a known size. Example: a 1920-wide screen
            // drawn 960 wide gives 50.
            return remote.Width <= 0 || _target.Width <= 0 ? null : (int)Math.Round(_target.Width * 100.0 / remote.Width);
        }
    }

    /// <summary>Set by the view to match the window's pointer mode: a view must not move or click the remote desktop.</summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool InputEnabled
    {
        get => _inputEnabled;
        set { _inputEnabled = value; Cursor = value ? Cursors.Cross : Cursors.Default; }
    }
    private bool _inputEnabled = true;

    /// <summary>False shows the screen at its true size instead of scaling it to the control.</summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool FitToWindow { get; set; } = true;

    /// <summary>When false, dropped files are refused.</summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool DropEnabled { get; set; } = true;

    private Rectangle ComputeTarget(Size remote)
    {
        // At true size the image sits at the origin, and whatever exceeds the control is clipped.
        if (!FitToWindow) return new Rectangle(0, 0, remote.Width, remote.Height);
        // Uniform fit: the smaller ratio wins, and the spare axis is centred. Example: an 800x600
        // control and a 1920x1080 screen give a factor of 0.4167, so the image is 800x450 at y =
        // 75.
        double factor = Math.Min(Width / (double)remote.Width, Height / (double)remote.Height);
        // A zero-sized control gives factor 0, and its own bounds are used.
        if (factor <= 0 || double.IsInfinity(factor)) return new Rectangle(0, 0, Width, Height);
        // At least one pixel, so TryMapPoint never divides by a zero width.
        int w = Math.Max(1, (int)Math.Round(remote.Width * factor));
        int h = Math.Max(1, (int)Math.Round(remote.Height * factor));
        return new Rectangle((Width - w) / 2, (Height - h) / 2, w, h);
    }

    private bool TryMapPoint(Point local, out Point remote)
    {
        remote = Point.Empty;
        var size = _client.ScreenSize;
        // Before the first paint nothing maps, so no input is sent.
        if (size.Width <= 0 || size.Height <= 0) return false;
        if (_target.Width <= 0 || _target.Height <= 0) return false;
        // This inverts ComputeTarget. Example: a target at x 0, 800 wide, over a 1920-wide screen
        // maps local x 400 to 960. Points in the bars clamp to the nearest edge pixel.
        double x = (local.X - _target.X) * size.Width / (double)_target.Width;
        double y = (local.Y - _target.Y) * size.Height / (double)_target.Height;
        remote = new Point(
            (int)Math.Clamp(Math.Round(x), 0, size.Width - 1),
            (int)Math.Clamp(Math.Round(y), 0, size.Height - 1));
        return true;
    }

    private static MouseButton Translate(MouseButtons button) => button switch
    {
        System.Windows.Forms.MouseButtons.Right => MouseButton.Right,
        System.Windows.Forms.MouseButtons.Middle => MouseButton.Middle,
        _ => MouseButton.Left
    };

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Clicking takes focus so that keys reach WndProc.
        Focus();
        if (_inputEnabled && TryMapPoint(e.Location, out var p)) _client.SendMouse(MouseAction.Down, Translate(e.Button), p);
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_inputEnabled && TryMapPoint(e.Location, out var p)) _client.SendMouse(MouseAction.Up, Translate(e.Button), p);
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_inputEnabled)
        {
            long now = _moveClock.ElapsedMilliseconds;
            // At most one move every 12 ms. Moves in between are dropped, not queued.
            if (now - _lastMoveMs >= 12 && TryMapPoint(e.Location, out var p))
            {
                _lastMoveMs = now;
                _client.SendMouse(MouseAction.Move, MouseButton.Left, p);
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Delta is passed through as reported, in the Windows units of 120 per notch.
        if (_inputEnabled && TryMapPoint(e.Location, out var p)) _client.SendMouse(MouseAction.Wheel, MouseButton.Left, p, e.Delta);
        base.OnMouseWheel(e);
    }

    // Tab, arrows and friends would otherwise be eaten by focus navigation before KeyDown.
    protected override bool IsInputKey(Keys keyData) => true;

    /// <summary>A key handled locally: never sent to the remote as input.</summary>
    public event Action<Keys>? LocalShortcut;

    /// <summary>
    /// Key messages are caught here, before any KeyDown handling. A message that returns early
    /// never reaches base, so it has no local effect.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg is WM_KEYDOWN or WM_KEYUP or WM_SYSKEYDOWN or WM_SYSKEYUP)
        {
            // The virtual-key code is in the low 16 bits of wParam.
            ushort vk = (ushort)(m.WParam.ToInt64() & 0xFFFF);
            bool down = m.Msg is WM_KEYDOWN or WM_SYSKEYDOWN;
            // Bit 24 of lParam is the extended-key flag, which tells right-hand Ctrl and Alt and
            // the separate arrow cluster apart from their twins.
            bool extended = (m.LParam.ToInt64() & 0x01000000) != 0;
            // F11 stays local: the owner decides what it does.
            if (vk == (ushort)Keys.F11) { if (down) LocalShortcut?.Invoke(Keys.F11); return; }
            // With input disabled the key falls through to base and behaves locally.
            if (_inputEnabled) { _client.SendKey(vk, down, extended); return; }
        }
        base.WndProc(ref m);
    }

    /// <summary>Releases modifiers that may still be logically down on the remote machine.</summary>
    public void ReleaseModifiers()
    {
        // Only key-ups are sent, never key-downs.
        foreach (ushort vk in new ushort[] { 0x10, 0x11, 0x12, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C })
            _client.SendKey(vk, false, false);
    }

    /// <summary>
    /// Presses a combination on the remote machine exactly like someone holding it: down in
    /// order, up in reverse.
    /// </summary>
    public void SendCombination(params ushort[] keys)
    {
        // An empty array sends nothing. No key is flagged as extended.
        foreach (var key in keys) _client.SendKey(key, true, false);
        for (int i = keys.Length - 1; i >= 0; i--) _client.SendKey(keys[i], false, false);
    }
}
