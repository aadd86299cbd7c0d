/*
 * Tests a host and viewer connected through a new relay for each test: the host screen and size
 * reach the viewer, the viewer's pointer and keys act on the host's display, refusals come back
 * with their reason, and co-operators are told of one another. The constructor starts the host
 * that each test connects to, and Dispose stops it.
 */
using System.IO;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;

namespace DeskWarp.Tests;

/// <summary>A host registered on the support server stand-in and a viewer connecting to it. The
/// pointer and keys go to the shared display, so these run apart from other tests that use it.</summary>
[Collection("Static")]
public sealed class RemoteTests : IDisposable
{
    /// <summary>
    /// The fixture is created per test instance, so every test gets its own relay and host.
    /// </summary>
    private readonly RelayFixture _relay = new();
    private readonly AppConfig _config;
    private readonly SupportHost _host;

    public RemoteTests()
    {
        _config = new AppConfig { RelayUrl = _relay.Url, SessionId = Credentials.NewSessionId(), Password = "gizli123" };
        // The host runs without a permanent install and without elevation.
        _host = new SupportHost(_config, permanentInstall: false, elevated: false);
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Without a password the fixture's viewer connection with the configured password is used;
    /// with one, the connection is made directly so a wrong password can be tried.
    /// </summary>
    internal Task<ViewerClient> ConnectAsync(string? password = null) => password is null
        ? RelayFixture.ViewerAsync(_config)
        : ViewerClient.ConnectAsync(_relay.Url, _config.SessionId, password, CancellationToken.None);

    [Fact]
    public async Task ViewerSeesTheHostScreenAndDrivesItsPointer()
    {
        var client = await ConnectAsync();
        var resized = new TaskCompletionSource<Size>();
        var framed = new TaskCompletionSource<bool>();
        var version = new TaskCompletionSource<Version>();
        client.ScreenResized += size => resized.TrySetResult(size);
        client.FrameUpdated += _ => framed.TrySetResult(true);
        client.PeerVersionReceived += v => version.TrySetResult(v);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Handlers are attached before RunAsync starts reading, so no early message is missed.
        var run = client.RunAsync(cts.Token);
        client.SendIdentity("Operatör");
        client.RequestKeyFrame();

        // The size reported must be the primary screen's size.
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, await resized.Task.Within());
        await framed.Task.Within();
        // Only the first three parts of the peer version are compared.
        Assert.Equal(Branding.Version, (await version.Task).ToString(3));
        using (var shot = ViewerClientGdi.CloneScreen(client))
            Assert.Equal(client.ScreenSize, shot!.Size);

        client.SendMouse(MouseAction.Move, MouseButton.Left, new Point(37, 41));
        // The pointer moves asynchronously, so it is polled for up to five seconds.
        for (var i = 0; i < 50 && Cursor.Position != new Point(37, 41); i++)
            await Task.Delay(100);
        Assert.Equal(new Point(37, 41), Cursor.Position);

        await client.DisconnectAsync();
        await run;
    }

    [Fact]
    public async Task AClickAndKeysFromTheViewerLandInTheHostsWindow()
    {
        var typed = new TaskCompletionSource<string>();
        var form = TestUi.Run(() =>
        {
            // The window covers x 300–600 and y 300–420, so the viewer's click at (450, 360) lands
            // in its text box.
            var window = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(300, 300, 300, 120), TopMost = true };
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true };
            window.Controls.Add(box);
            // Completes once two characters have arrived.
            box.TextChanged += (_, _) => { if (box.Text.Length == 2) typed.TrySetResult(box.Text); };
            window.Show();
            window.Activate();
            box.Focus();
            return window;
        });
        var client = await ConnectAsync();
        client.SendMouse(MouseAction.Move, MouseButton.Left, new Point(450, 360));
        client.SendMouse(MouseAction.Down, MouseButton.Left, new Point(450, 360));
        client.SendMouse(MouseAction.Up, MouseButton.Left, new Point(450, 360));
        // Gives the click time to focus the box before keys are sent.
        await Task.Delay(500);
        foreach (var vk in new ushort[] { 0x44, 0x57 })
        {
            client.SendKey(vk, true, false);
            client.SendKey(vk, false, false);
        }
        // The virtual keys for D and W, sent without shift, arrive as lowercase "dw".
        Assert.Equal("dw", await typed.Task.Within());
        TestUi.Run(form.Close);
    }

    [Fact]
    public async Task WrongPasswordAndUnknownIdAreRefusedWithTheirReason()
    {
        // A connection with the right password succeeds first, so the refusals below are due only
        // to the credentials.
        await (await ConnectAsync()).DisconnectAsync();
        // A refusal comes as an IOException whose message is the text for its reason.
        var wrong = await Assert.ThrowsAsync<IOException>(() => ConnectAsync("yanlis"));
        Assert.Equal(Texts.ConnectRefusedPassword, wrong.Message);
        var unknown = await Assert.ThrowsAsync<IOException>(() =>
            ViewerClient.ConnectAsync(_relay.Url, "999999999", "x", CancellationToken.None));
        Assert.Equal(Texts.ConnectRefusedUnknown, unknown.Message);
    }

    [Fact]
    public async Task TwoViewersAreToldOfEachOther()
    {
        var first = await ConnectAsync();
        var names = new TaskCompletionSource<string[]>();
        // Empty lists are ignored; the result is the first list that names someone.
        first.CoOperatorsChanged += list => { if (list.Length > 0) names.TrySetResult(list); };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        _ = first.RunAsync(cts.Token);
        first.SendIdentity("Ayşe");
        var second = await ConnectAsync();
        second.SendIdentity("Mehmet");
        // The first viewer is told only about the other viewer, not about itself.
        Assert.Equal(["Mehmet"], await names.Task.Within());
        cts.Cancel();
    }
}
