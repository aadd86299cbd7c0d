namespace RemoteDesktop.Core.Capture;

public abstract record ShareTarget(string Name)
{
    public sealed record Monitor(string Name, Rectangle Bounds) : ShareTarget(Name);
}

public static class ShareCapture
{
    public static void ExcludeFromCapture(IntPtr window, bool exclude) => throw new NotImplementedException("#10");
}
