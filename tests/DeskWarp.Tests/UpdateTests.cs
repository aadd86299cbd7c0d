/*
 * Tests the updater from end to end against a local HTTP feed. A manifest is fetched, the program
 * is downloaded and hash-checked, and the installed file is replaced while the previous copy is
 * kept as ".old" until cleanup. The failure outcomes are also covered: Corrupt, Unavailable and
 * Blocked. Updater.CurrentPath is static, so each test points it at a fake install and restores it
 * in finally. The "Static" collection keeps that from racing other tests.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using RemoteDesktop.Core.Update;

namespace DeskWarp.Tests;

[Collection("Static")]
public class UpdateTests
{
    /// <summary>
    /// 300,000 bytes cycling through 0 to 255 make a download long enough to produce several
    /// progress reports.
    /// </summary>
    private static readonly byte[] NewProgram = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();

    /// <summary>A feed folder served by the relay with the new program and a manifest stating the given hash.</summary>
    private static string Feed(string folder, string sha256)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "DeskWarp-2.2.0.exe"), NewProgram);
        // The stated size always matches the program, so only the hash argument decides whether
        // the download verifies.
        File.WriteAllText(Path.Combine(folder, "surum.json"),
            $"{{\"version\":\"2.2.0\",\"minimum\":\"2.0.0\",\"file\":\"DeskWarp-2.2.0.exe\",\"size\":{NewProgram.Length},\"sha256\":\"{sha256}\"}}");
        // Binding port 0 lets the system pick a free port; the listener is stopped at once so the
        // relay can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        // The relay serves the folder over http on that port, and the returned URL points at the
        // manifest in it.
        _ = new RelayFixture("feed", folder, "http", port);
        return $"http://127.0.0.1:{port}/surum.json";
    }

    private static (string Folder, string Exe) Install()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var exe = Path.Combine(folder, "DeskWarp.exe");
        // The distinct "old" content lets the test recognise the backup copy afterward.
        File.WriteAllText(exe, "old");
        return (folder, exe);
    }

    [Fact]
    public async Task NewerVersionReplacesTheProgram_AndTheOldFileGoesAtNextStart()
    {
        var (folder, exe) = Install();
        var saved = Updater.CurrentPath;
        try
        {
            Updater.CurrentPath = exe;
            // A lowercase hex SHA-256 of the exact bytes served, so the download verifies.
            var sha = Convert.ToHexString(SHA256.Create().ComputeHash(NewProgram)).ToLowerInvariant();
            var info = await Updater.FetchAsync(Feed(Path.Combine(folder, "feed"), sha), CancellationToken.None);
            Assert.Equal(new Version(2, 2, 0), info!.Version);
            Assert.Equal(new Version(2, 0, 0), info.Minimum);

            var seen = new List<int>();
            // The current version 2.1.0 is below 2.2.0 and not below the 2.0.0 minimum, so the
            // update applies; SyncProgress records reports at once instead of posting them later.
            var result = await Updater.ApplyAsync(info, new Version(2, 1, 0), new SyncProgress(seen.Add), CancellationToken.None);
            Assert.Equal(UpdateOutcome.Applied, result.Outcome);
            Assert.Equal(NewProgram, File.ReadAllBytes(exe));
            Assert.Equal("old", File.ReadAllText(exe + ".old"));
            // The final report must be 100.
            Assert.Equal(100, seen.Last());
            Assert.True(seen.Count > 2);

            Updater.CleanupOldFiles();
            Assert.False(File.Exists(exe + ".old"));
        }
        finally
        {
            Updater.CurrentPath = saved;
        }
    }

    [Fact]
    public async Task WrongHashLeavesTheProgram_UnreachableFeedSaysWhy_UnwritableFolderBlocks()
    {
        var (folder, exe) = Install();
        var saved = Updater.CurrentPath;
        try
        {
            Updater.CurrentPath = exe;
            // A hash that cannot match the served bytes, so applying must report Corrupt and keep
            // the old file.
            var info = await Updater.FetchAsync(Feed(Path.Combine(folder, "feed"), new string('0', 64)), CancellationToken.None);
            var corrupt = await Updater.ApplyAsync(info!, new Version(2, 1, 0), null, CancellationToken.None);
            Assert.Equal(UpdateOutcome.Corrupt, corrupt.Outcome);
            Assert.Equal("old", File.ReadAllText(exe));

            // The same feed port is reused to ask for a file that is not there, so the recorded
            // error must mention 404.
            var port = new Uri(info!.Url).Port;
            Assert.Null(await Updater.FetchAsync($"http://127.0.0.1:{port}/yok.json", CancellationToken.None));
            Assert.Contains("404", Updater.LastFetchError);
            // An address where nothing is expected to listen, so the download fails as Unavailable
            // with a reason.
            var gone = await Updater.ApplyAsync(info with { Url = "http://127.0.0.1:1/x.exe" }, new Version(2, 1, 0), null, CancellationToken.None);
            Assert.Equal(UpdateOutcome.Unavailable, gone.Outcome);
            Assert.NotEmpty(gone.Detail);
            // After both failed attempts, no partial download or backup remains beside the
            // program.
            Assert.Equal([exe], Directory.GetFiles(folder));

            // The program's folder does not exist, so the update cannot be written and must report
            // Blocked.
            Updater.CurrentPath = Path.Combine(folder, "missing", "DeskWarp.exe");
            var blocked = await Updater.ApplyAsync(info!, new Version(2, 1, 0), null, CancellationToken.None);
            Assert.Equal(UpdateOutcome.Blocked, blocked.Outcome);
            Assert.NotEmpty(blocked.Detail);
        }
        finally
        {
            Updater.CurrentPath = saved;
        }
    }

    /// <summary>
    /// Calls the callback on the reporting thread right away, unlike Progress&lt;T&gt;, which posts
    /// it; the list is therefore complete when ApplyAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
