using RemoteDesktop.App.Service;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Agent;

/// <summary>
/// The agent ("/oturum"): serves viewers with the machine settings in the user's session. The
/// service keeps it running, so a restart is simply ending it.
/// </summary>
internal sealed class AgentContext : ApplicationContext
{
    private readonly SupportHost _host;

    public AgentContext(AppConfig config)
    {
        // A hidden control gives this thread a synchronization context for the host's UI work.
        _ = new Control().Handle;
        _host = new SupportHost(config, permanentInstall: true, Installer.IsElevated);
        _host.Restart = () =>
        {
            Task.Delay(500).ContinueWith(_ => _host.Ui(ExitThread));
            return null;
        };
        Ui.Chat.HostMedia.Attach(_host);
    }

    protected override void ExitThreadCore()
    {
        _host.Dispose();
        base.ExitThreadCore();
    }
}
