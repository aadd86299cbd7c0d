using System.Net.Sockets;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Transport;

// Reaching the support server by its address in the settings (the support server stand-in shares FrameLink.cs without this part).
public sealed partial class FrameLink
{
    /// <summary>Accepts "host:port", with or without a leading "tcp://".</summary>
    public static (string Host, int Port) ParseAddress(string relayUrl)
    {
        var text = (relayUrl ?? "").Trim();
        if (text.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(6);
        text = text.TrimEnd('/');
        var colon = text.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), out var port))
            throw new FormatException($"{Texts.SettingsRelay} (host:port): {relayUrl}");
        return (text.Substring(0, colon), port);
    }

    public static async Task<FrameLink> ConnectAsync(string relayUrl, CancellationToken ct)
    {
        var (host, port) = ParseAddress(relayUrl);
        var client = new TcpClient();
        using (ct.Register(client.Close))
        {
            try
            {
                await client.ConnectAsync(host, port).ConfigureAwait(false);
            }
            catch when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }
        }
        return new FrameLink(client);
    }
}
