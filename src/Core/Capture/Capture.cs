namespace RemoteDesktop.Core.Capture;

public static class JpegCodec
{
    public static void DrawInto(byte[] data, int offset, int count, Graphics target, Rectangle dest) => throw new NotImplementedException("#3");
}

public sealed record MonitorInfo(int Index, Size Size, bool Primary);

public sealed record MonitorSelection(IReadOnlyList<MonitorInfo> Monitors, int Selected);

public readonly record struct RateState(int Level, int Scale);
