using RemoteDesktop.Core.Files;

namespace RemoteDesktop.Core.Session;

public sealed partial class ViewerClient
{
    public sealed record RemoteClipboardFiles(FileEntry[] Entries);

    public event Action<string>? ChatReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<byte[]>? ClipboardImageReceived;
    public event Action<RemoteClipboardFiles>? RemoteFilesCopied;
    public event Action<byte[]>? VoiceReceived;
    public event Action<bool>? VoiceStateReceived;
    public event Action<byte[]>? VideoReceived;
    public event Action<bool>? VideoStateReceived;

    private partial bool HandleMedia(byte type, byte[] payload) => false;

    public void SendChat(string text) => throw new NotImplementedException("#5");
    public void SendClipboard(string text) => throw new NotImplementedException("#5");
    public void SendClipboardImage(byte[] png) => throw new NotImplementedException("#5");
    public Task SetRemoteClipboardFilesAsync(string[] remotePaths, CancellationToken ct) => throw new NotImplementedException("#5");
    public void SendVoice(byte[] packet) => throw new NotImplementedException("#5");
    public void SendVoiceState(bool on) => throw new NotImplementedException("#5");
    public void SendVideo(byte[] jpeg) => throw new NotImplementedException("#5");
    public void SendVideoState(bool on) => throw new NotImplementedException("#5");
}
