namespace RemoteDesktop.Core.Session;

public readonly record struct RecordingHeader(string SessionId, string OperatorName, int Width, int Height, DateTimeOffset StartedUtc);

public readonly record struct RecordedEvent(TimeSpan Offset, string Text);

public sealed class SessionRecorder : IDisposable
{
    public SessionRecorder(string path, RecordingHeader header) => throw new NotImplementedException("#6");
    public bool Failed => throw new NotImplementedException("#6");
    public long Bytes => throw new NotImplementedException("#6");
    public string Path => throw new NotImplementedException("#6");
    public void WriteEvent(string text) => throw new NotImplementedException("#6");
    internal void Write(byte type, byte[] payload) => throw new NotImplementedException("#6");
    public void Dispose() => throw new NotImplementedException("#6");
}

public sealed class RecordingReader : IDisposable
{
    public static RecordingReader? Open(string path) => throw new NotImplementedException("#6");
    public RecordingHeader Header => throw new NotImplementedException("#6");
    public IEnumerable<(TimeSpan Offset, byte Type, byte[] Payload)> Read() => throw new NotImplementedException("#6");
    public void Dispose() => throw new NotImplementedException("#6");
}
