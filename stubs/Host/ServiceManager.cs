// Stand-in for the Windows service control manager: DeskWarpService is a state file and a plain process.
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Service;

internal static class ServiceManager
{
    public static string StatePath => Path.Combine(Path.GetDirectoryName(AppConfig.MachinePath)!, "DeskWarpService.pid");

    public static bool Installed => File.Exists(StatePath);

    public static ServiceControllerStatus Status => Installed && Alive(ReadPid()) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

    private static int ReadPid() => int.TryParse(File.ReadAllText(StatePath).Trim(), out var pid) ? pid : 0;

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
