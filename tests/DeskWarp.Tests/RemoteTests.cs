using System.IO;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Session;

namespace DeskWarp.Tests;

/// <summary>A host registered on the support server stand-in and a viewer connecting to it.</summary>
public sealed class RemoteTests : IDisposable
{
    private readonly RelayFixture _relay = new();
    private readonly AppConfig _config;
    private readonly SupportHost _host;

    public RemoteTests()
    {
        _config = new AppConfig { RelayUrl = _relay.Url, SessionId = Credentials.NewSessionId(), Password = "gizli123" };
        _host = new SupportHost(_config, permanentInstall: false, elevated: false);
    }

    public void Dispose() => _host.Dispose();

    internal async Task<ViewerClient> ConnectAsync(string? password = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { return await ViewerClient.ConnectAsync(_relay.Url, _config.SessionId, password ?? _config.Password, CancellationToken.None); }
            catch (IOException) when (attempt < 40 && password is null) { await Task.Delay(100); }
        }
    }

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
        var run = client.RunAsync(cts.Token);
        client.SendIdentity("Operatör");
        client.RequestKeyFrame();

        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, await resized.Task.Within());
        await framed.Task.Within();
        Assert.Equal(Branding.Version, (await version.Task).ToString(3));
        using (var shot = ViewerClientGdi.CloneScreen(client))
            Assert.Equal(client.ScreenSize, shot!.Size);

        client.SendMouse(MouseAction.Move, MouseButton.Left, new Point(37, 41));
        for (var i = 0; i < 50 && Cursor.Position != new Point(37, 41); i++)
            await Task.Delay(100);
        Assert.Equal(new Point(37, 41), Cursor.Position);

        await client.DisconnectAsync();
        await run;
    }

    [Fact]
    public async Task KeysTypedInTheViewerLandInTheHostsFocusedWindow()
    {
        var typed = new TaskCompletionSource<string>();
        var form = new Form();
        var ui = new Thread(() =>
        {
            var box = new TextBox();
            form.Controls.Add(box);
            box.TextChanged += (_, _) => { if (box.Text.Length == 2) typed.TrySetResult(box.Text); };
            form.Shown += (_, _) => { form.Activate(); box.Focus(); };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        await Task.Delay(1000);
        var client = await ConnectAsync();
        foreach (var vk in new ushort[] { 0x44, 0x57 })
        {
            client.SendKey(vk, true, false);
            client.SendKey(vk, false, false);
        }
        Assert.Equal("dw", await typed.Task.Within());
        form.Invoke(new Action(form.Close));
    }

    [Fact]
    public async Task WrongPasswordAndUnknownIdAreRefusedWithTheirReason()
    {
        await (await ConnectAsync()).DisconnectAsync();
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
        first.CoOperatorsChanged += list => { if (list.Length > 0) names.TrySetResult(list); };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        _ = first.RunAsync(cts.Token);
        first.SendIdentity("Ayşe");
        var second = await ConnectAsync();
        second.SendIdentity("Mehmet");
        Assert.Equal(["Mehmet"], await names.Task.Within());
        cts.Cancel();
    }
}
