using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;

namespace DeskWarp.Relay;

internal sealed partial class RelayServer
{
    /// <summary>Captions need a licensed organizer. The licence check always refuses, so every meeting's
    /// captions are refused with "license" and no captioning provider is reached.</summary>
    private partial Task ServeCaptionsAsync(FrameLink link, byte type, byte[] payload)
    {
        if (type == MessageType.CaptionJoin)
            link.Send(MessageType.CaptionRefused, new PayloadWriter().Text("license").ToArray());
        return Task.CompletedTask;
    }
}
