/*
 * Connects an operator to a host through the support server, then turns the host's messages into
 * screen updates and events and sends the operator's input back. ConnectAsync does the handshake
 * and returns an instance only when the host is accepted. RunAsync then reads frames until the
 * link closes, offering each to the core, file and media handlers in turn. Screen is shared with
 * ViewerClientGdi under FrameLock: every replace, draw, copy or dispose of the bitmap holds that
 * lock. All events are raised from inside the receive loop.
 */
using System.Drawing.Drawing2D;
using System.IO;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.Session;

/// <summary>The operator's side of one remote-support connection.</summary>
public sealed partial class ViewerClient
{
    /// <summary>
    /// The only connection. Every send and receive goes through it, and RunAsync disposes it when
    /// its loop ends.
    /// </summary>
    private readonly FrameLink _link;
    internal readonly object FrameLock = new();
    /// <summary>
    /// The composed remote screen. It is replaced on each size change and is null before the first
    /// ScreenInfo and after DisposeAsync.
    /// </summary>
    internal Bitmap? Screen;
    /// <summary>
    /// Set by a Bye from either side, so RunAsync ends without throwing.
    /// </summary>
    private bool _goodbye;

    public event Action<Rectangle>? FrameUpdated;
    public event Action<Size>? ScreenResized;
    public event Action<bool, bool>? PermissionsChanged;
    public event Action<string>? NoticeReceived;
    public event Action<bool, string, bool>? InputBlockedChanged;
    public event Action<string>? Diagnostic;
    public event Action<string?>? Disconnected;
    public event Action<string[]>? CoOperatorsChanged;
    public event Action<MonitorSelection>? MonitorsChanged;
    public event Action<RateState>? RateChanged;
    public event Action<string>? RestartFailed;
    public event Action<Version>? PeerVersionReceived;
    public event Action? UpdateSuggestedByPeer;

    private ViewerClient(FrameLink link) => _link = link;

    public Size ScreenSize { get; private set; }
    public long BytesReceived => _link.BytesReceived;
    /// <summary>
    /// Set by a Reconnect message; RunAsync then ends quietly when the link closes.
    /// </summary>
    public bool ShouldReconnect { get; private set; }
    public bool RemoteElevated { get; private set; }
    public bool RemotePermanentInstall { get; private set; }
    public bool RemoteAllowsRun { get; private set; }
    public Version? PeerVersion { get; private set; }
    /// <summary>False once the link has ended, closed by either side.</summary>
    public bool IsOpen => _link.IsOpen;

    /// <summary>Reaches the support server and asks for the host registered under the ID; a refusal throws with its reason.</summary>
    public static async Task<ViewerClient> ConnectAsync(string relayUrl, string sessionId, string password, CancellationToken ct)
    {
        var link = await FrameLink.ConnectAsync(relayUrl, ct).ConfigureAwait(false);
        // The payload is the session ID then the password. Only the first reply decides the
        // result.
        link.Send(ViewerConnect, new PayloadWriter().Text(sessionId).Text(password).ToArray());
        var reply = await link.ReceiveAsync(ct).ConfigureAwait(false);
        if (reply is { Type: Accepted })
            return new ViewerClient(link);
        // Any reply but Accepted, including a closed link, closes the connection before throwing,
        // so no half-open client escapes.
        link.Close();
        // Only Refused carries a code. A null reply gives an empty code, which falls to the
        // connection-lost text.
        var code = reply is { Type: Refused } refused ? new PayloadReader(refused.Payload).Text() : "";
        throw new IOException(code switch
        {
            "PASSWORD" => Texts.ConnectRefusedPassword,
            "UNKNOWN" => Texts.ConnectRefusedUnknown,
            _ => Texts.ConnectionLost(code)
        });
    }

    private void Send(byte type, byte[] payload) => _link.Send(type, payload);

    private static PayloadWriter W() => new();

    public async Task RunAsync(CancellationToken ct)
    {
        using var _ = _link;
        while (await _link.ReceiveAsync(ct).ConfigureAwait(false) is { } frame)
        {
            // Each handler returns false for types it does not know, so a type falls through core,
            // files and media in that order. The media handler's result is ignored.
            if (!HandleCore(frame.Type, frame.Payload) && !HandleFiles(frame.Type, frame.Payload))
                HandleMedia(frame.Type, frame.Payload);
        }
        // Cancellation is checked before the end-of-link test, so cancelling reports cancellation
        // rather than an IOException.
        ct.ThrowIfCancellationRequested();
        if (!_goodbye && !ShouldReconnect)
            throw new IOException(Texts.ConnectionClosedByPeer);
    }

