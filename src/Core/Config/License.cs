namespace RemoteDesktop.Core.Config;

public sealed record LicenseDevice(string DeviceId, string Kind, string Name);

public static class LicenseStatus
{
    public static string? Problem(string license) => throw new NotImplementedException("#9");
}
