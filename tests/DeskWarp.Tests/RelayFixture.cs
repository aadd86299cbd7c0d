extern alias relay;
using System.Net;
using System.Net.Sockets;

namespace DeskWarp.Tests;

/// <summary>A support server stand-in on a free loopback port, for tests that cross machines.</summary>
public sealed class RelayFixture
{
    public RelayFixture() : this([]) { }

    public RelayFixture(params string[] settings)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new relay::DeskWarp.Relay.RelayServer { Port = port };
        for (var i = 0; i + 1 < settings.Length; i += 2)
            server.Settings[settings[i]] = settings[i + 1];
        _ = Task.Run(server.RunAsync);
        Url = "127.0.0.1:" + port;
        Server = server;
        for (var i = 0; i < 50; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(50); }
        }
    }

    public string Url { get; }

    internal relay::DeskWarp.Relay.RelayServer Server { get; }

    /// <summary>Connects a viewer to the host of these settings, waiting while the host registers.</summary>
    public static async Task<RemoteDesktop.Core.Session.ViewerClient> ViewerAsync(RemoteDesktop.Core.Config.AppConfig config)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return await RemoteDesktop.Core.Session.ViewerClient.ConnectAsync(config.RelayUrl, config.SessionId, config.Password, CancellationToken.None); }
            catch (System.IO.IOException) when (attempt < 50) { await Task.Delay(100); }
        }
    }
}

public static class TaskTimeout
{
    /// <summary>The task's result, or a TimeoutException after the given seconds.</summary>
    public static async Task<T> Within<T>(this Task<T> task, int seconds = 20)
    {
        if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))) != task)
            throw new TimeoutException();
        return await task;
    }
}

/// <summary>
/// One window thread for the whole test run: Mono's Windows Forms serves a single GUI thread well,
/// so tests that need windows or a synchronization context all run their window work here.
/// </summary>
public static class TestUi
{
    private static readonly Control Control = Start();

    private static Control Start()
    {
        Control? control = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    public static T Run<T>(Func<T> work) => (T)Control.Invoke(work);

    public static void Run(Action work) => Control.Invoke(work);

    /// <summary>Every control under the given one, each before its children.</summary>
    public static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}
