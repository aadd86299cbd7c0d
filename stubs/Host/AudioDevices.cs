// Stand-in for the sound card: the microphone plays a WAV file or a tone, the speaker appends to a WAV file.
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RemoteDesktop.Core.Capture;

public sealed class Microphone(int sampleRate) : IDisposable
{
    private Thread? _thread;
    private volatile bool _running;

    /// <summary>20 ms of 16-bit mono samples, raised on the microphone's own thread.</summary>
    public event Action<short[]>? Frame;

    public void Start()
    {
        if (_running)
            return;
        var samples = Environment.GetEnvironmentVariable("DESKWARP_MIC_WAV") is { Length: > 0 } path
            ? ReadWav(path)
            : Enumerable.Range(0, sampleRate).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / sampleRate))).ToArray();
        _running = true;
        _thread = new Thread(() => Run(samples)) { IsBackground = true, Name = "Microphone" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        if (_thread != Thread.CurrentThread)
            _thread?.Join();
    }

    public void Dispose() => Stop();

    private void Run(short[] samples)
    {
        var clock = Stopwatch.StartNew();
        var at = 0;
        for (var n = 1; _running; n++)
        {
            var frame = new short[sampleRate / 50];
            for (var i = 0; i < frame.Length; i++, at = (at + 1) % samples.Length)
                frame[i] = samples[at];
            Frame?.Invoke(frame);
            var wait = n * 20 - clock.ElapsedMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)wait);
        }
    }

    /// <summary>The first channel of a 16-bit PCM WAV file.</summary>
    private static short[] ReadWav(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var channels = BitConverter.ToInt16(bytes, 22);
        var at = 12;
        while (Encoding.ASCII.GetString(bytes, at, 4) != "data")
            at += 8 + BitConverter.ToInt32(bytes, at + 4);
        var count = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8) / 2 / channels;
        return Enumerable.Range(0, count).Select(i => BitConverter.ToInt16(bytes, at + 8 + i * 2 * channels)).ToArray();
    }
}

public sealed class Speaker : IDisposable
{
    private readonly BinaryWriter _file;

    public Speaker(int sampleRate)
    {
        var path = Environment.GetEnvironmentVariable("DESKWARP_SPEAKER_WAV") is { Length: > 0 } name
            ? name
            : Path.Combine(Path.GetTempPath(), "deskwarp-speaker.wav");
        _file = new BinaryWriter(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));
        if (_file.BaseStream.Length < 44)
        {
            _file.BaseStream.SetLength(0);
            _file.Write(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt "));
            _file.Write(16);
            _file.Write((short)1);
            _file.Write((short)1);
            _file.Write(sampleRate);
            _file.Write(sampleRate * 2);
            _file.Write((short)2);
            _file.Write((short)16);
            _file.Write(Encoding.ASCII.GetBytes("data\0\0\0\0"));
        }
        _file.Seek(0, SeekOrigin.End);
    }

    public void Play(short[] pcm)
    {
        lock (_file)
        {
            foreach (var sample in pcm)
                _file.Write(sample);
            var length = (int)_file.BaseStream.Length;
            _file.Seek(4, SeekOrigin.Begin);
            _file.Write(length - 8);
            _file.Seek(40, SeekOrigin.Begin);
            _file.Write(length - 44);
            _file.Seek(0, SeekOrigin.End);
            _file.Flush();
        }
    }

    public void Dispose()
    {
        lock (_file)
            _file.Dispose();
    }
}
