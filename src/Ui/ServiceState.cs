using System.ServiceProcess;

using RemoteDesktop.App.Service;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Ui;

/// <summary>
/// What the daemon looks like to this process right now. Installed and running
/// are separate states, and the config file is only readable elevated.
/// </summary>
internal sealed record ServiceState(ServiceMode Mode, AppConfig? Config, bool Running)
{
    /// <summary>
    /// A null read with the service installed counts as needing elevation; Running is checked
    /// separately and reported either way, so a stopped service can still be readable.
    /// </summary>
    public static ServiceState Detect()
    {
        if (!ServiceIdentity.IsInstalled())
            return new(ServiceMode.None, null, false);

        var running = ServiceIdentity.IsRunning();
        var config = ServiceIdentity.TryRead();
        return new(config is not null ? ServiceMode.Readable : ServiceMode.NeedsElevation, config, running);
    }
}
