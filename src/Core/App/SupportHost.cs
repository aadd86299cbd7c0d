using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.App;

/// <summary>The customer's side of remote support: registers this machine and serves its viewers.</summary>
public sealed partial class SupportHost : IDisposable
{
    public SupportHost(AppConfig config, bool permanentInstall) => throw new NotImplementedException("#3");
    public void Dispose() => throw new NotImplementedException("#3");
}
