/*
 * Carries chat, clipboard, voice and camera between the host's window layer and the viewers.
 * Incoming messages are decoded on the receive thread and handed to Ui, so handlers run on the
 * host's thread; voice is the exception. The outgoing Send* methods pass a null viewer, which Send
 * writes as viewer number -1. HandleMedia is third in Dispatch's chain and returns false for any
 * type it does not own.
 */
using System.IO;
using RemoteDesktop.Core.Protocol;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.App;

/// <summary>
/// Chat, clipboard, voice and camera of the host. The window layer shows and plays what arrives:
/// every event but VoiceReceived is raised on the host's UI thread.
/// </summary>
public sealed partial class SupportHost
{
    /// <summary>The operator's name and line.</summary>
    public event Action<string, string>? ChatReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<byte[]>? ClipboardImageReceived;
    public event Action<string[]>? ClipboardFilesReceived;
    public event Action<byte[]>? VoiceReceived;
    public event Action<bool>? VoiceStateReceived;
    public event Action<byte[]>? VideoReceived;
    public event Action<bool>? VideoStateReceived;

    /// <summary>Cancelled when the host is disposed.</summary>
    public CancellationToken Stopping => _stop.Token;

    /// <summary>
    /// Returning false for unowned types lets Dispatch go on to HandleRecording.
    /// </summary>
    private partial bool HandleMedia(Viewer viewer, byte type, byte[] payload)
    {
        using var r = new PayloadReader(payload);
        switch (type)
        {
            case SessionChat:
                var text = r.Text();
                // Values are read into locals before posting. The reader is disposed when this
                // method returns, while the posted action runs later.
                Ui(() => ChatReceived?.Invoke(viewer.Name, text));
                break;
            case ClipboardText:
                var copied = r.Text();
                Ui(() => ClipboardReceived?.Invoke(copied));
                break;
            case ClipboardImage:
                var png = r.Bytes();
                Ui(() => ClipboardImageReceived?.Invoke(png));
                break;
            case SetClipboardFiles:
                // The count comes first, followed by that many paths.
                var paths = new string[r.Int()];
                for (var i = 0; i < paths.Length; i++)
                    paths[i] = r.Text();
                Ui(() =>
                {
                    ClipboardFilesReceived?.Invoke(paths);
                    // The acknowledgement is sent from the UI thread after the handlers have run,
                    // so the viewer hears back only once the clipboard event has been handled.
                    Send(viewer, ClipboardFilesSet, []);
                });
                break;
            case SessionVoice:
                // Voice packets are raised directly on the receive thread with the whole,
                // undecoded payload.
                VoiceReceived?.Invoke(payload);
                break;
            case SessionVoiceState:
                var voice = r.Bool();
                Ui(() => VoiceStateReceived?.Invoke(voice));
                break;
            case SessionVideo:
                // Camera frames are passed on as the whole payload, without parsing.
                Ui(() => VideoReceived?.Invoke(payload));
                break;
            case SessionVideoState:
                var video = r.Bool();
                Ui(() => VideoStateReceived?.Invoke(video));
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// When any viewer leaves, both voice and camera are reported as off.
    /// </summary>
    partial void OnViewerLeftMedia(Viewer viewer) => Ui(() =>
    {
        VoiceStateReceived?.Invoke(false);
        VideoStateReceived?.Invoke(false);
    });

    public void SendChat(string text) => Send(null, SessionChat, W().Text(text).ToArray());
    public void SendClipboard(string text) => Send(null, ClipboardText, W().Text(text).ToArray());
    public void SendClipboardImage(byte[] png) => Send(null, ClipboardImage, W().Bytes(png).ToArray());

    /// <summary>Offers the viewers files copied here; they fetch them with file requests.</summary>
    public void SendClipboardFiles(string[] paths)
    {
        var w = W().Int(paths.Length);
        foreach (var path in paths)
        {
            // The folder check comes first because FileInfo.Length throws for a directory, so
            // folders report a size of 0.
            var folder = Directory.Exists(path);
            var file = new FileInfo(path);
            // The fields follow the order of a ListRequest entry (name, full path, folder flag,
            // size, modified ticks), so the viewer can fetch these items with ordinary file
            // requests.
            w.Text(file.Name).Text(path).Bool(folder).Long(folder ? 0 : file.Length).Long(file.LastWriteTimeUtc.Ticks);
        }
        Send(null, ClipboardFiles, w.ToArray());
    }

    /// <summary>
    /// Voice and camera packets go out exactly as given, without a writer.
    /// </summary>
    public void SendVoice(byte[] packet) => Send(null, SessionVoice, packet);
    public void SendVoiceState(bool on) => Send(null, SessionVoiceState, W().Bool(on).ToArray());
    public void SendVideo(byte[] jpeg) => Send(null, SessionVideo, jpeg);
    public void SendVideoState(bool on) => Send(null, SessionVideoState, W().Bool(on).ToArray());
}
