// Stand-in for Windows' SendInput: injected mouse and keys go to the X display through XTest.
using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Input;

public static class InputInjector
{
    private static readonly object Gate = new();
    private static IntPtr _display;

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XFlush(IntPtr display);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, IntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, IntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, IntPtr delay);

    public static void Mouse(MouseAction action, MouseButton button, Point screen, int delta)
    {
        Run(display =>
        {
            XTestFakeMotionEvent(display, -1, screen.X, screen.Y, IntPtr.Zero);
            var x11Button = button switch { MouseButton.Right => 3u, MouseButton.Middle => 2u, _ => 1u };
            if (action is MouseAction.Down or MouseAction.Up)
                XTestFakeButtonEvent(display, x11Button, action == MouseAction.Down, IntPtr.Zero);
            for (var notch = 0; action == MouseAction.Wheel && notch < Math.Max(1, Math.Abs(delta) / 120); notch++)
            {
                XTestFakeButtonEvent(display, delta > 0 ? 4u : 5u, true, IntPtr.Zero);
                XTestFakeButtonEvent(display, delta > 0 ? 4u : 5u, false, IntPtr.Zero);
            }
        });
    }

    public static void Key(ushort vk, bool down, bool extended)
    {
        var keysym = KeySym(vk, extended);
        if (keysym == 0)
            return;
        Run(display =>
        {
            var code = XKeysymToKeycode(display, (IntPtr)keysym);
            if (code != 0)
                XTestFakeKeyEvent(display, code, down, IntPtr.Zero);
        });
    }

    private static int KeySym(ushort vk, bool extended) => vk switch
    {
        >= 0x30 and <= 0x39 => vk,
        >= 0x41 and <= 0x5A => vk + 0x20,
        >= 0x60 and <= 0x69 => 0xFFB0 + vk - 0x60,
        >= 0x70 and <= 0x7B => 0xFFBE + vk - 0x70,
        0x08 => 0xFF08, 0x09 => 0xFF09, 0x0D => extended ? 0xFF8D : 0xFF0D, 0x13 => 0xFF13, 0x14 => 0xFFE5,
        0x1B => 0xFF1B, 0x20 => 0x20, 0x21 => 0xFF55, 0x22 => 0xFF56, 0x23 => 0xFF57, 0x24 => 0xFF50,
        0x25 => 0xFF51, 0x26 => 0xFF52, 0x27 => 0xFF53, 0x28 => 0xFF54, 0x2C => 0xFF61, 0x2D => 0xFF63, 0x2E => 0xFFFF,
        0x10 or 0xA0 => 0xFFE1, 0xA1 => 0xFFE2, 0x11 => extended ? 0xFFE4 : 0xFFE3, 0xA2 => 0xFFE3, 0xA3 => 0xFFE4,
        0x12 => extended ? 0xFFEA : 0xFFE9, 0xA4 => 0xFFE9, 0xA5 => 0xFFEA, 0x5B => 0xFFEB, 0x5C => 0xFFEC, 0x5D => 0xFF67,
        0x6A => 0xFFAA, 0x6B => 0xFFAB, 0x6D => 0xFFAD, 0x6E => 0xFFAE, 0x6F => 0xFFAF, 0x90 => 0xFF7F, 0x91 => 0xFF14,
        0xBA => 0x3B, 0xBB => 0x3D, 0xBC => 0x2C, 0xBD => 0x2D, 0xBE => 0x2E, 0xBF => 0x2F, 0xC0 => 0x60,
        0xDB => 0x5B, 0xDC => 0x5C, 0xDD => 0x5D, 0xDE => 0x27,
        _ => 0
    };

    private static void Run(Action<IntPtr> inject)
    {
        try
        {
            lock (Gate)
            {
                if (_display == IntPtr.Zero)
                    _display = XOpenDisplay(IntPtr.Zero);
                if (_display == IntPtr.Zero)
                    return;
                inject(_display);
                XFlush(_display);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { }
    }
}
