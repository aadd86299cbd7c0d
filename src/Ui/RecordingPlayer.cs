/*
 * Reads a session recording into memory as a list of frame payloads and a log of event texts, then
 * rebuilds the screen by drawing each frame's JPEG patches onto a bitmap sized from ScreenInfo
 * records or the header. Playback state is the count of frames already drawn (_applied) plus the
 * current time (_position), and SeekTo is the only method that moves them; the timer, the track
 * bar, the event list and Load all go through it. A forward seek draws only the frames between the
 * old and the new position. A backward seek clears the bitmap and redraws from frame zero, because
 * patches only overwrite regions and cannot be taken back. Nothing plays until Load has succeeded,
 * and Reset and Dispose release the bitmap together with its Graphics.
 */
using System.Text;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

/// <summary>
/// Plays a recorded session in place inside the Recordings window. Decoded frames are
/// blitted onto a bitmap at their recorded offsets, so the player shows what the viewer
/// showed. Seeking backwards replays from the start.
/// </summary>
internal sealed class RecordingPlayer : Panel
{
    private readonly TrackBar _seek;
    private readonly Button _playPause;
    private readonly Label _time;
    private readonly ListBox _events;
    private readonly PictureBox _canvas;
    /// <summary>
    /// Each tick advances playback by this interval, 100 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };

    // Every frame with patches, in recorded order.
    private readonly List<(TimeSpan Offset, byte[] Payload)> _frames = [];
    /// <summary>
    /// Event entries in file order. Their indexes match the rows of the event list, which the
    /// selection handler relies on.
    /// </summary>
    private readonly List<RecordedEvent> _log = [];

    private string? _path;
    private RecordingHeader _header;
    private Bitmap? _screen;
    private Graphics? _graphics;
    /// <summary>
    /// Number of frames from the start already drawn onto _screen. Every frame before this index
    /// has an offset at or before _position.
    /// </summary>
    private int _applied;
    private TimeSpan _position;
    /// <summary>
    /// The offset of the last frame, so events recorded after it fall outside the seekable range.
    /// </summary>
    private TimeSpan _length;
    private bool _playing;

    /// <summary>
    /// Stays empty until a load gets past its size check.
    /// </summary>
    public string Summary { get; private set; } = string.Empty;

    public RecordingPlayer()
    {
        _canvas = new PictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Background,
            SizeMode = PictureBoxSizeMode.Zoom,
        };

