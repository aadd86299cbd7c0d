/*
 * Records a meeting into an MP4 file, with a video track built from rendered canvas frames and one
 * mixed PCM audio track. A WinForms timer calls Tick on the UI thread every 100 ms. Each tick
 * renders a frame through RecordingCanvas, encodes it as JPEG and flushes mixed audio that has
 * aged past a safety lag. Audio arrives through AddRemote and AddLocal and is summed into a shared
 * integer buffer under a lock. Stop must be called last: it flushes the remaining sound, sizes the
 * final frame to match it, finishes the writer and renames the temporary file onto Path.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.Core.Meeting;

public sealed record RecordingPerson(int Slot, string Name, bool Camera, bool Microphone);

/// <summary>
/// Records the meeting to an MP4: the canvas's picture as JPEG frames and everyone's sound mixed into
/// one 16-bit PCM track. The file is written beside its place and moved there, with its index, at Stop.
/// </summary>
public sealed class MeetingRecorder
{
    public const int SampleRate = MeetingAudio.SampleRate;
    /// <summary>
    /// Milliseconds between timer ticks, and also the shortest duration given to the final frame.
    /// </summary>
    private const int Beat = 100;
    /// <summary>
    /// A quarter second of samples. Audio is only flushed this far behind the clock, so that late
    /// pieces can still be mixed in.
    /// </summary>
    private const int AudioLag = SampleRate / 4;

    private readonly RecordingCanvas _canvas;
    private readonly Mp4Writer _writer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = Beat };
    private readonly object _mixLock = new();
    /// <summary>
    /// Next free sample position on the timeline for each audio source. The local microphone uses
    /// key -1.
    /// </summary>
    private readonly Dictionary<int, long> _cursors = [];
    /// <summary>
    /// Mixed samples that are not yet written, starting at sample _mixStart. They are held as ints
    /// so sums can exceed the 16-bit range until they are clamped at flush.
    /// </summary>
    private readonly List<int> _mix = [];
    private long _mixStart;
    private long _lastFrameMs;
    private bool _failed;

    private MeetingRecorder(string path, RecordingCanvas canvas)
    {
        Path = path;
        _canvas = canvas;
        // The writer targets a temporary name beside Path; Stop moves the finished file over Path.
        _writer = new Mp4Writer(path + ".yaziliyor", RecordingCanvas.Width, RecordingCanvas.Height, SampleRate);
        _timer.Tick += (_, _) => Tick(final: false);
    }

    /// <summary>Starts on the UI thread; throws when the file cannot be created.</summary>
    public static MeetingRecorder Start(string path, RecordingCanvas canvas)
    {
        var recorder = new MeetingRecorder(path, canvas);
        // Writes a first frame at once, so the video starts at time zero rather than one beat
        // later.
        recorder.Tick(final: false);
        recorder._timer.Start();
        return recorder;
    }

    public event Action<string>? Failed;

    public TimeSpan Elapsed => _clock.Elapsed;

    public string Path { get; }

    public void AddRemote(int slot, short[] pcm) => Add(slot, pcm);

    public void AddLocal(short[] pcm) => Add(-1, pcm);

    /// <summary>Each source is laid on the timeline after its previous piece, or at the present when it fell silent.</summary>
    private void Add(int source, short[] pcm)
    {
        lock (_mixLock)
        {
            // Converts the stopwatch reading into a sample index at SampleRate.
            var now = _clock.ElapsedTicks * SampleRate / Stopwatch.Frequency;
            // A source keeps appending after its last piece unless that cursor has fallen more
            // than an eighth of a second (AudioLag / 2) behind now. In that case the gap is
            // treated as silence and the piece starts at now.
            var at = _cursors.TryGetValue(source, out var cursor) && cursor >= now - AudioLag / 2 ? cursor : now;
            // Samples before _mixStart have already been written, so a piece can never land there.
            at = Math.Max(at, _mixStart);
            _cursors[source] = at + pcm.Length;
            for (var i = 0; i < pcm.Length; i++)
            {
                var index = (int)(at - _mixStart) + i;
                // Pads the buffer with silence up to the sample being added.
                while (_mix.Count <= index)
                    _mix.Add(0);
                _mix[index] += pcm[i];
            }
        }
    }

    private void Tick(bool final)
    {
        if (_failed)
            return;
        try
        {
            var ms = (long)_clock.Elapsed.TotalMilliseconds;
            using (var frame = _canvas.Render())
            {
                // Each frame's duration is only known once the next frame arrives, so the previous
                // frame is given the time elapsed since it was shown, with a minimum of 1 ms.
                if (_writer.VideoCount > 0)
                    _writer.SetLastDuration((int)Math.Max(1, ms - _lastFrameMs));
                _writer.AddVideo(JpegCodec.Encode(frame, 70));
            }
            _lastFrameMs = ms;
            // A final tick flushes everything buffered. Otherwise flushing stops AudioLag samples
            // short of the current time.
            FlushAudio(final ? long.MaxValue : ms * SampleRate / 1000 - AudioLag);
        }
        catch (Exception ex)
        {
            // After a failure, every later tick returns at once and Failed is raised only this
            // once.
            _failed = true;
            _timer.Stop();
            Failed?.Invoke(ex.Message);
        }
    }

    /// <summary>Writes the mixed sound up to the given sample, silence where nobody spoke.</summary>
    private void FlushAudio(long upTo)
    {
        short[] chunk;
        lock (_mixLock)
        {
            // long.MaxValue means drain the whole buffer. For example, with _mixStart 1000, upTo
            // 1500 and 300 buffered samples, the chunk holds 500 samples: 300 mixed ones followed
            // by 200 zeros of silence. _mixStart then becomes 1500.
            var end = upTo == long.MaxValue ? _mixStart + _mix.Count : upTo;
            // When upTo is at or before _mixStart, nothing is written.
            var count = (int)Math.Max(0, end - _mixStart);
            if (count == 0)
                return;
            chunk = new short[count];
            for (var i = 0; i < count && i < _mix.Count; i++)
                chunk[i] = (short)Math.Clamp(_mix[i], short.MinValue, short.MaxValue);
            _mix.RemoveRange(0, Math.Min(count, _mix.Count));
            _mixStart = end;
        }
        var bytes = new byte[chunk.Length * 2];
        // Copies the shorts as raw bytes in the machine's byte order.
        Buffer.BlockCopy(chunk, 0, bytes, 0, bytes.Length);
        _writer.AddAudio(bytes);
    }

    /// <summary>Writes the last frame and the index and moves the file into place.</summary>
    public void Stop()
    {
        _timer.Stop();
        _timer.Dispose();
        Tick(final: true);
        // The last picture stays up until the sound ends, so both tracks last as long.
        _writer.SetLastDuration((int)Math.Max(Beat, _mixStart * 1000 / SampleRate - _lastFrameMs));
        _writer.Finish();
        File.Move(_writer.Path, Path, overwrite: true);
    }
}

/// <summary>Composes the recorded picture: the presenter's screen, or a tile for each person.</summary>
public sealed class RecordingCanvas : IDisposable
{
    public const int Width = 1280;
    public const int Height = 720;

    private readonly Func<IReadOnlyList<RecordingPerson>> _people;
    private readonly Func<int?> _presenter;
    private readonly Dictionary<int, Bitmap> _cameras = [];
    private readonly Dictionary<int, Bitmap> _screens = [];
    private readonly Font _font = new("Segoe UI", 14f, FontStyle.Bold);
    private readonly Font _initial = new("Segoe UI", 40f, FontStyle.Bold);

    public RecordingCanvas(Func<IReadOnlyList<RecordingPerson>> people, Func<int?> presenterSlot)
    {
        _people = people;
        _presenter = presenterSlot;
    }

    /// <summary>
    /// The bitmap is copied so the canvas owns its picture independently of the caller. Keep
    /// disposes the picture it replaces.
    /// </summary>
    public void SetCamera(int slot, Bitmap bitmap) => Keep(_cameras, slot, new Bitmap(bitmap));
    public void SetCamera(int slot, byte[] bgra, int width, int height) => Keep(_cameras, slot, FromBgra(bgra, width, height));
    public void SetScreen(int slot, Bitmap bitmap) => Keep(_screens, slot, new Bitmap(bitmap));
    public void SetScreen(int slot, byte[] bgra, int width, int height) => Keep(_screens, slot, FromBgra(bgra, width, height));

    private void Keep(Dictionary<int, Bitmap> pictures, int slot, Bitmap copy)
    {
        // Locking the dictionary itself keeps setters from colliding with Draw and Dispose.
        lock (pictures)
        {
            if (pictures.TryGetValue(slot, out var old))
                old.Dispose();
            pictures[slot] = copy;
        }
    }

    private static Bitmap FromBgra(byte[] bgra, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        // Copies row by row because the bitmap's Stride may be wider than width * 4. The source
        // rows are expected to be packed tightly.
        for (var y = 0; y < height; y++)
            Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
        bitmap.UnlockBits(data);
        return bitmap;
    }

    /// <summary>One frame of the recording, as the meeting stands now.</summary>
    public Bitmap Render()
    {
        var frame = new Bitmap(Width, Height);
        using var g = Graphics.FromImage(frame);
        g.Clear(UiTheme.Background);
        g.InterpolationMode = InterpolationMode.Bilinear;
        // A presenter's screen fills the whole frame. If no screen is stored for that slot yet,
        // the people grid is drawn instead.
        if (_presenter() is { } presenter && Draw(g, _screens, presenter, new Rectangle(0, 0, Width, Height)))
            return frame;
        var people = _people();
        // Builds a near-square grid. With 5 people there are 3 columns and 2 rows, so each cell is
        // 426×360. With nobody present the loop draws nothing over the background.
        var columns = (int)Math.Ceiling(Math.Sqrt(Math.Max(1, people.Count)));
        var rows = (int)Math.Ceiling(people.Count / (double)columns);
        var size = new Size(Width / columns, Height / Math.Max(1, rows));
        for (var i = 0; i < people.Count; i++)
        {
            var person = people[i];
            // Cells are inset by 4 px on each side, leaving 8 px gaps between tiles.
            var tile = new Rectangle(i % columns * size.Width + 4, i / columns * size.Height + 4, size.Width - 8, size.Height - 8);
            using (var back = new SolidBrush(UiTheme.SurfaceRaised))
                g.FillRectangle(back, tile);
            // Shows the first letter of the name, or "?", when the camera is off or no camera
            // picture has arrived.
            if (!person.Camera || !Draw(g, _cameras, person.Slot, tile))
                TextRenderer.DrawText(g, person.Name.Length > 0 ? person.Name.Substring(0, 1).ToUpperInvariant() : "?",
                    _initial, tile, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var label = new Rectangle(tile.X, tile.Bottom - 30, tile.Width, 30);
            using (var shade = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
                g.FillRectangle(shade, label);
            using (var mic = new SolidBrush(person.Microphone ? UiTheme.Success : UiTheme.Danger))
                g.FillEllipse(mic, label.X + 8, label.Y + 9, 12, 12);
            // Together with the offset, this starts the name 28 px from the tile edge, after the
            // microphone dot at 8–20 px, and ends it 14 px before the right edge.
            label.Inflate(-14, 0);
            label.Offset(14, 0);
            TextRenderer.DrawText(g, person.Name, _font, label, Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        return frame;
    }

    /// <summary>Draws the slot's picture fitted into the area, keeping its shape; false when there is none.</summary>
    private static bool Draw(Graphics g, Dictionary<int, Bitmap> pictures, int slot, Rectangle area)
    {
        lock (pictures)
        {
            if (!pictures.TryGetValue(slot, out var picture))
                return false;
            // Uses the smaller ratio so the picture fits without distortion. For example,
            // 1920×1080 fitted into 1272×712 gives a scale of about 0.659 and a size of 1265×712,
            // centred 3 px in from each side.
            var scale = Math.Min(area.Width / (double)picture.Width, area.Height / (double)picture.Height);
            var size = new Size((int)(picture.Width * scale), (int)(picture.Height * scale));
            g.DrawImage(picture, new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height));
            return true;
        }
    }

    public void Dispose()
    {
        foreach (var pictures in new[] { _cameras, _screens })
            lock (pictures)
            {
                foreach (var picture in pictures.Values)
                    picture.Dispose();
                pictures.Clear();
            }
        _font.Dispose();
        _initial.Dispose();
    }
}
