using System.IO;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Video.Segmentation;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// The meeting's sound: the microphone in 20 ms frames of 16 kHz mono, sent as plain 16-bit PCM,
/// and every member's frames queued per slot and mixed onto the speaker.
/// </summary>
public sealed class MeetingAudio : IDisposable
{
    public const int SampleRate = 16000;
    private const byte Pcm = 0;
    /// <summary>A slot that sent nothing for this long is silent: the server forwards no silence.</summary>
    private const long LevelMilliseconds = 300;
    private readonly Action<byte, byte[]> _send;
    private readonly Microphone _microphone = new(SampleRate);
    private readonly Speaker _speaker = new(SampleRate);
    private readonly Dictionary<int, Queue<short[]>> _queues = [];
    private readonly Dictionary<int, (int Level, long At)> _levels = [];
    private readonly System.Threading.Timer _mixer;
    private volatile int _myLevel;
    private bool _disposed;

    public MeetingAudio(Action<byte, byte[]> send)
    {
        _send = send;
        _microphone.Frame += OnMicrophone;
        _mixer = new System.Threading.Timer(_ => Mix(), null, 20, 20);
    }

    /// <summary>Raw microphone frames, for the captions.</summary>
    public event Action<short[]>? MicrophoneFrame;
    /// <summary>The microphone started or failed to.</summary>
    public event Action? CaptureChanged;

    public bool MicrophoneOn
    {
        set
        {
            if (!value)
            {
                _microphone.Stop();
                _myLevel = 0;
                return;
            }
            try
            {
                _microphone.Start();
                CaptureProblem = null;
            }
            catch (Exception ex)
            {
                CaptureProblem = ex.Message;
            }
            CaptureChanged?.Invoke();
        }
    }

    public int MyLevel => _myLevel;
    public string? CaptureProblem { get; private set; }
    /// <summary>The microphone stand-in cancels no echo.</summary>
    public bool EchoCancellation => false;
    public Action<int, short[]>? RemoteTap { get; set; }
    public Action<short[]>? LocalTap { get; set; }

    public int Level(int slot)
    {
        lock (_queues)
            return _levels.TryGetValue(slot, out var level) && Environment.TickCount64 - level.At < LevelMilliseconds ? level.Level : 0;
    }

    public void Receive(int slot, byte codec, int seq, byte[] data)
    {
        if (codec != Pcm)
            return;
        var pcm = new short[data.Length / 2];
        Buffer.BlockCopy(data, 0, pcm, 0, pcm.Length * 2);
        lock (_queues)
        {
            if (!_queues.TryGetValue(slot, out var queue))
                _queues[slot] = queue = new();
            // A slot far ahead of the speaker loses its oldest frame rather than falling behind for good.
            if (queue.Count >= 10)
                queue.Dequeue();
            queue.Enqueue(pcm);
            _levels[slot] = (LevelOf(pcm), Environment.TickCount64);
        }
        RemoteTap?.Invoke(slot, pcm);
    }

    public void Remove(int slot)
    {
        lock (_queues)
        {
            _queues.Remove(slot);
            _levels.Remove(slot);
        }
    }

    public void Dispose()
    {
        _microphone.Dispose();
        lock (_queues)
        {
            _disposed = true;
            _mixer.Dispose();
            _speaker.Dispose();
        }
    }

    /// <summary>0-100 on a square-root scale of the RMS, so a voice stands well clear of the hiss under it.</summary>
    private static int LevelOf(short[] pcm) =>
        pcm.Length == 0 ? 0 : (int)(100 * Math.Sqrt(Math.Sqrt(pcm.Average(s => (double)s * s)) / 32768));

    private void OnMicrophone(short[] pcm)
    {
        _myLevel = LevelOf(pcm);
        MicrophoneFrame?.Invoke(pcm);
        LocalTap?.Invoke(pcm);
        var data = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, data, 0, data.Length);
        _send(Pcm, data);
    }

    /// <summary>Every 20 ms: one frame from each slot that has one, summed onto the speaker.</summary>
    private void Mix()
    {
        lock (_queues)
        {
            int[]? sum = null;
            foreach (var queue in _queues.Values.Where(q => q.Count > 0))
            {
                var pcm = queue.Dequeue();
                sum ??= new int[pcm.Length];
                for (var i = 0; i < Math.Min(pcm.Length, sum.Length); i++)
                    sum[i] += pcm[i];
            }
            if (sum is not null && !_disposed)
                _speaker.Play(sum.Select(v => (short)Math.Clamp(v, short.MinValue, short.MaxValue)).ToArray());
        }
    }
}

/// <summary>The camera with its background effect, sent as JPEG frames; the first after switching on,
/// and any asked for, are key frames.</summary>
public sealed class MeetingCamera(Action<bool, int, int, byte[]> send, Action<Bitmap> preview, Action<string> notice) : IDisposable
{
    private volatile Camera? _camera;
    private volatile BackgroundEffect? _effect;
    private volatile bool _key;

