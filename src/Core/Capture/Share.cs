using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.Core.Capture;

/// <summary>What a meeting member can share: a whole monitor or one window.</summary>
public abstract record ShareTarget(string Name)
{
    public sealed record Monitor(string Name, Rectangle Bounds) : ShareTarget(Name);

    public sealed record Window(string Name, IntPtr Handle) : ShareTarget(Name);
}

public static class ShareCapture
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

    /// <summary>The monitors, then the visible windows.</summary>
    public static IReadOnlyList<ShareTarget> Targets() =>
    [
        .. Screen.AllScreens.Select((s, i) => new ShareTarget.Monitor(Texts.ScreenNumbered(i + 1, s.Bounds.Size), s.Bounds)),
        .. WindowList.Visible().Select(w => new ShareTarget.Window(w.Title, w.Handle)),
    ];

    /// <summary>The target's picture now, or null once a shared window has gone.</summary>
    public static Bitmap? Capture(ShareTarget target)
    {
        var area = target switch
        {
            ShareTarget.Monitor monitor => monitor.Bounds,
            ShareTarget.Window window => WindowList.Visible().Where(w => w.Handle == window.Handle)
                                                             .Select(w => (Rectangle?)w.Bounds).FirstOrDefault(),
            _ => null,
        };
        return area is { } bounds ? ScreenCapture.Capture(Rectangle.Intersect(bounds, SystemInformation.VirtualScreen)) : null;
    }

    /// <summary>Keeps a window out of screen captures, so a share does not show its own controls.</summary>
    public static void ExcludeFromCapture(IntPtr window, bool exclude)
    {
        try { SetWindowDisplayAffinity(window, exclude ? 0x11u : 0u); }
        catch { }
    }
}

/// <summary>A bitmap's pixels as 32-bit BGRA bytes, row after row.</summary>
public static class Bgra
{
    public static byte[] Read(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bytes = new byte[bitmap.Width * bitmap.Height * 4];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        bitmap.UnlockBits(data);
        return bytes;
    }

    public static void Write(byte[] bytes, Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
        bitmap.UnlockBits(data);
    }
}
