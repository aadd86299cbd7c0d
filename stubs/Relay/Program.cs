// Stand-in for the DeskWarp support server: pairs viewers with hosts, keeps meeting rooms, answers
// invitations (writing mail to an outbox folder) and serves the update feed, all on this machine.
using System.Net;
using System.Net.Sockets;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;

namespace DeskWarp.Relay;

internal sealed partial class RelayServer
{
    public string Address = "127.0.0.1";
    public int Port = 7000;
    public Dictionary<string, string> Settings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Arguments are "--name value" pairs; "--port" and "--address" place the listener.</summary>
    private static int Main(string[] args)
    {
        var relay = new RelayServer();
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i].TrimStart('-');
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            relay.Settings[name] = value;
        }
        if (relay.Settings.TryGetValue("address", out var address)) relay.Address = address;
        if (relay.Settings.TryGetValue("port", out var port)) relay.Port = int.Parse(port);
        relay.RunAsync().GetAwaiter().GetResult();
        return 0;
    }

    public string? Setting(string name) => Settings.TryGetValue(name, out var value) ? value : null;

    public async Task RunAsync()
    {
        StartExtras();
        var listener = new TcpListener(IPAddress.Parse(Address), Port);
        listener.Start();
        Console.WriteLine($"DeskWarp relay on {Address}:{Port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(new FrameLink(client)));
        }
    }

    /// <summary>The first frame says who is calling: a host, a viewer, a meeting member or an invitation request.</summary>
    private async Task ServeAsync(FrameLink link)
    {
        try
        {
            if (await link.ReceiveAsync(CancellationToken.None) is not { } first)
                return;
            await (first.Type switch
            {
                < 50 => ServeSessionAsync(link, first.Type, first.Payload),
                >= 120 and < 180 => ServeMeetingAsync(link, first.Type, first.Payload),
                >= 180 and < 200 => ServeInviteAsync(link, first.Type, first.Payload),
                >= 200 and < 210 => ServeCaptionsAsync(link, first.Type, first.Payload),
                _ => Task.CompletedTask
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("link: " + ex.Message);
        }
        finally
        {
            link.Close();
        }
    }

    /// <summary>Starts what runs beside the framed listener (the update feed).</summary>
    partial void StartExtras();

    private partial Task ServeSessionAsync(FrameLink link, byte type, byte[] payload);
    private partial Task ServeMeetingAsync(FrameLink link, byte type, byte[] payload);
    private partial Task ServeInviteAsync(FrameLink link, byte type, byte[] payload);
    private partial Task ServeCaptionsAsync(FrameLink link, byte type, byte[] payload);
}
