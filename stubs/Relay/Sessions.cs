using System.Collections.Concurrent;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace DeskWarp.Relay;

/// <summary>Remote sessions: hosts registered by ID and password, viewers paired with them, frames forwarded both ways.</summary>
internal sealed partial class RelayServer
{
    private sealed class HostEntry(FrameLink link, string password)
    {
        public readonly FrameLink Link = link;
        public readonly string Password = password;
        public readonly ConcurrentDictionary<int, FrameLink> Viewers = new();
    }

    private readonly ConcurrentDictionary<string, HostEntry> _hosts = new();
    private int _nextViewer;

    private partial async Task ServeSessionAsync(FrameLink link, byte type, byte[] payload)
    {
        using var r = new PayloadReader(payload);
        var (id, password) = (r.Text(), r.Text());
        if (type == HostRegister)
            await ServeHostAsync(link, id, new HostEntry(link, password));
        else if (type == ViewerConnect)
            await ServeViewerAsync(link, id, password);
    }

    private async Task ServeHostAsync(FrameLink link, string id, HostEntry host)
    {
        if (_hosts.TryGetValue(id, out var old))
            old.Link.Close();
        _hosts[id] = host;
        link.Send(Accepted, []);
        try
        {
            while (await link.ReceiveAsync(CancellationToken.None) is { } frame)
            {
                if (frame.Type == Reconnect)
                    foreach (var viewer in host.Viewers.Values)
                        viewer.Send(Reconnect, []);
                if (frame.Type != Envelope)
                    continue;
                var no = BitConverter.ToInt32(frame.Payload, 0);
                var inner = new byte[frame.Payload.Length - 5];
                Buffer.BlockCopy(frame.Payload, 5, inner, 0, inner.Length);
                foreach (var viewer in no == -1 ? host.Viewers.Values : host.Viewers.TryGetValue(no, out var one) ? [one] : [])
                    viewer.Send(frame.Payload[4], inner);
            }
        }
        finally
        {
            ((ICollection<KeyValuePair<string, HostEntry>>)_hosts).Remove(new(id, host));
            foreach (var viewer in host.Viewers.Values)
                viewer.Close();
        }
    }

    private async Task ServeViewerAsync(FrameLink link, string id, string password)
    {
        if (!_hosts.TryGetValue(id, out var host) || host.Password != password)
        {
            link.Send(Refused, new PayloadWriter().Text(host is null ? "UNKNOWN" : "PASSWORD").ToArray());
            return;
        }
        var no = Interlocked.Increment(ref _nextViewer);
        host.Viewers[no] = link;
        link.Send(Accepted, []);
        host.Link.Send(ViewerJoined, new PayloadWriter().Int(no).ToArray());
        try
        {
            while (await link.ReceiveAsync(CancellationToken.None) is { } frame)
            {
                var envelope = new byte[5 + frame.Payload.Length];
                BitConverter.GetBytes(no).CopyTo(envelope, 0);
                envelope[4] = frame.Type;
                Buffer.BlockCopy(frame.Payload, 0, envelope, 5, frame.Payload.Length);
                host.Link.Send(Envelope, envelope);
            }
        }
        finally
        {
            host.Viewers.TryRemove(no, out _);
            host.Link.Send(ViewerLeft, new PayloadWriter().Int(no).ToArray());
        }
    }
}