    private bool HandleCore(byte type, byte[] payload)
    {
        using var r = new PayloadReader(payload);
        switch (type)
        {
            case ScreenInfo:
                // The raw payload is recorded before parsing.
                Recorder?.Write(type, payload);
                var size = new Size(r.Int(), r.Int());
                // An unchanged size keeps the current bitmap and its contents, and raises no
                // ScreenResized.
                if (size == ScreenSize)
                    break;
                lock (FrameLock)
                {
                    Screen?.Dispose();
                    Screen = new Bitmap(size.Width, size.Height);
                    ScreenSize = size;
                }
                ScreenResized?.Invoke(size);
                break;
            case Frame:
                Recorder?.Write(type, payload);
                // The ack goes out before decoding, even when there is no bitmap yet.
                Send(FrameAck, []);
                var dirty = Rectangle.Empty;
                lock (FrameLock)
                {
                    // Without a bitmap this break leaves the switch: the rectangles stay unread
                    // and FrameUpdated is not raised.
                    if (Screen is null)
                        break;
                    using var g = Graphics.FromImage(Screen);
                    // Layout: a count, then for each rectangle x, y, width, height and a JPEG
                    // drawn into that area.
                    for (var count = r.Int(); count > 0; count--)
                    {
                        var rect = new Rectangle(r.Int(), r.Int(), r.Int(), r.Int());
                        var jpeg = r.Bytes();
                        JpegCodec.DrawInto(jpeg, 0, jpeg.Length, g, rect);
                        // dirty becomes the bounding box of all rectangles: (0,0,10,10) and
                        // (20,0,10,10) give (0,0,30,10). A count of zero leaves it Empty, and
                        // Empty is still raised.
                        dirty = dirty.IsEmpty ? rect : Rectangle.Union(dirty, rect);
                    }
                }
                FrameUpdated?.Invoke(dirty);
                break;
            case Hello:
                // An unparsable version becomes Capabilities.Unknown, so PeerVersion is set after
                // every Hello.
                var version = Version.TryParse(r.Text(), out var v) ? v : Capabilities.Unknown;
                (RemoteElevated, RemotePermanentInstall, RemoteAllowsRun) = (r.Bool(), r.Bool(), r.Bool());
                PeerVersion = version;
                PeerVersionReceived?.Invoke(version);
                break;
            case Permissions:
                PermissionsChanged?.Invoke(r.Bool(), r.Bool());
                break;
            case Monitors:
                var monitors = new List<MonitorInfo>();
                for (var n = r.Int(); n > 0; n--)
                    monitors.Add(new MonitorInfo(r.Int(), new Size(r.Int(), r.Int()), r.Bool()));
                // The int after the list is read last and passed to MonitorSelection with it.
                MonitorsChanged?.Invoke(new MonitorSelection(monitors, r.Int()));
                break;
            case Rate:
                RateChanged?.Invoke(new RateState(r.Int(), r.Int()));
                break;
            case InputBlocked:
                InputBlockedChanged?.Invoke(r.Bool(), r.Text(), r.Bool());
                break;
            case Notice:
                NoticeReceived?.Invoke(r.Text());
                break;
            case MessageType.Diagnostic:
                Diagnostic?.Invoke(r.Text());
                break;
            case CoOperators:
                var names = new string[r.Int()];
                for (var i = 0; i < names.Length; i++)
                    names[i] = r.Text();
                CoOperatorsChanged?.Invoke(names);
                break;
            case MessageType.RestartFailed:
                RestartFailed?.Invoke(r.Text());
                break;
            case UpdateSuggested:
                UpdateSuggestedByPeer?.Invoke();
                break;
            case Reconnect:
                ShouldReconnect = true;
                break;
            case Bye:
                _goodbye = true;
                // The reason text is optional; an empty payload reports null.
                Disconnected?.Invoke(r.AtEnd ? null : r.Text());
                break;
            default:
                return false;
        }
        return true;
    }

    public Task DisconnectAsync()
    {
        // Set first so that RunAsync, whose receive ends when the link closes, finishes without
        // throwing.
        _goodbye = true;
        Send(Bye, []);
        _link.Close();
        return Task.CompletedTask;
    }

    public Task DisposeAsync()
    {
        // Screen is nulled under the lock, so a frame or paint still waiting on the lock finds
        // null and skips the freed bitmap.
        _link.Close();
        lock (FrameLock)
        {
            Screen?.Dispose();
            Screen = null;
        }
        return Task.CompletedTask;
    }

    public void SendIdentity(string operatorName) => Send(Identity, W().Text(operatorName).Text(Branding.Version).ToArray());
    public void SetQuality(int quality) => Send(Quality, W().Int(quality).ToArray());
    public void RequestKeyFrame() => Send(KeyFrame, []);
    public void SelectMonitor(int index) => Send(MessageType.SelectMonitor, W().Int(index).ToArray());

    public void SendMouse(MouseAction action, MouseButton button, Point position, int delta = 0) =>
        Send(Mouse, W().Byte((byte)action).Byte((byte)button).Int(position.X).Int(position.Y).Int(delta).ToArray());

    public void SendKey(ushort vk, bool down, bool extended) => Send(Key, W().Int(vk).Bool(down).Bool(extended).ToArray());
    public void RequestElevation() => Send(Elevate, []);
    public void RequestRestart() => Send(Restart, []);

    private partial bool HandleFiles(byte type, byte[] payload);
    private partial bool HandleMedia(byte type, byte[] payload);
}

public static class ViewerClientGdi
{
    /// <summary>Draws the remote screen into target: nearest-neighbour when fast, interpolated when smooth.</summary>
    public static void Render(ViewerClient client, Graphics g, Rectangle target, bool hq)
    {
        // The whole draw holds FrameLock, so frame decoding waits until painting finishes.
        lock (client.FrameLock)
        {
            if (client.Screen is null)
                return;
            g.InterpolationMode = hq ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = hq ? PixelOffsetMode.HighQuality : PixelOffsetMode.Half;
            g.DrawImage(client.Screen, target);
        }
    }

    public static Bitmap? CloneScreen(ViewerClient client)
    {
        lock (client.FrameLock)
            return client.Screen is null ? null : new Bitmap(client.Screen);
    }
}
