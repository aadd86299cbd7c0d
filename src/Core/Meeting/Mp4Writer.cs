/*
 * Builds an MP4 file in one pass. The constructor writes the file-type box and an mdat header with
 * a placeholder size. AddVideo and AddAudio append raw sample bytes to mdat and record each one's
 * offset and length. Finish patches the mdat size and appends the moov index built from those
 * records, then disposes the stream, so no sample can be added after it. Helper methods build each
 * box as a byte array with big-endian sizes and nest boxes by concatenation.
 */
using System.IO;
using System.Text;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// A minimal ISO-BMFF (MP4) writer: one video track of JPEG frames (timescale 1000) and one
/// 16-bit little-endian mono PCM track. Samples go into mdat as they come; the index (moov) is
/// written by Finish, which makes the file playable.
/// </summary>
internal sealed class Mp4Writer
{
    private readonly FileStream _file;
    private readonly int _width, _height, _rate;
    /// <summary>
    /// One entry per frame: its file offset, byte size and display duration in milliseconds.
    /// </summary>
    private readonly List<(long Offset, int Size, int Duration)> _video = [];
    /// <summary>
    /// One entry per AddAudio call: its file offset and the number of 16-bit samples it holds.
    /// </summary>
    private readonly List<(long Offset, int Samples)> _audio = [];
    private readonly long _mdat;

    public Mp4Writer(string path, int width, int height, int sampleRate)
    {
        Path = path;
        (_width, _height, _rate) = (width, height, sampleRate);
        _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        Write(Box("ftyp", Ascii("isom"), U32(512), Ascii("isomiso2mp41")));
        _mdat = _file.Position;
        // A size of 1 tells readers that a 64-bit size follows the type. Finish later overwrites
        // the zero here.
        Write([0, 0, 0, 1, .. Ascii("mdat"), .. U64(0)]);
    }

    public string Path { get; }

    public int VideoCount => _video.Count;

    public void AddVideo(byte[] jpeg)
    {
        // Each frame lasts 100 ms until SetLastDuration corrects it.
        _video.Add((_file.Position, jpeg.Length, 100));
        Write(jpeg);
    }

    public void SetLastDuration(int milliseconds)
    {
        // Does nothing when no frame has been added yet.
        if (_video.Count > 0)
            _video[_video.Count - 1] = _video[_video.Count - 1] with { Duration = milliseconds };
    }

    public void AddAudio(byte[] pcm)
    {
        // Two bytes per mono 16-bit sample, so an odd trailing byte is not counted.
        _audio.Add((_file.Position, pcm.Length / 2));
        Write(pcm);
    }

    public void Finish()
    {
        var mdatEnd = _file.Position;
        // The 64-bit size sits 8 bytes after the mdat start. The size includes the 16-byte header,
        // because it is measured from _mdat.
        _file.Position = _mdat + 8;
        Write(U64(mdatEnd - _mdat));
        _file.Position = mdatEnd;
        var videoMs = _video.Sum(v => (long)v.Duration);
        var samples = _audio.Sum(a => (long)a.Samples);
        // The movie lasts as long as the longer track. For example, 96000 audio samples at 48000
        // Hz give 2000 ms, which beats 1500 ms of video.
        var durationMs = Math.Max(videoMs, samples * 1000 / _rate);
        Write(Box("moov",
            Full("mvhd", 0, U32(0), U32(0), U32(1000), U32((uint)durationMs), U32(0x10000), [1, 0], new byte[10], Matrix(), new byte[24], U32(3)),
            Track(1, durationMs, 1000, videoMs, "vide", Full("vmhd", 1, new byte[8]), VideoEntry(),
                Stts(_video.Select(v => (1, v.Duration))), Full("stsz", 0, [U32(0), U32((uint)_video.Count), .. _video.Select(v => U32((uint)v.Size))]),
                Stsc(_video.Select(_ => 1)), Co64(_video.Select(v => v.Offset))),
            Track(2, durationMs, _rate, samples, "soun", Full("smhd", 0, new byte[4]), AudioEntry(),
                Stts([((int)samples, 1)]), Full("stsz", 0, U32(2), U32((uint)samples)),
                Stsc(_audio.Select(a => a.Samples)), Co64(_audio.Select(a => a.Offset)))));
        _file.Dispose();
    }

