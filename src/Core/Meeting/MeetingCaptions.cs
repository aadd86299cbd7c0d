using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Meeting;

/// <summary>The captioning service, reached through the support server: members send what they say,
/// and everyone's lines come back recognised and translated there.</summary>
public sealed class CaptionClient(string relayUrl)
{
    private FrameLink? _link;

    public string RelayUrl { get; } = relayUrl;

    /// <summary>Joins the meeting's captions and reports lines and refusals until the link closes.</summary>
    public async Task RunAsync(string meetingId, int slot, Action<int, string> shown, Action<string> problem, CancellationToken token)
    {
        using var link = await FrameLink.ConnectAsync(RelayUrl, token);
        link.Send(MessageType.CaptionJoin, new PayloadWriter().Text(meetingId).Int(slot).ToArray());
        _link = link;
        try
        {
            while (await link.ReceiveAsync(token) is { } frame)
            {
                using var reader = new PayloadReader(frame.Payload);
                if (frame.Type == MessageType.CaptionText)
                    shown(reader.Int(), reader.Text());
                else if (frame.Type == MessageType.CaptionRefused)
                    problem(reader.Text());
            }
        }
        finally
        {
            Interlocked.CompareExchange(ref _link, null, link);
        }
    }

    /// <summary>Speech to recognise in the spoken language; lines come back in the read one ("" = as spoken).</summary>
    public void Send(short[] pcm, string spoken, string read)
    {
        var data = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, data, 0, data.Length);
        _link?.Send(MessageType.CaptionAudio, new PayloadWriter().Text(spoken).Text(read).Bytes(data).ToArray());
    }
}

/// <summary>While the room has captions on, sends this member's speech in two-second pieces and
/// shows the lines that come back.</summary>
public sealed class MeetingCaptions : IAsyncDisposable
{
    private const int PieceSamples = MeetingAudio.SampleRate * 2;
    private readonly MeetingSession _session;
    private readonly CaptionClient _client;
    private readonly Func<string> _spoken;
    private readonly Func<string> _read;
    private readonly List<short> _buffer = [];
    private CancellationTokenSource? _running;
    private Task _run = Task.CompletedTask;

    public MeetingCaptions(MeetingSession session, CaptionClient client, Func<string> spokenLanguage, Func<string> readLanguage)
    {
        (_session, _client, _spoken, _read) = (session, client, spokenLanguage, readLanguage);
        session.CaptionsChanged += OnCaptionsChanged;
        OnCaptionsChanged();
    }

    public event Action<int, string>? Shown;
    /// <summary>A problem code: "quota", or any other for a failing service.</summary>
    public event Action<string>? Problem;

    public void OnMicrophoneFrame(short[] pcm)
    {
        short[] piece;
        lock (_buffer)
        {
            if (_running is null)
                return;
            _buffer.AddRange(pcm);
            if (_buffer.Count < PieceSamples)
                return;
            piece = [.. _buffer];
            _buffer.Clear();
        }
        _client.Send(piece, _spoken(), _read());
    }

    /// <summary>Drops speech not yet sent.</summary>
    public void Discard()
    {
        lock (_buffer)
            _buffer.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        _session.CaptionsChanged -= OnCaptionsChanged;
        lock (_buffer)
            _running?.Cancel();
        await _run;
    }

    private void OnCaptionsChanged()
    {
        lock (_buffer)
        {
            if (_session.CaptionsOn == (_running is not null))
                return;
            _buffer.Clear();
            _running?.Cancel();
            _running = _session.CaptionsOn ? new CancellationTokenSource() : null;
            if (_running is { } running)
                _run = RunAsync(running.Token);
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            await _client.RunAsync(_session.MeetingId, _session.MySlot, (slot, text) => Shown?.Invoke(slot, text),
                                   code => Problem?.Invoke(code), token);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            Problem?.Invoke("error");
        }
    }
}
