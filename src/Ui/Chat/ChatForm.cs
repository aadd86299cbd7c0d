namespace RemoteDesktop.App.Ui.Chat;

internal sealed class ChatForm : Form
{
    public ChatForm(string title) => throw new NotImplementedException("#5");
    public event Action<string>? SendRequested;
    public event Action<bool>? CameraToggled;
    public void AppendSystem(string line) => throw new NotImplementedException("#5");
    public void AppendTheirs(string text) => throw new NotImplementedException("#5");
    public void NotifyIncoming() => throw new NotImplementedException("#5");
    public void ShowPeerVideo(byte[] jpeg) => throw new NotImplementedException("#5");
    public void SetPeerCamera(bool on) => throw new NotImplementedException("#5");
    public void ResetCamera() => throw new NotImplementedException("#5");
}

internal sealed class VoiceController : IDisposable
{
    public VoiceController(ChatForm window, Action<byte[]> sendVoice, Action<bool> sendVoiceState, Action<Action> ui,
        Func<Version?> peerVersion) => throw new NotImplementedException("#5");
    public void Receive(byte[] packet) => throw new NotImplementedException("#5");
    public void PeerVoice(bool enabled) => throw new NotImplementedException("#5");
    public void Dispose() => throw new NotImplementedException("#5");
}

internal sealed class VideoController : IDisposable
{
    public VideoController(Action<byte[]> sendFrame, Action<bool> sendState, Action<string> failed) => throw new NotImplementedException("#5");
    public void Enable(bool on) => throw new NotImplementedException("#5");
    public void Dispose() => throw new NotImplementedException("#5");
}