    private byte[] Track(uint id, long movieMs, int timescale, long duration, string handler, byte[] header, byte[] entry, params byte[][] tables) =>
        Box("trak",
            Full("tkhd", 3, U32(0), U32(0), U32(id), U32(0), U32((uint)movieMs), new byte[8], [0, 0, 0, 0],
                handler == "soun" ? [1, 0] : [0, 0], [0, 0], Matrix(),
                U32(handler == "vide" ? (uint)_width << 16 : 0), U32(handler == "vide" ? (uint)_height << 16 : 0)),
            Box("mdia",
                Full("mdhd", 0, U32(0), U32(0), U32((uint)timescale), U32((uint)duration), [0x55, 0xC4, 0, 0]),
                Full("hdlr", 0, U32(0), Ascii(handler), new byte[12], Ascii("DeskWarp\0")),
                Box("minf", header,
                    Box("dinf", Full("dref", 0, U32(1), Full("url ", 1))),
                    Box("stbl", [Full("stsd", 0, U32(1), entry), .. tables]))));

    private byte[] VideoEntry() => Box("jpeg", new byte[6], [0, 1], new byte[16], U16(_width), U16(_height),
        U32(0x480000), U32(0x480000), U32(0), U16(1), new byte[32], U16(0x18), [0xFF, 0xFF]);

    private byte[] AudioEntry() => Box("sowt", new byte[6], [0, 1], new byte[8], U16(1), U16(16), U16(0), U16(0), U32((uint)_rate << 16));

    /// <summary>
    /// Merges neighbouring runs with the same delta. For example, durations 100, 100 and 40 become
    /// the entries (2, 100) and (1, 40).
    /// </summary>
    private static byte[] Stts(IEnumerable<(int Count, int Delta)> runs)
    {
        var merged = new List<(int Count, int Delta)>();
        foreach (var run in runs)
            if (merged.Count > 0 && merged[merged.Count - 1].Delta == run.Delta)
                merged[merged.Count - 1] = (merged[merged.Count - 1].Count + run.Count, run.Delta);
            else
                merged.Add(run);
        return Full("stts", 0, [U32((uint)merged.Count), .. merged.Select(r => U32((uint)r.Count).Concat(U32((uint)r.Delta)).ToArray())]);
    }

    /// <summary>One chunk per sample run as written; consecutive chunks of the same size share an entry.</summary>
    private static byte[] Stsc(IEnumerable<int> samplesPerChunk)
    {
        var entries = new List<byte[]>();
        // Chunks are numbered from 1, and an entry is written only when the sample count changes.
        // For example, counts 480, 480 and 320 give (1, 480) and (3, 320).
        var (chunk, last) = (1u, -1);
        foreach (var samples in samplesPerChunk)
        {
            if (samples != last)
                entries.Add([.. U32(chunk), .. U32((uint)samples), .. U32(1)]);
            (chunk, last) = (chunk + 1, samples);
        }
        return Full("stsc", 0, [U32((uint)entries.Count), .. entries]);
    }

    /// <summary>
    /// 64-bit offsets are used because samples are addressed by absolute file position, which may
    /// exceed 4 GB.
    /// </summary>
    private static byte[] Co64(IEnumerable<long> offsets)
    {
        var list = offsets.ToList();
        return Full("co64", 0, [U32((uint)list.Count), .. list.Select(o => U64(o))]);
    }

    private static byte[] Matrix() => [.. U32(0x10000), .. new byte[12], .. U32(0x10000), .. new byte[12], .. U32(0x40000000)];

    /// <summary>
    /// The 4-byte field leads with a version byte of 0 while flags fill the low 24 bits.
    /// </summary>
    private static byte[] Full(string type, uint flags, params byte[][] content) => Box(type, [U32(flags), .. content]);

    /// <summary>
    /// The size counts the 8-byte header plus the body.
    /// </summary>
    private static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(c => c).ToArray();
        return [.. U32((uint)(8 + body.Length)), .. Ascii(type), .. body];
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
    /// <summary>
    /// All integers in the file are big-endian, as ISO-BMFF requires.
    /// </summary>
    private static byte[] U16(int value) => [(byte)(value >> 8), (byte)value];
    private static byte[] U32(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
    private static byte[] U64(long value) => [.. U32((uint)(value >> 32)), .. U32((uint)value)];

    private void Write(byte[] bytes) => _file.Write(bytes, 0, bytes.Length);
}
