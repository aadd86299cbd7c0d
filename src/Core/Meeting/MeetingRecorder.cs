namespace RemoteDesktop.Core.Meeting;

public sealed record RecordingPerson(int Slot, string Name, bool Camera, bool Microphone);

public sealed class MeetingRecorder
{
    public static MeetingRecorder Start(string path, RecordingCanvas canvas) => throw new NotImplementedException("#11");
    public event Action<string>? Failed;
    public TimeSpan Elapsed => throw new NotImplementedException("#11");
    public string Path => throw new NotImplementedException("#11");
    public void AddRemote(int slot, short[] pcm) => throw new NotImplementedException("#11");
    public void AddLocal(short[] pcm) => throw new NotImplementedException("#11");
    public void Stop() => throw new NotImplementedException("#11");
}

public sealed class RecordingCanvas : IDisposable
{
    public RecordingCanvas(Func<IReadOnlyList<RecordingPerson>> people, Func<int?> presenterSlot) => throw new NotImplementedException("#11");
    public void SetCamera(int slot, Bitmap bitmap) => throw new NotImplementedException("#11");
    public void SetCamera(int slot, byte[] bgra, int width, int height) => throw new NotImplementedException("#11");
    public void SetScreen(int slot, Bitmap bitmap) => throw new NotImplementedException("#11");
    public void SetScreen(int slot, byte[] bgra, int width, int height) => throw new NotImplementedException("#11");
    public void Dispose() => throw new NotImplementedException("#11");
}
