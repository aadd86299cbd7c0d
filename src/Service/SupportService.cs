using System.Diagnostics;
using RemoteDesktop.App.Update;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Update;
using static RemoteDesktop.App.Update.UpdateRelay;

namespace RemoteDesktop.App.Service;

/// <summary>
/// The service ("/servis"): keeps the agent and the tray helper running in the user's session and
/// installs updates, until the service manager asks it to stop.
/// </summary>
internal static class SupportService
{
    public static void RunAsService()
    {
        Process? agent = null, tray = null;
        var nextCheck = DateTime.UtcNow;
        while (!ServiceManager.StopRequested)
        {
            if (agent is null || agent.HasExited)
                agent = ServiceManager.StartInSession("/oturum");
            // A helper that ended normally was hidden by the user and stays hidden.
            if (tray is null || tray.HasExited && tray.ExitCode != 0)
                tray = ServiceManager.StartInSession("/tepsi");
            if (TakeRequest() || DateTime.UtcNow >= nextCheck)
            {
                nextCheck = DateTime.UtcNow + SelfUpdate.CheckInterval;
                CheckForUpdate();
            }
            Thread.Sleep(1000);
        }
        foreach (var process in new[] { agent, tray })
            if (process is { HasExited: false })
                process.Kill();
    }

    /// <summary>Checks for and installs an update, reporting each stage for the desktop window.</summary>
    private static void CheckForUpdate()
    {
        var version = Branding.Version;
        var detail = "";
        try
        {
            Report(Stage.Checking, version);
            var available = SelfUpdate.CheckAsync(AppConfig.Load(AppConfig.MachinePath), text => detail = text, CancellationToken.None).GetAwaiter().GetResult();
            if (available is null)
            {
                Report(detail.Length == 0 ? Stage.UpToDate : Stage.Failed, version, 0, detail);
                return;
            }
            version = available.Value.Info.Version.ToString();
            Report(Stage.Downloading, version);
            var result = SelfUpdate.ApplyAsync(available.Value, text => detail = text, new Downloading(version), CancellationToken.None).GetAwaiter().GetResult();
            if (result.Outcome != UpdateOutcome.Applied)
            {
                Report(Stage.Failed, version, 0, detail);
                return;
            }
            Report(Stage.Installed, version, 100);
            if (!SelfUpdate.RestartServiceDetached())
                ServiceManager.RestartDetached();
        }
        catch (Exception ex)
        {
            Report(Stage.Failed, version, 0, ex.Message);
        }
    }

    private sealed class Downloading(string version) : IProgress<int>
    {
        public void Report(int percent) => UpdateRelay.Report(Stage.Downloading, version, percent);
    }
}
