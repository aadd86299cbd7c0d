using System.Drawing.Imaging;
using System.IO;

namespace RemoteDesktop.Core.Capture;

public static class JpegCodec
{
    private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    public static byte[] Encode(Image image, int quality)
    {
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        using var stream = new MemoryStream();
        image.Save(stream, Jpeg, parameters);
        return stream.ToArray();
    }

    /// <summary>Decodes the JPEG in data[offset..offset+count) and draws it stretched into dest.</summary>
    public static void DrawInto(byte[] data, int offset, int count, Graphics target, Rectangle dest)
    {
        using var stream = new MemoryStream(data, offset, count, false);
        using var image = Image.FromStream(stream);
        target.DrawImage(image, dest);
    }
}

public sealed record MonitorInfo(int Index, Size Size, bool Primary);

public sealed record MonitorSelection(IReadOnlyList<MonitorInfo> Monitors, int Selected);

/// <summary>How far the host has slowed down for a lagging viewer: level 0 is full rate, scale 2 is half resolution.</summary>
public readonly record struct RateState(int Level, int Scale);

/// <summary>Screen capture of one monitor, or of all of them (index -1).</summary>
public static class ScreenCapture
{
    public static IReadOnlyList<MonitorInfo> Monitors() =>
        Screen.AllScreens.Select((s, i) => new MonitorInfo(i, s.Bounds.Size, s.Primary)).ToList();

    public static Rectangle Bounds(int monitor)
    {
        var screens = Screen.AllScreens;
        return monitor >= 0 && monitor < screens.Length ? screens[monitor].Bounds : SystemInformation.VirtualScreen;
    }

    public static Bitmap Capture(Rectangle area)
    {
        var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
        using var g = Graphics.FromImage(bitmap);
        g.CopyFromScreen(area.Location, Point.Empty, area.Size);
        return bitmap;
    }
}
