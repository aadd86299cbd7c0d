using RemoteDesktop.Core.Transport;

namespace DeskWarp.Relay;

internal sealed partial class RelayServer
{
    private partial Task ServeCaptionsAsync(FrameLink link, byte type, byte[] payload) => Task.CompletedTask;
}