    /// <summary>The camera stopped by itself.</summary>
    public event Action? Stopped;
    /// <summary>Each frame as BGRA, for the recording.</summary>
    public Action<byte[], int, int>? Frame { get; set; }

    public void Enable(bool on)
    {
        var old = _camera;
        _camera = null;
        old?.Dispose();
        if (!on)
            return;
        var camera = new Camera();
        camera.Frame += bitmap => OnFrame(camera, bitmap);
        _key = true;
        _camera = camera;
        try
        {
            camera.Start();
        }
        catch (Exception ex)
        {
            _camera = null;
            notice(Texts.MeetingCameraFailed(ex.Message));
            Stopped?.Invoke();
        }
    }

    public void SetBackground(BackgroundEffect? effect) => _effect = effect;

    public void RequestKeyFrame() => _key = true;

    public void Dispose() => Enable(false);

    private void OnFrame(Camera camera, Bitmap bitmap)
    {
        if (camera != _camera)
        {
            bitmap.Dispose();
            return;
        }
        var bgra = Bgra.Read(bitmap);
        _effect?.Apply(bgra, bitmap.Width, bitmap.Height);
        Frame?.Invoke(bgra, bitmap.Width, bitmap.Height);
        Bgra.Write(bgra, bitmap);
        var key = _key;
        _key = false;
        send(key, bitmap.Width, bitmap.Height, JpegCodec.Encode(bitmap, 70));
        preview(bitmap);
    }
}

/// <summary>Decodes members' JPEG frames. A slot's frames are shown from its first key frame on;
/// until then the member is asked for one.</summary>
public sealed class MeetingVideoReceiver(Action<int> requestSync, Action<int, Bitmap?> show) : IDisposable
{
    private readonly HashSet<int> _keyed = [];
    private readonly HashSet<int> _asked = [];
    private bool _disposed;

    public void Receive(int slot, VideoFrame video)
    {
        lock (_keyed)
        {
            if (_disposed)
                return;
            if (!video.Key && !_keyed.Contains(slot))
            {
                if (_asked.Add(slot))
                    requestSync(slot);
                return;
            }
            _keyed.Add(slot);
            using var stream = new MemoryStream(video.Data);
            using var image = Image.FromStream(stream);
            show(slot, new Bitmap(image));
        }
    }

    /// <summary>Forgets the slot and clears its picture.</summary>
    public void Clear(int slot)
    {
        lock (_keyed)
        {
            _keyed.Remove(slot);
            _asked.Remove(slot);
            show(slot, null);
        }
    }

    public void Dispose()
    {
        lock (_keyed)
            _disposed = true;
    }
}

/// <summary>Captures the shared monitor or window up to five times a second and sends the frames that
/// changed, while the link's backlog is small.</summary>
public sealed class MeetingScreenShare(Action<bool, int, int, byte[]> send, Func<long> backlog) : IDisposable
{
    private const long MaxBacklog = 256 * 1024;
    private volatile object? _run;
    private volatile bool _key, _force;

    /// <summary>The share ended by itself, with the reason to show.</summary>
    public event Action<string?>? Stopped;
    /// <summary>Each frame as BGRA, for the recording.</summary>
    public Action<byte[], int, int>? Frame { get; set; }

    public void Start(ShareTarget target)
    {
        var run = new object();
        _run = run;
        _key = true;
        new Thread(() => Run(target, run)) { IsBackground = true, Name = "Screen share" }.Start();
    }

    public void Stop() => _run = null;

    public void RequestKeyFrame() => _key = _force = true;

    /// <summary>Sends the next frame even if nothing changed.</summary>
    public void RequestFrame() => _force = true;

    public void Dispose() => Stop();

    private void Run(ShareTarget target, object run)
    {
        byte[]? last = null;
        try
        {
            while (_run == run)
            {
                Thread.Sleep(200);
                if (backlog() > MaxBacklog)
                    continue;
                using var bitmap = ShareCapture.Capture(target);
                if (bitmap is null)
                {
                    if (_run == run)
                        Stopped?.Invoke(Texts.MeetingShareWindowClosed);
                    return;
                }
                var bgra = Bgra.Read(bitmap);
                var key = _key;
                if (!key && !_force && last is not null && bgra.AsSpan().SequenceEqual(last))
                    continue;
                _key = _force = false;
                last = bgra;
                Frame?.Invoke(bgra, bitmap.Width, bitmap.Height);
                send(key, bitmap.Width, bitmap.Height, JpegCodec.Encode(bitmap, 60));
            }
        }
        catch (Exception ex) when (_run == run)
        {
            Stopped?.Invoke(ex.Message);
        }
    }
}
