// Stand-in for the Windows service control manager and session launch: DeskWarpService is a state file and plain processes.
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Service;

internal static class ServiceManager
{
    public static string StatePath => Path.Combine(Path.GetDirectoryName(AppConfig.MachinePath)!, "DeskWarpService.pid");

    internal static string StopPath => StatePath + ".dur";

    /// <summary>The program registered as the service and started in the user's session.</summary>
    internal static string Exe { get; set; } = Environment.ProcessPath!;

    public static bool Installed => File.Exists(StatePath);

    public static ServiceControllerStatus Status => Installed && Alive(ReadPid()) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

    /// <summary>Set while a stop is asked for; the service polls it.</summary>
    public static bool StopRequested => File.Exists(StopPath);

    public static void Register()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, Exe);
    }

    public static void Delete() => File.Delete(StatePath);

    public static void Start()
    {
        if (!Installed)
            throw new InvalidOperationException("DeskWarpService is not installed.");
        if (Status == ServiceControllerStatus.Running)
            throw new InvalidOperationException("DeskWarpService is already running.");
        var exe = File.ReadAllLines(StatePath)[0];
        using var process = Run(exe, "/servis");
        File.WriteAllText(StatePath, exe + "\n" + process.Id);
    }

    /// <summary>Asks the service to stop, waits up to 10 seconds, then ends it.</summary>
    public static void Stop()
    {
        var pid = ReadPid();
        File.WriteAllText(StopPath, "");
        try
        {
            for (var i = 0; i < 100 && Alive(pid); i++)
                Thread.Sleep(100);
            if (Alive(pid))
            {
                using var process = Process.GetProcessById(pid);
                process.Kill();
            }
        }
        finally
        {
            File.Delete(StopPath);
        }
    }

    /// <summary>Starts this program in the user's session with the given mode.</summary>
    public static Process StartInSession(string mode) => Run(Exe, mode);

    /// <summary>Restarts the service from a separate process, as the service cannot wait for its own stop.</summary>
    public static void RestartDetached() => Run(Exe, "/servis-yeniden").Dispose();

    private static Process Run(string exe, string mode) =>
        Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {mode}") { UseShellExecute = false })!;

    private static int ReadPid()
    {
        var lines = File.ReadAllLines(StatePath);
        return lines.Length > 1 && int.TryParse(lines[1], out var pid) ? pid : 0;
    }

    private static bool Alive(int pid)
    {
        if (pid <= 0)
            return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }
}
