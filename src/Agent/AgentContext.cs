using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Agent;

internal sealed class AgentContext : ApplicationContext
{
    public AgentContext(AppConfig config) => throw new NotImplementedException("#3");
}
