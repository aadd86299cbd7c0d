/*
 * Writes a session recording and reads it back. SessionRecorder opens the file, writes the header
 * once, and then appends timestamped records under a lock shared by all writers. A write or
 * dispose failure closes the file and sets Failed, so later writes become no-ops rather than
 * exceptions. RecordingReader checks the magic number and version, rebuilds the header, and yields
 * records until the data ends or is cut off.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RemoteDesktop.Core.Session;

public readonly record struct RecordingHeader(string SessionId, string OperatorName, int Width, int Height, DateTimeOffset StartedUtc);

public readonly record struct RecordedEvent(TimeSpan Offset, string Text);

/// <summary>
/// Writes a session to a .dwr file: magic, version and header, then records of offset (ms), type and
/// length-prefixed payload (10 screen size, 11 patches as received, 200 event text). Never throws;
/// a failure sets <see cref="Failed"/> and ends the file.
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    internal const int Magic = 0x53525744; // "DWRS"
    internal const byte Version = 1;
    internal const byte EventRecord = 200;

    /// <summary>
    /// The stopwatch also serves as the lock object for all writes, Bytes and Dispose.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Null after a close or a failure, which turns every later Write into a no-op.
    /// </summary>
    private BinaryWriter? _out;

    public SessionRecorder(string path, RecordingHeader header)
    {
        Path = path;
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // CreateNew fails when the file already exists, which marks the recorder as Failed.
            // FileShare.Read lets other readers open the file while it is written.
            _out = new BinaryWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), Encoding.UTF8);
            _out.Write(Magic);
            _out.Write(Version);
            // BinaryWriter prefixes strings with a 7-bit encoded length, unlike the Int prefix
            // used for record payloads.
            _out.Write(header.SessionId);
            _out.Write(header.OperatorName);
            _out.Write(header.Width);
            _out.Write(header.Height);
            // Stored as UTC ticks. The reader rebuilds the time with a zero offset.
            _out.Write(header.StartedUtc.UtcTicks);
        }
        catch
        {
            Close(failed: true);
        }
    }

    public bool Failed { get; private set; }

    public long Bytes
    {
        get { lock (_clock) return _out?.BaseStream.Position ?? 0; }
    }

    public string Path { get; }

    public void WriteEvent(string text) => Write(EventRecord, Encoding.UTF8.GetBytes(text));

    internal void Write(byte type, byte[] payload)
    {
        lock (_clock)
        {
            if (_out is null)
                return;
            try
            {
                // The offset is the milliseconds elapsed since the recorder was constructed.
                _out.Write((int)_clock.ElapsedMilliseconds);
                _out.Write(type);
                _out.Write(payload.Length);
                _out.Write(payload);
            }
            catch
            {
                Close(failed: true);
            }
        }
    }

    public void Dispose()
    {
        lock (_clock)
            Close(failed: false);
    }

    private void Close(bool failed)
    {
        // A failure while disposing also marks the recording as failed.
        try { _out?.Dispose(); }
        catch { failed = true; }
        _out = null;
        // Failed never resets, so a single failure stays visible after Dispose.
        Failed |= failed;
    }
}

/// <summary>Reads a .dwr file written by <see cref="SessionRecorder"/>.</summary>
public sealed class RecordingReader : IDisposable
{
    private readonly BinaryReader _in;

    private RecordingReader(BinaryReader input, RecordingHeader header) => (_in, Header) = (input, header);

    /// <summary>The recording, or null when the file cannot be read or is no recording.</summary>
    public static RecordingReader? Open(string path)
    {
        BinaryReader? input = null;
        try
        {
            input = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            // The version byte is read only when the magic number matches. If either check fails,
            // the method falls through and returns null.
            if (input.ReadInt32() == SessionRecorder.Magic && input.ReadByte() == SessionRecorder.Version)
                return new RecordingReader(input, new RecordingHeader(input.ReadString(), input.ReadString(),
                    input.ReadInt32(), input.ReadInt32(), new DateTimeOffset(input.ReadInt64(), TimeSpan.Zero)));
        }
        catch
        { }
        // Reached on every failure path, so the file handle is always released before returning
        // null.
        input?.Dispose();
        return null;
    }

    public RecordingHeader Header { get; }

    /// <summary>The records in file order; stops quietly at a cut-off tail.</summary>
    public IEnumerable<(TimeSpan Offset, byte Type, byte[] Payload)> Read()
    {
        while (Next() is { } record)
            yield return record;
    }

    private (TimeSpan, byte, byte[])? Next()
    {
        try
        {
            var offset = TimeSpan.FromMilliseconds(_in.ReadInt32());
            var type = _in.ReadByte();
            var length = _in.ReadInt32();
            var payload = _in.ReadBytes(length);
            // A payload shorter than its length prefix means the tail was cut off, so reading
            // stops there.
            return payload.Length == length ? (offset, type, payload) : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose() => _in.Dispose();
}