        var bar = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = UiTheme.Surface };
        _playPause = new Button { Text = "▶", Location = new Point(4, 4), Size = new Size(36, 26) };
        _playPause.Click += (_, _) => TogglePlay();
        _seek = new TrackBar
        {
            Location = new Point(46, 2),
            Size = new Size(360, 30),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            TickStyle = TickStyle.None,
            Minimum = 0,
            Maximum = 1000,
        };
        // The track bar runs 0..1000 as per-mille of the length. At length 2:00, value 250 seeks
        // to 0:30. Scroll fires only on user moves, so the Value update inside SeekTo does not
        // re-enter here.
        _seek.Scroll += (_, _) =>
            SeekTo(TimeSpan.FromMilliseconds(_length.TotalMilliseconds * _seek.Value / 1000.0));
        _time = new Label
        {
            ForeColor = UiTheme.TextMuted,
            AutoSize = false,
            Location = new Point(412, 8),
            Size = new Size(120, 20),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleRight,
        };
        bar.Controls.AddRange(new Control[] { _playPause, _seek, _time });
        // The bar is laid out by hand: the time label keeps to the right and the track bar fills
        // the gap, never narrower than 60 px. At a bar width of 600, the label moves to 472 and
        // the track bar becomes 472 - 46 - 8 = 418 wide.
        bar.Resize += (_, _) =>
        {
            _time.Left = Math.Max(0, bar.Width - _time.Width - 8);
            _seek.Width = Math.Max(60, _time.Left - _seek.Left - 8);
        };

        _events = new ListBox
        {
            Dock = DockStyle.Right,
            Width = 210,
            BackColor = UiTheme.Surface,
            ForeColor = UiTheme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
        };
        _events.SelectedIndexChanged += (_, _) =>
        {
            // The bounds check skips the -1 index that a cleared or deselected list reports.
            if (_events.SelectedIndex >= 0 && _events.SelectedIndex < _log.Count)
                SeekTo(_log[_events.SelectedIndex].Offset);
        };

        Controls.Add(_canvas);
        Controls.Add(_events);
        Controls.Add(bar);
        _timer.Tick += (_, _) => Advance();
    }

    /// <summary>Prefer the size the streamed frames actually carry; each dimension falls
    /// back to the header's when the frames carry none.</summary>
    internal static (int Width, int Height) PickSize(int headerW, int headerH, int infoW, int infoH) =>
        (infoW > 0 ? infoW : headerW, infoH > 0 ? infoH : headerH);

    /// <summary>Parses the file; returns an error message instead of throwing.</summary>
    public string? Load(string path)
    {
        // The timer is stopped before Reset so that no tick runs against cleared state.
        Stop();
        Reset();
        _path = path;
        using RecordingReader? reader = RecordingReader.Open(path);
        if (reader is null) return Texts.RecordingUnreadable;
        _header = reader.Header;

        int frameW = 0, frameH = 0;
        foreach ((TimeSpan offset, byte type, byte[] payload) in reader.Read())
        {
            // Each record is sorted by its type byte; types other than events, screen info and
            // frames are dropped.
            if (type == SessionRecorder.EventRecord)
            {
                _log.Add(new RecordedEvent(offset, Encoding.UTF8.GetString(payload)));
                continue;
            }
            if (type == MessageType.ScreenInfo)
            {
                try
                {
                    using var info = new PayloadReader(payload);
                    // The largest width and height seen are kept so that every frame fits. For
                    // example, 1920×1080 followed by 2560×1440 gives 2560×1440.
                    int w = info.Int(), h = info.Int();
                    if (w > frameW) frameW = w;
                    if (h > frameH) frameH = h;
                }
                catch { /* older format without a size */ }
                continue;
            }
            if (type == MessageType.Frame)
                _frames.Add((offset, payload));
        }
        // The length is read from the last entry, so frames are taken to be in ascending offset
        // order.
        if (_frames.Count == 0) return Texts.RecordingEmpty;
        _length = _frames[^1].Offset;

        (frameW, frameH) = PickSize(_header.Width, _header.Height, frameW, frameH);
        // PickSize lets each dimension fall back separately: header 1280×720 with frames reporting
        // 1920×0 gives 1920×720.
        if (frameW <= 0 || frameH <= 0) return Texts.RecordingNoSize;
        _screen = new Bitmap(frameW, frameH);
        _graphics = Graphics.FromImage(_screen);
        // Nearest-neighbour sampling with a half-pixel offset makes any scaled image drawn through
        // this Graphics copy pixels instead of blending them.
        _graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        _graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        // Black is the starting state, the same one a backward seek clears back to.
        _graphics.Clear(Color.Black);
        _canvas.Image = _screen;

        foreach (RecordedEvent entry in _log)
            _events.Items.Add(Format(entry.Offset) + "  " + entry.Text);
        Summary = Texts.RecordingSummary(_header.SessionId,
            _header.StartedUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm"), Format(_length), _frames.Count)
            + " · " + frameW + "×" + frameH;
        // Draws every frame at offset zero and fills in the slider and time label.
        SeekTo(TimeSpan.Zero);
        return null;
    }

    private void Reset()
    {
        _frames.Clear();
        _log.Clear();
        _events.Items.Clear();
        // The Graphics is disposed before the bitmap it draws on, and the PictureBox lets go of
        // the image before that image is disposed.
        _graphics?.Dispose();
        _graphics = null;
        _canvas.Image = null;
        _screen?.Dispose();
        _screen = null;
        _applied = 0;
        _position = TimeSpan.Zero;
        _length = TimeSpan.Zero;
        Summary = string.Empty;
    }

    private void TogglePlay()
    {
        // Does nothing until frames have been loaded.
        if (_frames.Count == 0) return;
        _playing = !_playing;
        _playPause.Text = _playing ? "❚❚" : "▶";
        if (_playing) _timer.Start(); else _timer.Stop();
    }

    private void Stop()
    {
        _playing = false;
        _playPause.Text = "▶";
        _timer.Stop();
    }

    private void Advance()
    {
        // The tick that reaches _length still draws the last frames; only the tick after it stops
        // playback.
        if (_position >= _length)
        {
            Stop();
            return;
        }
        SeekTo(_position + TimeSpan.FromMilliseconds(_timer.Interval));
    }

    private void SeekTo(TimeSpan target)
    {
        // Does nothing before a successful Load has created the drawing surface.
        if (_graphics is null || _screen is null) return;
        if (target < TimeSpan.Zero) target = TimeSpan.Zero;
        if (target > _length) target = _length;
        // For example, at 1:00 a seek to 0:30 clears the screen, sets _applied to 0 and redraws
        // every frame up to 0:30.
        if (target < _position)
        {
            // Backwards: replay from the start.
            _graphics.Clear(Color.Black);
            _applied = 0;
        }
        // Because frames are in offset order, the loop stops at the first frame later than the
        // target.
        while (_applied < _frames.Count && _frames[_applied].Offset <= target)
        {
            Draw(_frames[_applied].Payload);
            _applied++;
        }
        _position = target;
        // The slider shows position per mille of the length: 0:30 of 2:00 sets 250. A zero length
        // maps to 0 to avoid dividing by zero.
        _seek.Value = _length > TimeSpan.Zero
            ? (int)Math.Clamp(_position.TotalMilliseconds / _length.TotalMilliseconds * 1000, 0, 1000)
            : 0;
        _time.Text = Format(_position) + " / " + Format(_length);
        // The bitmap is changed in place, so the PictureBox has to be told to repaint.
        _canvas.Invalidate();
    }

    /// <summary>Decodes one payload (same layout the viewer paints) and blits
    /// its patches into the player's surface at their recorded offsets.</summary>
    private void Draw(byte[] payload)
    {
        if (_graphics is null || _screen is null) return;
        try
        {
            using var reader = new PayloadReader(payload);
            int count = reader.Int();
            // A patch count outside 1..4096 drops the whole frame.
            if (count <= 0 || count > 4096) return;
            for (int i = 0; i < count; i++)
            {
                // Each patch is x, y, width, height and then the JPEG bytes. A patch that falls
                // outside the bitmap is still read in full, so the reader stays lined up for the
                // next patch.
                int x = reader.Int(), y = reader.Int(), w = reader.Int(), h = reader.Int();
                byte[] jpeg = reader.Bytes();
                if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > _screen.Width || y + h > _screen.Height)
                    continue;
                try { JpegCodec.DrawInto(jpeg, 0, jpeg.Length, _graphics, new Rectangle(x, y, w, h)); }
                catch { /* one undecodable patch must not stop the playback */ }
            }
        }
        catch { /* malformed frame: skip */ }
    }

    /// <summary>
    /// Times under an hour show as m:ss (75 s is 1:15); from one hour on they show as h:mm:ss.
    /// </summary>
    private static string Format(TimeSpan t) =>
        t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss")
            : t.ToString(@"m\:ss");

    protected override void Dispose(bool disposing)
    {
        // The timer, Graphics and bitmap are released here because they are not child controls, so
        // the base Dispose does not reach them.
        if (disposing)
        {
            _timer.Dispose();
            _graphics?.Dispose();
            _screen?.Dispose();
        }
        base.Dispose(disposing);
    }
}
