using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.App.Ui.Chat;

/// <summary>
/// Talking in a support session: while the chat window's microphone switch is on, 20 ms frames of
/// 16 kHz PCM go to the other side; what the other side says is played on the speaker.
/// </summary>
internal sealed class VoiceController : IDisposable
{
    private const int SampleRate = 16000;
    private readonly ChatForm _window;
    private readonly Action<bool> _sendVoiceState;
    private readonly Action<Action> _ui;
    private readonly Microphone _microphone = new(SampleRate);
    private readonly Speaker _speaker = new(SampleRate);

    public VoiceController(ChatForm window, Action<byte[]> sendVoice, Action<bool> sendVoiceState, Action<Action> ui,
        Func<Version?> peerVersion)
    {
        _window = window;
        _sendVoiceState = sendVoiceState;
        _ui = ui;
        _microphone.Frame += pcm =>
        {
            var packet = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, packet, 0, packet.Length);
            sendVoice(packet);
        };
        window.VoiceToggled += Enable;
    }

    private void Enable(bool on)
    {
        if (on)
            _microphone.Start();
        else
            _microphone.Stop();
        _sendVoiceState(on);
    }

    /// <summary>Plays a packet of the other side; called on the network thread.</summary>
    public void Receive(byte[] packet)
    {
        var pcm = new short[packet.Length / 2];
        Buffer.BlockCopy(packet, 0, pcm, 0, pcm.Length * 2);
        _speaker.Play(pcm);
    }

    public void PeerVoice(bool enabled) => _ui(() => _window.SetPeerVoice(enabled));

    public void Dispose()
    {
        _window.VoiceToggled -= Enable;
        _microphone.Dispose();
        _speaker.Dispose();
    }
}
