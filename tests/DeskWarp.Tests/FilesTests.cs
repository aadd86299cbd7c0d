/*
 * End-to-end tests of file transfer between a ViewerClient and a SupportHost joined through a
 * RelayFixture. They cover upload and download plans, listings, refusal of escaping paths,
 * cancellation, send-and-run checks, the host's permission switches, the Stop button of the file
 * window, and progress delivery. ConnectAsync builds a fresh session for each test, and the host
 * and client share one AppConfig object, so changing AllowRun or AllowFiles later takes effect on
 * the running host. Until polls instead of failing, so the assertions after it report any timeout.
 * Each test deletes its temp folders at the end; an earlier failed assertion leaves them behind.
 */
using System.IO;
using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Session;

namespace DeskWarp.Tests;

public class FilesTests
{
    /// <summary>
    /// Each call uses a new relay and a random session number and password. RunAsync is started
    /// without await so the client keeps receiving while the test issues requests; its task is
    /// discarded, so the test never sees how that loop ends.
    /// </summary>
    private static async Task<(SupportHost, ViewerClient, AppConfig)> ConnectAsync()
    {
        var relay = new RelayFixture();
        var config = new AppConfig { RelayUrl = relay.Url, SessionId = Credentials.NewSessionId(), Password = Credentials.NewPassword() };
        var host = await Task.Run(() => new SupportHost(config, permanentInstall: false, elevated: false));
        var client = await RelayFixture.ViewerAsync(config);
        _ = client.RunAsync(CancellationToken.None);
        return (host, client, config);
    }

