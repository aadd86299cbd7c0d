using System.Net;

namespace RemoteDesktop.Core.Transport;

public static class NetworkDefaults
{
    /// <summary>Process-wide settings for the update download and other HTTP traffic.</summary>
    public static void Apply()
    {
        try
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }
        catch
        { }
    }
}
