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

/// <summary>The installed service as this process sees it; none of these throws.</summary>
internal static class ServiceIdentity
{
    public static bool IsInstalled()
    {
        try { return ServiceManager.Installed; }
        catch { return false; }
    }

    public static bool IsRunning()
    {
        try { return ServiceManager.Status == ServiceControllerStatus.Running; }
        catch { return false; }
    }

    /// <summary>The machine settings the service runs with; null when they cannot be read (not elevated).</summary>
    public static AppConfig? TryRead()
    {
        try
        {
            if (!Installer.IsElevated)
                return null;
            var config = AppConfig.Load(AppConfig.MachinePath);
            return config.IsConfigured ? config : null;
        }
        catch
        {
            return null;
        }
    }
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
