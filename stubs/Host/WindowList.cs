// Stand-in for EnumWindows and GetWindowRect: the X display's visible top-level windows, through Xlib.
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Capture;

public static class WindowList
{
    private static readonly object Gate = new();
    private static IntPtr _display;

    [StructLayout(LayoutKind.Sequential)]
    private struct Attributes
    {
        public int X, Y, Width, Height, BorderWidth, Depth;
        public IntPtr Visual, Root;
        public int Class, BitGravity, WinGravity, BackingStore;
        public IntPtr BackingPlanes, BackingPixel;
        public int SaveUnder;
        public IntPtr Colormap;
        public int MapInstalled, MapState;
        public IntPtr AllEventMasks, YourEventMask, DoNotPropagateMask;
        public int OverrideRedirect;
        public IntPtr Screen;
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport("libX11.so.6")] private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out Attributes attributes);
    [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XFree(IntPtr data);

    /// <summary>Mapped, titled top-level windows with their places on the screen.</summary>
    public static IReadOnlyList<(IntPtr Handle, string Title, Rectangle Bounds)> Visible()
    {
        var list = new List<(IntPtr, string, Rectangle)>();
        lock (Gate)
        {
            if (_display == IntPtr.Zero)
                _display = XOpenDisplay(IntPtr.Zero);
            if (XQueryTree(_display, XDefaultRootWindow(_display), out _, out _, out var children, out var count) == 0)
                return list;
            for (var i = 0; i < count; i++)
            {
                var window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                if (XGetWindowAttributes(_display, window, out var a) == 0 || a.MapState != 2 || a.OverrideRedirect != 0 ||
                    XFetchName(_display, window, out var name) == 0 || name == IntPtr.Zero)
                    continue;
                if (Marshal.PtrToStringAnsi(name) is { Length: > 0 } title)
                    list.Add((window, title, new Rectangle(a.X, a.Y, a.Width, a.Height)));
                XFree(name);
            }
            if (children != IntPtr.Zero)
                XFree(children);
        }
        return list;
    }
}
