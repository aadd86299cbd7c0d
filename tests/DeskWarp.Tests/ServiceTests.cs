/*
 * Tests the service side of the app against a throwaway machine folder: installing twice and then
 * uninstalling, and the service loop answering an update request and stopping on request. The
 * helper points three static paths into a temporary folder (machine settings, update folder,
 * service program) and restores them afterward. The service program points at a file that is never
 * created, so nothing real is launched.
 */
using System.IO;
using RemoteDesktop.App.Service;
using RemoteDesktop.App.Update;
using RemoteDesktop.Core.Config;

namespace DeskWarp.Tests;

/// <summary>
/// Other tests that rewrite the same static paths share this collection, so xUnit runs them one at
/// a time.
/// </summary>
[Collection("Static")]
public class ServiceTests
{
    /// <summary>Runs the body with the machine settings, the update folder and the service program in a
    /// temporary folder; the program is missing, so the service and its children end at once.</summary>
    private static void InTempMachine(Action<string> body)
    {
        // The current values are saved first so the finally block can restore them even when the
        // body throws.
        var (machine, updates, exe) = (AppConfig.MachinePath, UpdateRelay.Folder, ServiceManager.Exe);
        var dir = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        AppConfig.MachinePath = Path.Combine(dir, "ayarlar.json");
        UpdateRelay.Folder = dir;
        ServiceManager.Exe = Path.Combine(dir, "yok.exe");
        try { body(dir); }
        finally
        {
            (AppConfig.MachinePath, UpdateRelay.Folder, ServiceManager.Exe) = (machine, updates, exe);
            // The recursive delete also removes whatever the body wrote there, such as settings
            // and request files.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void InstallWritesANewIdentity_AndUninstallRemovesServiceAndSettings() => InTempMachine(dir =>
    {
        // UserPath is redirected only for the first install, with an update URL saved in it; the
        // later assertion shows that URL is still in the machine settings after the second
        // install.
        var userPath = AppConfig.UserPath;
        AppConfig.UserPath = Path.Combine(dir, "kullanici.json");
        new AppConfig { UpdateUrl = "http://127.0.0.1:7001/surum.json" }.Save(AppConfig.UserPath);
        // The padded address is expected to be stored trimmed.
        var first = Installer.Install(" 127.0.0.1:7000 ");
        AppConfig.UserPath = userPath;
        var second = Installer.Install("127.0.0.1:7000");
        var config = ServiceIdentity.TryRead();
        Assert.True(ServiceIdentity.IsInstalled());
        Assert.Equal("127.0.0.1:7000", config!.RelayUrl);
        Assert.Equal("http://127.0.0.1:7001/surum.json", config.UpdateUrl);
        // The second install must replace the identity: the stored session matches the second
        // result and differs from the first.
        Assert.Equal((second.SessionId, second.Password), (config.SessionId, config.Password));
        Assert.NotEqual(first.SessionId, second.SessionId);

        Installer.Uninstall();
        Assert.False(ServiceIdentity.IsInstalled());
        Assert.Null(ServiceIdentity.TryRead());
        Assert.False(File.Exists(AppConfig.MachinePath));
    });

    [Fact]
    public void ServiceAnswersAnUpdateRequest_AndStopsWhenAsked() => InTempMachine(_ =>
    {
        // The request exists before the service starts, so the wait passes only once the service
        // has removed the request file and reported UpToDate, within 10 seconds.
        UpdateRelay.Request();
        var service = new Thread(SupportService.RunAsService);
        service.Start();
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(UpdateRelay.RequestPath)
            && UpdateRelay.Read()?.Stage == UpdateRelay.Stage.UpToDate, 10000));

        // An empty stop file asks the loop to end; the timed Join fails the test instead of
        // hanging it.
        File.WriteAllText(ServiceManager.StopPath, "");
        Assert.True(service.Join(10000));
    });
}