    /// <summary>
    /// At most 50 checks 100 ms apart, about five seconds. It returns quietly when time runs out,
    /// so the caller's next assertion is what reports the failure.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++)
            await Task.Delay(100);
    }

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dw-files-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task FileAndNestedFolderGoThereAndBackUnchanged_ListedWithPaths_AndEscapingNamesAreRefused()
    {
        var (host, client, _) = await ConnectAsync();
        using var _ = host;
        var local = NewFolder();
        var bytes = new byte[200_000];
        new Random(4).NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(local, "a.bin"), bytes);
        Directory.CreateDirectory(Path.Combine(local, "dir", "sub"));
        // Non-ASCII text checks that file content keeps its encoding both ways.
        File.WriteAllText(Path.Combine(local, "dir", "sub", "b.txt"), "içerik");
        File.WriteAllText(Path.Combine(local, "dir", "c.txt"), "c");

        var staging = await client.GetRemoteFolderAsync(ViewerClient.RemoteFolder.Temp, CancellationToken.None);
        var remote = Path.Combine(staging, "gelen").Replace('/', '\\');
        var skipped = new List<string>();
        // The missing source is passed to the skipped callback rather than added to the plan, and
        // the other two sources yield the three items counted below.
        var plan = TransferPlan.ForUpload([Path.Combine(local, "a.bin"), Path.Combine(local, "dir"), Path.Combine(local, "missing")], remote, skipped.Add);
        Assert.Equal(3, plan.Count);
        Assert.Single(skipped);
        long last = 0;
        foreach (var item in plan)
            await client.UploadAsync(item.Source, item.Destination, new SyncProgress(n => last = n), CancellationToken.None);
        Assert.Equal(plan[plan.Count - 1].Size, last);

        var listing = await client.ListAsync(remote + "/dir", CancellationToken.None);
        Assert.True(listing.Ok);
        Assert.Equal(Path.Combine(remote.Replace('\\', '/'), "dir"), listing.Path);
        Assert.Equal(["c.txt", "sub"], listing.Entries.Select(e => e.Name).OrderBy(n => n));
        // An empty path is listed with an empty Path in the result.
        Assert.Equal("", (await client.ListAsync("", CancellationToken.None)).Path);

        var back = NewFolder();
        var entries = (await client.ListAsync(remote, CancellationToken.None)).Entries;
        foreach (var item in await client.BuildDownloadPlanAsync(entries, back, CancellationToken.None))
        {
            // Download plan items can point into nested folders such as dir/sub, and the test
            // creates each parent folder before DownloadAsync.
            Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
            await client.DownloadAsync(item.Source, item.Destination, null, CancellationToken.None);
        }
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(back, "a.bin")));
        Assert.Equal("içerik", File.ReadAllText(Path.Combine(back, "dir", "sub", "b.txt")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(back, "dir", "c.txt")));

        // Two ".." steps would climb out of the remote folder. The upload must fail with an
        // IOException whose message is InvalidFileName for the path exactly as given.
        var escape = await Assert.ThrowsAsync<IOException>(() => client.UploadAsync(Path.Combine(local, "a.bin"), remote + @"\..\..\x.bin", null, CancellationToken.None));
        Assert.Equal(Texts.InvalidFileName(remote + @"\..\..\x.bin"), escape.Message);
        await Assert.ThrowsAsync<IOException>(() => client.DownloadAsync(remote + "/none", Path.Combine(back, "none"), null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(back, "none")));
        Array.ForEach([staging, local, back], folder => Directory.Delete(folder, true));
    }

    [Fact]
    public async Task StopDropsThePartialUpload_RunIsRefusedOrChecked_AndFilesPermissionIsHonoured()
    {
        var (host, client, config) = await ConnectAsync();
        using var _ = host;
        var folder = NewFolder();
        var local = Path.Combine(folder, "big.bin");
        File.WriteAllBytes(local, new byte[1 << 20]);
        var staging = await client.GetRemoteFolderAsync(ViewerClient.RemoteFolder.Temp, CancellationToken.None);
        var target = Path.Combine(staging, "big.bin");
        using var stop = new CancellationTokenSource();
        // The first progress report cancels the token, and ThrowsAnyAsync also accepts subclasses
        // such as TaskCanceledException. The listing on the next line then requires the partial
        // file to be gone, so it also assumes the staging folder started empty.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.UploadAsync(local, target, new SyncProgress(_ => stop.Cancel()), stop.Token));
        Assert.Empty((await client.ListAsync(staging, CancellationToken.None)).Entries);

        var results = new List<(bool, string)>();
        client.RunResultReceived += (started, message) => results.Add((started, message));
        // config is the host's own object, so this refusal applies at once. The first request must
        // come back as SendAndRunNotAllowed before any file check.
        config.AllowRun = false;
        client.RequestRun("big.bin", "", new string('0', 64), 1);
        await Until(() => results.Count == 1);
        config.AllowRun = true;
        await client.UploadAsync(local, target, null, CancellationToken.None);
        // Run is allowed again and the file is now present, yet the request must still come back
        // not started, with RunCheckFailed.
        client.RequestRun("big.bin", "", new string('0', 64), 1 << 20);
        await Until(() => results.Count == 2);
        // Results are compared in order: the refusal first, then the failed check.
        Assert.Equal([(false, Texts.SendAndRunNotAllowed), (false, Texts.RunCheckFailed)], results);

        // With file access turned off on the host, a listing comes back as a result with Ok false
        // and FilesNotAllowed, not as an exception.
        config.AllowFiles = false;
        var refused = await client.ListAsync(Path.GetTempPath(), CancellationToken.None);
        Assert.Equal((false, Texts.FilesNotAllowed), (refused.Ok, refused.Error));
        Array.ForEach([staging, folder], f => Directory.Delete(f, true));
    }

    [Fact]
    public async Task StopInTheFileWindowEndsASendAndRunBeforeTheRunIsAsked_AndTheNextOneIsAsked()
    {
        var (host, client, config) = await ConnectAsync();
        using var _ = host;
        // The client must first learn that the host allows run; only then is the host's setting
        // turned off. The window still offers Send and run, while the host itself would not start
        // anything.
        await Until(() => client.RemoteAllowsRun);
        config.AllowRun = false;
        var folder = NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), new byte[1 << 20]);
        var stop = true;
        var (form, buttons) = TestUi.Run(() =>
        {
            var f = new FileTransferForm(client);
            f.Show();
            // The first text box is set to the local folder and Refresh is pressed, so big.bin
            // appears in the first list view and can be selected.
            TestUi.All(f).OfType<TextBox>().First().Text = folder;
            var b = TestUi.All(f).OfType<Button>().ToList();
            b.First(x => x.Text == Texts.Refresh).PerformClick();
            TestUi.All(f).OfType<ListView>().First().Items.Cast<ListViewItem>().Single(i => i.Text == "big.bin").Selected = true;
            return (f, b);
        });
        // The button turns disabled when the window starts the send. The handler posts a Stop
        // click at that moment, but only while stop is true.
        var run = buttons.Single(b => b.Text == Texts.SendAndRun);
        // Stop is pressed as soon as the window is busy with the send, before the upload ends.
        run.EnabledChanged += (_, _) => { if (!run.Enabled && stop) form.BeginInvoke(buttons.Single(b => b.Text == Texts.Stop).PerformClick); };
        async Task<List<string>> SendAndRun()
        {
            TestUi.Run(() =>
            {
                // Queued before the click, this presses the AcceptButton of whatever form was
                // opened last, so a confirmation window opened by Send and run is accepted.
                form.BeginInvoke(() => Application.OpenForms.OfType<Form>().Last().AcceptButton.PerformClick());
                run.PerformClick();
            });
            // The button is enabled again once the operation ends, and only then is the log list
            // read.
            await Until(() => TestUi.Run(() => run.Enabled));
            return TestUi.Run(() => TestUi.All(form).OfType<ListBox>().Single().Items.Cast<string>().ToList());
        }
        var log = await SendAndRun();
        Assert.Contains(log, line => line.EndsWith(Texts.SendAndRunSending("big.bin")));
        // With Stop pressed during the upload, the log shows the sending line but never the asking
        // line.
        Assert.DoesNotContain(log, line => line.EndsWith(Texts.SendAndRunAsking));
        stop = false;
        Assert.Contains(await SendAndRun(), line => line.EndsWith(Texts.SendAndRunAsking));
        TestUi.Run(form.Close);
        var staging = await client.GetRemoteFolderAsync(ViewerClient.RemoteFolder.Temp, CancellationToken.None);
        Array.ForEach([staging, folder], f => Directory.Delete(f, true));
    }

    [Fact]
    public async Task ADownloadEndsOnlyAfterItsLastProgressReachesTheWindowThread()
    {
        var (host, client, _) = await ConnectAsync();
        using var _ = host;
        var folder = NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "a.bin"), new byte[100_000]);
        // The async lambda runs on the window thread, so the Progress created there posts its
        // reports to that thread. The Sleep then blocks the thread while the transfer finishes.
        // Awaiting the download must still yield the final report of 100,000 bytes, so
        // DownloadAsync has to complete only after that report has run.
        var seen = await TestUi.Run(async () =>
        {
            var reported = 0L;
            var download = client.DownloadAsync(Path.Combine(folder, "a.bin"), Path.Combine(folder, "b.bin"), new Progress<long>(n => reported = n), CancellationToken.None);
            Thread.Sleep(1000); // the window thread is busy while the download ends
            await download;
            return reported;
        });
        Assert.Equal(100_000, seen);
        Directory.Delete(folder, true);
    }

    /// <summary>Reports on the calling thread, unlike Progress, so the last value is known when the call returns.</summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
