namespace RemoteDesktop.Core.Config;

/// <summary>The installation a licence key is checked for.</summary>
public sealed record LicenseDevice(string DeviceId, string Kind, string Name);

public static class LicenseStatus
{
    /// <summary>What the support server's licence answer means to the user; null when there is nothing to say.</summary>
    public static string? Problem(string license) => license switch
    {
        "" or "ok" => null,
        "invalid" => Texts.LicenseInvalid,
        _ => Texts.LicenseUnverified(license)
    };
}
