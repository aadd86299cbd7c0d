using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Video.Segmentation;

namespace RemoteDesktop.Core.Meeting;

public sealed class MeetingAudio : IDisposable
{
    public MeetingAudio(Action<byte, byte[]> send) => throw new NotImplementedException("#10");
    public event Action<short[]>? MicrophoneFrame;
    public event Action? CaptureChanged;
    public bool MicrophoneOn { set => throw new NotImplementedException("#10"); }
    public int MyLevel => throw new NotImplementedException("#10");
    public string? CaptureProblem => throw new NotImplementedException("#10");
    public bool EchoCancellation => throw new NotImplementedException("#10");
    public Action<int, short[]>? RemoteTap { get; set; }
    public Action<short[]>? LocalTap { get; set; }
    public int Level(int slot) => throw new NotImplementedException("#10");
    public void Receive(int slot, byte codec, int seq, byte[] data) => throw new NotImplementedException("#10");
    public void Remove(int slot) => throw new NotImplementedException("#10");
    public void Dispose() => throw new NotImplementedException("#10");
}

public sealed class MeetingCamera : IDisposable
{
    public MeetingCamera(Action<bool, int, int, byte[]> send, Action<Bitmap> preview, Action<string> notice) => throw new NotImplementedException("#10");
    public event Action? Stopped;
    public Action<byte[], int, int>? Frame { get; set; }
    public void Enable(bool on) => throw new NotImplementedException("#10");
    public void SetBackground(BackgroundEffect? effect) => throw new NotImplementedException("#10");
    public void RequestKeyFrame() => throw new NotImplementedException("#10");
    public void Dispose() => throw new NotImplementedException("#10");
}

public sealed class MeetingVideoReceiver : IDisposable
{
    public MeetingVideoReceiver(Action<int> requestSync, Action<int, Bitmap> show) => throw new NotImplementedException("#10");
    public void Receive(int slot, VideoFrame video) => throw new NotImplementedException("#10");
    public void Clear(int slot) => throw new NotImplementedException("#10");
    public void Dispose() => throw new NotImplementedException("#10");
}

public sealed class MeetingScreenShare : IDisposable
{
    public MeetingScreenShare(Action<bool, int, int, byte[]> send, Func<long> backlog) => throw new NotImplementedException("#10");
    public event Action<string?>? Stopped;
    public Action<byte[], int, int>? Frame { get; set; }
    public void Start(ShareTarget target) => throw new NotImplementedException("#10");
    public void Stop() => throw new NotImplementedException("#10");
    public void RequestKeyFrame() => throw new NotImplementedException("#10");
    public void RequestFrame() => throw new NotImplementedException("#10");
    public void Dispose() => throw new NotImplementedException("#10");
}

public sealed class CaptionClient(string relayUrl)
{
    public string RelayUrl { get; } = relayUrl;
}

public sealed class MeetingCaptions : IAsyncDisposable
{
    public MeetingCaptions(MeetingSession session, CaptionClient client, Func<string> spokenLanguage, Func<string> readLanguage) =>
        throw new NotImplementedException("#10");
    public event Action<int, string>? Shown;
    public event Action<string>? Problem;
    public void OnMicrophoneFrame(short[] pcm) => throw new NotImplementedException("#10");
    public void Flush() => throw new NotImplementedException("#10");
    public ValueTask DisposeAsync() => throw new NotImplementedException("#10");
}
