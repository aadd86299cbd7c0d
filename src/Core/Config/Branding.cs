namespace RemoteDesktop.Core.Config;

public static class Branding
{
    /// <summary>The program version, taken from the assembly (the build's Version property).</summary>
    public static string Version { get; } = typeof(Branding).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}"
        : "0.0.0";
}
