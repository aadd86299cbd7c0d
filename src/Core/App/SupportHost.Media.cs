namespace RemoteDesktop.Core.App;

public sealed partial class SupportHost
{
    private partial bool HandleMedia(Viewer viewer, byte type, byte[] payload) => false;
}
