using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Input;

namespace RemoteDesktop.Core.Session;

/// <summary>The operator's side of one remote-support connection.</summary>
public sealed partial class ViewerClient
{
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

    public Size ScreenSize => throw new NotImplementedException("#3");
    public long BytesReceived => throw new NotImplementedException("#3");
    public bool ShouldReconnect => throw new NotImplementedException("#3");
    public bool RemoteElevated => throw new NotImplementedException("#3");
    public bool RemotePermanentInstall => throw new NotImplementedException("#3");
    public bool RemoteAllowsRun => throw new NotImplementedException("#3");
    public Version? PeerVersion => throw new NotImplementedException("#3");

    public static Task<ViewerClient> ConnectAsync(string relayUrl, string sessionId, string password, CancellationToken ct) =>
        throw new NotImplementedException("#3");

    public Task RunAsync(CancellationToken ct) => throw new NotImplementedException("#3");
    public Task DisconnectAsync() => throw new NotImplementedException("#3");
    public Task DisposeAsync() => throw new NotImplementedException("#3");
    public void SendIdentity(string operatorName) => throw new NotImplementedException("#3");
    public void SetQuality(int quality) => throw new NotImplementedException("#3");
    public void RequestKeyFrame() => throw new NotImplementedException("#3");
    public void SelectMonitor(int index) => throw new NotImplementedException("#3");
    public void SendMouse(MouseAction action, MouseButton button, Point position, int delta = 0) => throw new NotImplementedException("#3");
    public void SendKey(ushort vk, bool down, bool extended) => throw new NotImplementedException("#3");
    public void RequestElevation() => throw new NotImplementedException("#3");
    public void RequestRestart() => throw new NotImplementedException("#3");
}

public static class ViewerClientGdi
{
    public static void Render(ViewerClient client, Graphics g, Rectangle target, bool hq) => throw new NotImplementedException("#3");
    public static Bitmap? CloneScreen(ViewerClient client) => throw new NotImplementedException("#3");
}
