using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.App;

namespace RemoteDesktop.App.Ui.Chat;

/// <summary>
/// The customer's side of a support host: its clipboard is shared with the operators, and a chat
/// window of its own opens when an operator writes, talks or turns the camera on.
/// </summary>
internal sealed class HostMedia
{
    private readonly SupportHost _host;
    private readonly ClipboardBridge _clipboard = new();
    private ChatForm? _window;
    private VoiceController? _voice;
    private VideoController? _video;

    private HostMedia(SupportHost host)
    {
        _host = host;
        _clipboard.TextCopied += host.SendClipboard;
        _clipboard.ImageCopied += host.SendClipboardImage;
        _clipboard.FilesCopied += host.SendClipboardFiles;
        host.ClipboardReceived += _clipboard.SetText;
        host.ClipboardImageReceived += _clipboard.SetImage;
        host.ClipboardFilesReceived += _clipboard.SetFiles;
        host.ChatReceived += (name, text) =>
        {
            var window = Open(name);
            window.AppendTheirs(text);
            window.NotifyIncoming();
        };
        host.VoiceReceived += packet => _voice?.Receive(packet);
        host.VoiceStateReceived += on =>
        {
            if (on)
                Open("DeskWarp").NotifyIncoming();
            _voice?.PeerVoice(on);
        };
        host.VideoReceived += jpeg => _window?.ShowPeerVideo(jpeg);
        host.VideoStateReceived += on =>
        {
            if (on)
                Open("DeskWarp");
            _window?.SetPeerCamera(on);
        };
        host.Stopping.Register(() => host.Ui(Close));
    }

    /// <summary>Serves the host's chat, clipboard, voice and camera on this (the window's) thread until it is disposed.</summary>
    public static void Attach(SupportHost host) => _ = new HostMedia(host);

    private ChatForm Open(string title)
    {
        if (_window is null)
        {
            var window = _window = new ChatForm(title);
            window.SendRequested += _host.SendChat;
            _voice = new VoiceController(window, _host.SendVoice, _host.SendVoiceState, _host.Ui, () => null);
            _video = new VideoController(_host.SendVideo, _host.SendVideoState, message =>
            {
                window.ResetCamera();
                window.AppendSystem(message);
            });
            window.CameraToggled += _video.Enable;
        }
        if (!_window.Visible)
            _window.Show();
        return _window;
    }

    private void Close()
    {
        _clipboard.Dispose();
        _voice?.Dispose();
        _video?.Dispose();
        _window?.Dispose();
    }
}
