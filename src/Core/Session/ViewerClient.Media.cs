using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Protocol;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.Protocol
{
    public static partial class MessageType
    {
        // Both ways: a chat line (Text), copied text (Text), a copied image (Bytes, PNG).
        public const byte SessionChat = 80;
        public const byte ClipboardText = 81;
        public const byte ClipboardImage = 82;
        // Host to viewer: Int count, then per entry Text name, Text full path, Bool folder, Long size, Long modified ticks (UTC).
        public const byte ClipboardFiles = 83;
        // Viewer to host: Int count, Text host paths; the host answers ClipboardFilesSet once they are on its clipboard.
        public const byte SetClipboardFiles = 84;
        public const byte ClipboardFilesSet = 85;
        // Both ways: 20 ms of 16 kHz 16-bit mono PCM as the whole payload, microphone on (Bool), a camera JPEG as the whole payload, camera on (Bool).
        public const byte SessionVoice = 86;
        public const byte SessionVoiceState = 87;
        public const byte SessionVideo = 88;
        public const byte SessionVideoState = 89;
    }
}

namespace RemoteDesktop.Core.Session
{
    public sealed partial class ViewerClient
    {
        public sealed record RemoteClipboardFiles(FileEntry[] Entries);

        private TaskCompletionSource<bool>? _clipboardFilesSet;

        public event Action<string>? ChatReceived;
        public event Action<string>? ClipboardReceived;
        public event Action<byte[]>? ClipboardImageReceived;
        public event Action<RemoteClipboardFiles>? RemoteFilesCopied;
        public event Action<byte[]>? VoiceReceived;
        public event Action<bool>? VoiceStateReceived;
        public event Action<byte[]>? VideoReceived;
        public event Action<bool>? VideoStateReceived;

        private partial bool HandleMedia(byte type, byte[] payload)
        {
            using var r = new PayloadReader(payload);
            switch (type)
            {
                case SessionChat:
                    ChatReceived?.Invoke(r.Text());
                    break;
                case ClipboardText:
                    ClipboardReceived?.Invoke(r.Text());
                    break;
                case ClipboardImage:
                    ClipboardImageReceived?.Invoke(r.Bytes());
                    break;
                case ClipboardFiles:
                    var entries = new FileEntry[r.Int()];
                    for (var i = 0; i < entries.Length; i++)
                        entries[i] = new FileEntry(r.Text(), r.Text(), r.Bool(), r.Long(), new DateTime(r.Long(), DateTimeKind.Utc));
                    RemoteFilesCopied?.Invoke(new RemoteClipboardFiles(entries));
                    break;
                case ClipboardFilesSet:
                    _clipboardFilesSet?.TrySetResult(true);
                    break;
                case SessionVoice:
                    VoiceReceived?.Invoke(payload);
                    break;
                case SessionVoiceState:
                    VoiceStateReceived?.Invoke(r.Bool());
                    break;
                case SessionVideo:
                    VideoReceived?.Invoke(payload);
                    break;
                case SessionVideoState:
                    VideoStateReceived?.Invoke(r.Bool());
                    break;
                default:
                    return false;
            }
            return true;
        }

        public void SendChat(string text) => Send(SessionChat, W().Text(text).ToArray());
        public void SendClipboard(string text) => Send(ClipboardText, W().Text(text).ToArray());
        public void SendClipboardImage(byte[] png) => Send(ClipboardImage, W().Bytes(png).ToArray());

        /// <summary>Puts files already uploaded to the host on its clipboard and waits until they are there.</summary>
        public async Task SetRemoteClipboardFilesAsync(string[] remotePaths, CancellationToken ct)
        {
            var done = _clipboardFilesSet = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var w = W().Int(remotePaths.Length);
            foreach (var path in remotePaths)
                w.Text(path);
            Send(SetClipboardFiles, w.ToArray());
            using (ct.Register(() => done.TrySetCanceled()))
                await done.Task.ConfigureAwait(false);
        }

        public void SendVoice(byte[] packet) => Send(SessionVoice, packet);
        public void SendVoiceState(bool on) => Send(SessionVoiceState, W().Bool(on).ToArray());
        public void SendVideo(byte[] jpeg) => Send(SessionVideo, jpeg);
        public void SendVideoState(bool on) => Send(SessionVideoState, W().Bool(on).ToArray());
    }
}
