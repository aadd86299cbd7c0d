using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.App.Update;

internal static class SelfUpdate
{
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    public static readonly TimeSpan DesktopCheckInterval = TimeSpan.FromMinutes(30);

    public static async Task<Available?> CheckAsync(AppConfig config, Action<string>? log, CancellationToken ct)
    {
        // With no update URL, checks are disabled silently and return null without logging.
        if (string.IsNullOrWhiteSpace(config.UpdateUrl))
            return null;

        var info = await Updater.FetchAsync(config.UpdateUrl, ct).ConfigureAwait(false);

        if (info is null)
        {
            log?.Invoke(Updater.LastFetchError is { Length: > 0 } fetchError
                ? $"{Texts.UpdateUnavailable} ({fetchError})"
                : Texts.UpdateUnavailable);
            return null;
        }

        // An unparsable own version counts as 0.0.0, so any published version is treated as newer.
        if (!Version.TryParse(Branding.Version, out var current))
            current = new Version(0, 0, 0);

        // An equal or older published version offers nothing.
        if (info.Version <= current)
            return null;

        // An update is forced only when the running version is below a stated Minimum. A null
        // Minimum never forces one.
        var forced = info.Minimum is { } minimum && current < minimum;

        return new Available(info, forced);
    }

    public static async Task<UpdateResult> ApplyAsync(Available available, Action<string>? log,
        IProgress<int>? progress, CancellationToken ct)
    {
        if (!Version.TryParse(Branding.Version, out var current))
            current = new Version(0, 0, 0);

        // This runs before files are replaced, so the restart methods are already compiled when
        // called afterwards.
        PrepareRestart();
        var result = await Updater.ApplyAsync(available.Info, current, progress, ct).ConfigureAwait(false);

        switch (result.Outcome)
        {
            case UpdateOutcome.Corrupt:
                log?.Invoke(Texts.UpdateFailedCorrupt);
                break;

            case UpdateOutcome.Blocked:
                log?.Invoke(Texts.UpdateFailedBlocked(result.Detail ?? "?"));
                break;

            case UpdateOutcome.Unavailable:
                log?.Invoke(result.Detail is { Length: > 0 } applyDetail
                    ? $"{Texts.UpdateUnavailable} ({applyDetail})"
                    : Texts.UpdateUnavailable);
                break;

            case UpdateOutcome.Applied:
                log?.Invoke(Texts.UpdateRestarting);
                break;
        }

        return result;
    }

    public static async Task<UpdateResult> TryAsync(AppConfig config, Action<string>? log,
        IProgress<int>? progress, CancellationToken ct)
    {
        var available = await CheckAsync(config, log, ct).ConfigureAwait(false);

        if (available is null)
            return new UpdateResult(UpdateOutcome.UpToDate, null, null);

        log?.Invoke(Texts.UpdateAvailable(available.Value.Info.Version.ToString()));
        return await ApplyAsync(available.Value, log, progress, ct).ConfigureAwait(false);
    }

    public static void PrepareRestart()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            _ = current.Id;

            foreach (var name in new[] { nameof(StartNewVersion), nameof(RestartServiceDetached) })
            {
                // GetMethod(name) finds public members only; both restart methods are public
                // static.
                if (typeof(SelfUpdate).GetMethod(name) is { } method)
                    RuntimeHelpers.PrepareMethod(method.MethodHandle);
            }
        }
        catch
        { }
    }

    public static bool StartNewVersion()
    {
        try
        {
            var path = Updater.CurrentPath;

            // An empty path returns false without trying to start anything.
            if (path.Length == 0)
                return false;

            // Passing this process id makes the new copy wait for this one to exit (see
            // "/guncellendi" in Main).
            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Arguments = "/guncellendi " + Environment.ProcessId
            });

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool RestartServiceDetached()
    {
        try
        {
            // A separate cmd.exe waits 3 seconds and then stops and starts the service. The
            // restart does not depend on this process surviving the stop. "&" runs each command
            // even if the previous one fails.
            const string script =
                "/c timeout /t 3 /nobreak >nul & net stop \"DeskWarpService\" & net start \"DeskWarpService\"";

            Process.Start(new ProcessStartInfo("cmd.exe", script)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });

            return true;
        }
        catch
        {
            return false;
        }
    }

    public readonly record struct Available(UpdateInfo Info, bool Forced);
}
