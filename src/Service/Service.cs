using System.ServiceProcess;
using System.Security.Principal;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Service;

internal sealed record InstallResult(string SessionId, string Password);

internal static class Installer
{
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool RelaunchElevated(string mode) => throw new NotImplementedException("#7");
    public static InstallResult Install(string relayUrl) => throw new NotImplementedException("#7");
    public static void Uninstall() => throw new NotImplementedException("#7");
}

internal static class ServiceIdentity
{
    public static bool IsInstalled() => throw new NotImplementedException("#7");
    public static bool IsRunning() => throw new NotImplementedException("#7");
    public static AppConfig? TryRead() => throw new NotImplementedException("#7");
}

internal static class ServiceControl
{
    public static void Start() => throw new NotImplementedException("#7");
    public static void StopIfRunning() => throw new NotImplementedException("#7");
    public static void Restart() => throw new NotImplementedException("#7");
    public static ServiceControllerStatus GetStatus() => throw new NotImplementedException("#7");
}

internal static class SupportService
{
    public static void RunAsService() => throw new NotImplementedException("#7");
}
