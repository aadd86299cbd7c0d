/*
 * Carries typed messages over one TCP stream. Send builds the whole frame first and writes it
 * under a lock, so frames from different threads never interleave, and a failed write closes the
 * link instead of throwing. ReceiveAsync reads the length prefix, then the body. It returns null
 * for a closed link and throws OperationCanceledException when the token is cancelled.
 */
using System.IO;
using System.Net.Sockets;

namespace RemoteDesktop.Core.Transport;

/// <summary>
/// One TCP connection to the support server carrying frames: a 4-byte little-endian length, a
/// type byte and the payload. Sends are serialized and never throw once the link is gone.
/// </summary>
public sealed partial class FrameLink : IDisposable
{
    /// <summary>
    /// 64 &lt;&lt; 20 is 67,108,864 bytes; a larger length prefix is rejected.
    /// </summary>
    private const int MaxFrame = 64 << 20;
    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly object _sendLock = new();
    private long _pending;
    private bool _closed;

    public FrameLink(TcpClient client)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
    }

    /// <summary>Bytes handed to Send and not yet written out.</summary>
    public long Backlog => Interlocked.Read(ref _pending);

    public long BytesReceived { get; private set; }

    public bool IsOpen => !_closed;

    public void Send(byte type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        // The prefix counts the type byte: a 10-byte payload gives prefix 11 and a 15-byte frame.
        BitConverter.GetBytes(payload.Length + 1).CopyTo(frame, 0);
        frame[4] = type;
        Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
        // Counted before taking the lock, so Backlog includes frames still waiting behind other
        // senders.
        Interlocked.Add(ref _pending, frame.Length);
        try
        {
            lock (_sendLock)
            {
                // After Close the frame is dropped silently.
                if (!_closed)
                    _stream.Write(frame, 0, frame.Length);
            }
        }
        catch
        {
            Close();
        }
        finally
        {
            Interlocked.Add(ref _pending, -frame.Length);
        }
    }

    /// <summary>The next frame, or null when the link has closed.</summary>
    public async Task<(byte Type, byte[] Payload)?> ReceiveAsync(CancellationToken ct)
    {
        // Cancelling closes the socket, which fails a pending read; the first catch turns that
        // into cancellation.
        using var _ = ct.Register(Close);
        try
        {
            var head = new byte[4];
            if (!await FillAsync(head).ConfigureAwait(false))
                return null;
            var length = BitConverter.ToInt32(head, 0);
            if (length < 1 || length > MaxFrame)
                throw new InvalidDataException("frame length " + length);
            var body = new byte[length];
            if (!await FillAsync(body).ConfigureAwait(false))
                return null;
            BytesReceived += 4 + length;
            var payload = new byte[length - 1];
            Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
            return (body[0], payload);
        }
        catch when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
        catch (Exception) when (_closed)
        {
            // Failures after Close, whoever closed, end the stream as null.
            return null;
        }
    }

    private async Task<bool> FillAsync(byte[] buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await _stream.ReadAsync(buffer, read, buffer.Length - read).ConfigureAwait(false);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    public void Close()
    {
        _closed = true;
        try { _client.Close(); }
        catch { }
    }

    public void Dispose() => Close();
}
