using System.Diagnostics;
using System.IO;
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

    /// <summary>Starts this program elevated with the mode as its arguments, without waiting; false when it fails or is refused.</summary>
    public static bool RelaunchElevated(string mode)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, mode) { Verb = "runas", UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Writes the machine settings with a new ID and password (and, when they have none, the user's
    /// update address), then registers and (re)starts the service.</summary>
    public static InstallResult Install(string relayUrl)
    {
        var config = AppConfig.Load(AppConfig.MachinePath);
        config.RelayUrl = relayUrl.Trim();
        if (string.IsNullOrWhiteSpace(config.UpdateUrl))
            config.UpdateUrl = AppConfig.Load(AppConfig.UserPath).UpdateUrl;
        config.SessionId = Credentials.NewSessionId();
        config.Password = Credentials.NewPassword();
        ServiceControl.StopIfRunning();
        config.Save(AppConfig.MachinePath);
        ServiceManager.Register();
        ServiceControl.Start();
        return new(config.SessionId, config.Password);
    }

    public static void Uninstall()
    {
        ServiceControl.StopIfRunning();
        ServiceManager.Delete();
        File.Delete(AppConfig.MachinePath);
    }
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

/// <summary>Service commands; they throw when the service manager refuses.</summary>
internal static class ServiceControl
{
    public static void Start() => ServiceManager.Start();

    public static void StopIfRunning()
    {
        if (ServiceIdentity.IsRunning())
            ServiceManager.Stop();
    }

    public static void Restart()
    {
        StopIfRunning();
        Start();
    }

    public static ServiceControllerStatus GetStatus() =>
        ServiceIdentity.IsRunning() ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
}
