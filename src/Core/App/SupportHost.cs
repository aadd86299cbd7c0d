/*
 * Keeps the customer's machine registered on the relay and serves each viewer the relay reports.
 * RunAsync connects and registers with the session id and password. After Accepted it feeds every
 * frame to Dispatch; on any drop it removes all viewers and retries after 3 seconds. Dispatch
 * unwraps per-viewer envelopes and offers them in turn to HandleCore, HandleFiles, HandleMedia and
 * HandleRecording. Each joined viewer gets its own StreamAsync loop, which captures the chosen
 * monitor, sends only changed tiles and slows down while frames go unacknowledged.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace RemoteDesktop.Core.App;

/// <summary>
/// The customer's side of remote support: registers this machine on the support server under its
/// ID and password and serves each viewer the screen, input and the rest.
/// </summary>
public sealed partial class SupportHost : IDisposable
{
    /// <summary>
    /// Tiles are 128×128 pixels, so a 1920×1080 screen makes 15 columns by 9 rows.
    /// </summary>
    private const int Tile = 128;
    /// <summary>
    /// Pause in milliseconds between capture rounds, indexed by Viewer.Level. Level 0 waits 80 ms
    /// and level 3 waits 800 ms.
    /// </summary>
    private static readonly int[] RateDelays = [80, 200, 400, 800];

    private readonly AppConfig _config;
    private readonly bool _permanentInstall;
    private readonly bool _elevated;
    /// <summary>
    /// Captured on the constructing thread. It is null when the host is built off a UI thread, and
    /// Ui then runs actions inline.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<int, Viewer> _viewers = new();
    /// <summary>
    /// Set only after the relay accepts the registration and cleared on disconnect, so Send drops
    /// messages while offline.
    /// </summary>
    private FrameLink? _link;
    /// <summary>
    /// Counts captures in progress across all viewers; Dispose waits for it to reach zero.
    /// </summary>
    private int _capturing;

    /// <summary>Restarts this program; returns null when it is under way, else the reason it cannot.</summary>
    public Func<string?>? Restart { get; set; }

    /// <summary>Starts an elevated copy; returns null when it is under way, else the reason it cannot.</summary>
    public Func<string?>? Elevate { get; set; }

    public SupportHost(AppConfig config, bool permanentInstall, bool elevated)
    {
        _config = config;
        _permanentInstall = permanentInstall;
        _elevated = elevated;
        // The connection loop starts at once on the pool, and the constructor does not wait for
        // it.
        _ = Task.Run(RunAsync);
    }

    internal sealed class Viewer(int no)
    {
        public readonly int No = no;
        public string Name = "";
        public Version? Version;
        /// <summary>
        /// JPEG quality for this viewer's tiles, changed by the Quality message.
        /// </summary>
        public volatile int Quality = 65;
        public volatile int Monitor;
        /// <summary>
        /// When set, the next frame sends every tile regardless of hashes. It starts as true so the
        /// first frame is complete.
        /// </summary>
        public volatile bool KeyFrame = true;
        /// <summary>
        /// Frames sent but not yet acknowledged. A count of 3 or more pauses sending and raises
        /// Level.
        /// </summary>
        public int Unacked;
        public int Level;
        /// <summary>
        /// Counts rounds with nothing outstanding since the last backlog or step down; ten such
        /// rounds lower Level by one.
        /// </summary>
        public int Calm;
        public Size Size;
        /// <summary>
        /// Per-tile hashes of the last screen sent, compared against each new capture.
        /// </summary>
        public int[]? Hashes;
        public readonly CancellationTokenSource Stop = new();
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var link = await FrameLink.ConnectAsync(_config.RelayUrl, _stop.Token);
                // Registration comes first, and only an Accepted reply to it lets the loop start
                // dispatching.
                link.Send(HostRegister, new PayloadWriter().Text(_config.SessionId).Text(_config.Password).ToArray());
                if (await link.ReceiveAsync(_stop.Token) is { Type: Accepted })
                {
                    _link = link;
                    // A null result from ReceiveAsync means the connection closed and ends the
                    // loop.
                    while (await link.ReceiveAsync(_stop.Token) is { } frame)
                        Dispatch(frame.Type, frame.Payload);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation means the host is disposing, so the loop does not retry.
                break;
            }
            catch
            { }
            // Cleared first so that messages sent while viewers are removed are dropped instead of
            // going to the closed link.
            _link = null;
            // Viewers belong to one relay connection. After a drop all of them are removed, which
            // also stops their streaming loops.
            foreach (var viewer in _viewers.Values)
                Leave(viewer.No);
            try { await Task.Delay(3000, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Dispatch(byte type, byte[] payload)
    {
        using var r = new PayloadReader(payload);
        // Every relay frame starts with a 4-byte viewer number.
        var no = r.Int();
        if (type == ViewerJoined)
            Join(new Viewer(no));
        else if (type == ViewerLeft)
            Leave(no);
        else if (type == Envelope && _viewers.TryGetValue(no, out var viewer))
        {
            // For an Envelope, the type byte follows the number, and the inner payload is
            // everything after those 5 bytes. A 12-byte payload, for example, leaves 7.
            var inner = r.Byte();
            var rest = new byte[payload.Length - 5];
            Buffer.BlockCopy(payload, 5, rest, 0, rest.Length);
            // Each handler returns false for types it does not own, so this order decides who sees
            // a message first. HandleRecording ignores anything still unclaimed.
            if (!HandleCore(viewer, inner, rest) && !HandleFiles(viewer, inner, rest) && !HandleMedia(viewer, inner, rest))
                HandleRecording(viewer, inner, rest);
        }
    }

    internal void Send(Viewer? viewer, byte type, byte[] payload)
    {
        var envelope = new byte[5 + payload.Length];
        // The viewer number goes first, or -1 when no viewer is given, written in machine byte
        // order by BitConverter.
        BitConverter.GetBytes(viewer?.No ?? -1).CopyTo(envelope, 0);
        envelope[4] = type;
        Buffer.BlockCopy(payload, 0, envelope, 5, payload.Length);
        // With no accepted link, the message is dropped without an error.
        _link?.Send(Envelope, envelope);
    }

    private static PayloadWriter W() => new();

    /// <summary>Posts work to the thread that created the host (the window's), or runs it here.</summary>
    internal void Ui(Action action)
    {
        if (_ui is null)
            action();
        else
            _ui.Post(_ => action(), null);
    }

    private void Join(Viewer viewer)
    {
        // The viewer is registered before the greeting, so replies to its first requests find it
        // in _viewers.
        _viewers[viewer.No] = viewer;
        // The greeting gives the host version and three flags: running elevated, permanently
        // installed, and running sent files allowed.
        Send(viewer, Hello, W().Text(Branding.Version).Bool(_elevated).Bool(_permanentInstall).Bool(_config.AllowRun).ToArray());
        Send(viewer, Permissions, W().Bool(_config.AllowInput).Bool(_config.AllowFiles).ToArray());
        SendMonitors(viewer);
        // The viewer starts with input not blocked and an empty window name.
        Send(viewer, InputBlocked, W().Bool(false).Text("").Bool(false).ToArray());
        // Each viewer streams on its own loop until its Stop token is cancelled.
        _ = Task.Run(() => StreamAsync(viewer));
    }

    private void Leave(int no)
    {
        // A second Leave for the same number does nothing.
        if (!_viewers.TryRemove(no, out var viewer))
            return;
        // Cancelling Stop ends the streaming loop, linked downloads and registered upload
        // cleanups.
        viewer.Stop.Cancel();
        OnViewerLeftMedia(viewer);
        BroadcastOperators();
    }

    private void SendMonitors(Viewer viewer)
    {
        var monitors = ScreenCapture.Monitors();
        var w = W().Int(monitors.Count);
        foreach (var m in monitors)
            w.Int(m.Index).Int(m.Size.Width).Int(m.Size.Height).Bool(m.Primary);
        // The viewer's current monitor index follows the list, so the viewer can mark the
        // selection.
        Send(viewer, Monitors, w.Int(viewer.Monitor).ToArray());
    }

    private void BroadcastOperators()
    {
        foreach (var viewer in _viewers.Values)
        {
            // Each viewer gets the names of the others that have sent Identity. With A named and B
            // unnamed, B receives A's name and A receives an empty list.
            var others = _viewers.Values.Where(v => v != viewer && v.Name.Length > 0).Select(v => v.Name).ToList();
            var w = W().Int(others.Count);
            others.ForEach(n => w.Text(n));
            Send(viewer, CoOperators, w.ToArray());
        }
    }

    private bool HandleCore(Viewer viewer, byte type, byte[] payload)
    {
        using var r = new PayloadReader(payload);
        switch (type)
        {
            case Identity:
                viewer.Name = r.Text();
                if (Version.TryParse(r.Text(), out var version))
                    viewer.Version = version;
                // UpdateSuggested is sent only when both versions parse and the viewer's version
                // is older.
                if (Version.TryParse(Branding.Version, out var own) && viewer.Version is { } seen && seen < own)
                    Send(viewer, UpdateSuggested, []);
                BroadcastOperators();
                break;
            case Quality:
                // A new quality, like a new monitor, forces a key frame so the whole screen is
                // encoded with the new setting.
                viewer.Quality = r.Int();
                viewer.KeyFrame = true;
                break;
            case KeyFrame:
                viewer.KeyFrame = true;
                break;
            case SelectMonitor:
                viewer.Monitor = r.Int();
                viewer.KeyFrame = true;
                // Sending the monitor list again confirms the selection to the viewer.
                SendMonitors(viewer);
                break;
            case FrameAck:
                // Each acknowledgement frees room for another frame; StreamAsync sends while fewer
                // than 3 are outstanding.
                Interlocked.Decrement(ref viewer.Unacked);
                break;
            case Mouse:
                if (_config.AllowInput)
                {
                    // The fields arrive as action byte, button byte, x, y and a final int that is
                    // passed to InputInjector.
                    var (action, button) = ((MouseAction)r.Byte(), (MouseButton)r.Byte());
                    var area = ScreenCapture.Bounds(viewer.Monitor);
                    // Monitor-relative coordinates are shifted by the monitor's origin, so (10,
                    // 20) on a monitor at (1920, 0) becomes (1930, 20).
                    var point = new Point(area.X + r.Int(), area.Y + r.Int());
                    InputInjector.Mouse(action, button, point, r.Int());
                }
                break;
            case Key:
                if (_config.AllowInput)
                    InputInjector.Key((ushort)r.Int(), r.Bool(), r.Bool());
                break;
            case MessageType.Restart:
                // The reason is chosen in order: view-only first, then a missing Restart handler,
                // otherwise the handler's own answer. Null means the restart is under way.
                var refused = !_config.AllowInput ? Texts.ViewOnlyNotice.Trim() : Restart is null ? Texts.RestartUnavailable : Restart();
                if (refused is null)
                    _link?.Send(Reconnect, []);
                else
                    Send(viewer, RestartFailed, W().Text(refused).ToArray());
                break;
            case MessageType.Elevate:
                // An already elevated host and a missing handler are refused with the same text.
                var problem = _elevated || Elevate is null ? Texts.HostAlreadyElevated : Elevate();
                if (problem is null)
                    _link?.Send(Reconnect, []);
                else
                    Send(viewer, Notice, W().Text(problem).ToArray());
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>Sends the viewer the tiles of its screen that changed, slowing down while it lags.</summary>
    private async Task StreamAsync(Viewer viewer)
    {
        while (!viewer.Stop.IsCancellationRequested)
        {
            try
            {
                // Counted before the check, so Dispose cannot see zero while a capture is
                // starting.
                Interlocked.Increment(ref _capturing);
                try
                {
                    // While 3 frames are unacknowledged, the round captures nothing and only
                    // adjusts the rate.
                    if (viewer.Unacked < 3 && !_stop.IsCancellationRequested)
                        SendChanges(viewer);
                }
                finally
                {
                    Interlocked.Decrement(ref _capturing);
                }
                AdjustRate(viewer);
                // The pause uses the level just adjusted, so a backlog lengthens the very next
                // wait.
                await Task.Delay(RateDelays[viewer.Level], viewer.Stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any other failure, such as a capture error, pauses for a second and retries
                // instead of ending the viewer's stream.
                try { await Task.Delay(1000, viewer.Stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private void AdjustRate(Viewer viewer)
    {
        var level = viewer.Level;
        // A backlog of 3 raises the level one step, up to 3. Ten rounds with nothing outstanding
        // lower it one step. Counts of 1 or 2 neither add to Calm nor reset it.
        if (viewer.Unacked >= 3)
        {
            viewer.Calm = 0;
            level = Math.Min(level + 1, RateDelays.Length - 1);
        }
        else if (viewer.Unacked == 0 && ++viewer.Calm >= 10)
        {
            viewer.Calm = 0;
            level = Math.Max(level - 1, 0);
        }
        if (level == viewer.Level)
            return;
        viewer.Level = level;
        viewer.KeyFrame = true;
        // A level change forces a key frame and tells the viewer the level and the tile scale: 1
        // for levels 0 and 1, 2 from level 2.
        Send(viewer, Rate, W().Int(level).Int(level >= 2 ? 2 : 1).ToArray());
    }

    private void SendChanges(Viewer viewer)
    {
        var area = ScreenCapture.Bounds(viewer.Monitor);
        using var shot = ScreenCapture.Capture(area);
        // Ceiling division: 1080 pixels make 9 rows, and the last row is only 56 pixels high.
        var columns = (area.Width + Tile - 1) / Tile;
        var rows = (area.Height + Tile - 1) / Tile;
        // On the first round or after a resolution change, all hashes are reset and the new size
        // is announced before any tiles.
        if (viewer.Size != area.Size || viewer.Hashes is null)
        {
            viewer.Size = area.Size;
            viewer.Hashes = new int[columns * rows];
            viewer.KeyFrame = true;
            Send(viewer, ScreenInfo, W().Int(area.Width).Int(area.Height).ToArray());
        }

        var hashes = TileHashes(shot, columns, rows);
        // Read and cleared before encoding, so a key-frame request that arrives during this round
        // applies to the next one.
        var key = viewer.KeyFrame;
        viewer.KeyFrame = false;
        // From level 2 onwards, tiles are encoded at half their width and height.
        var scale = viewer.Level >= 2 ? 2 : 1;
        var patches = new List<(Rectangle Rect, byte[] Jpeg)>();
        for (var i = 0; i < hashes.Length; i++)
        {
            // Unchanged tiles are skipped unless this is a key frame.
            if (!key && hashes[i] == viewer.Hashes[i])
                continue;
            viewer.Hashes[i] = hashes[i];
            // The tile rectangle is clipped to the screen, so edge tiles can be narrower or
            // shorter than 128.
            var rect = Rectangle.Intersect(new Rectangle(i % columns * Tile, i / columns * Tile, Tile, Tile), new Rectangle(Point.Empty, area.Size));
            // At scale 2 a 128×56 tile becomes a 64×28 bitmap. The minimum of 1 pixel in each
            // direction keeps a 1-pixel edge tile valid.
            using var part = new Bitmap(Math.Max(1, rect.Width / scale), Math.Max(1, rect.Height / scale));
            using (var g = Graphics.FromImage(part))
                g.DrawImage(shot, new Rectangle(Point.Empty, part.Size), rect, GraphicsUnit.Pixel);
            // The patch keeps the full-size rectangle, so the viewer places it in screen
            // coordinates whatever the scale.
            patches.Add((rect, JpegCodec.Encode(part, viewer.Quality)));
        }
        // When nothing changed, no frame is sent and Unacked does not grow.
        if (patches.Count == 0)
            return;
        var w = W().Int(patches.Count);
        foreach (var (rect, jpeg) in patches)
            w.Int(rect.X).Int(rect.Y).Int(rect.Width).Int(rect.Height).Bytes(jpeg);
        Interlocked.Increment(ref viewer.Unacked);
        Send(viewer, Frame, w.ToArray());
    }

    private static int[] TileHashes(Bitmap shot, int columns, int rows)
    {
        // Reading as 32-bit RGB gives one int per pixel, whatever format the capture uses.
        var data = shot.LockBits(new Rectangle(Point.Empty, shot.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        var pixels = new int[data.Stride / 4 * shot.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        // Stride is in bytes and may include padding; dividing by 4 gives the int offset between
        // rows.
        var stride = data.Stride / 4;
        shot.UnlockBits(data);
        var hashes = new int[columns * rows];
        for (var y = 0; y < shot.Height; y++)
        {
            // Index of the first tile in this pixel row's band of tiles. With 15 columns, y = 200
            // gives 15.
            var row = y / Tile * columns;
            for (var x = 0; x < shot.Width; x++)
            {
                ref var h = ref hashes[row + x / Tile];
                // Each tile's hash folds in its pixels row by row as h*31+pixel, wrapping on
                // overflow.
                h = unchecked(h * 31 + pixels[y * stride + x]);
            }
        }
        return hashes;
    }

    /// <summary>Stops serving; waits briefly for a screen capture under way, which must not outlive the process.</summary>
    public void Dispose()
    {
        // Cancelling _stop ends RunAsync and makes StreamAsync skip further captures.
        _stop.Cancel();
        _link?.Close();
        foreach (var viewer in _viewers.Values)
            viewer.Stop.Cancel();
        // Waits up to 2 seconds for captures already running to finish.
        SpinWait.SpinUntil(() => Volatile.Read(ref _capturing) == 0, 2000);
    }

    private partial bool HandleFiles(Viewer viewer, byte type, byte[] payload);
    private partial bool HandleMedia(Viewer viewer, byte type, byte[] payload);
    private partial bool HandleRecording(Viewer viewer, byte type, byte[] payload);
    partial void OnViewerLeftMedia(Viewer viewer);
}
