using System.Runtime.InteropServices;

namespace RemoteDesktop.Core.Ui;

// Small Windows calls made for comfort. Where user32 is missing (Mono on Linux) each fails soft.

public static class DpiSupport
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    public static void Enable()
    {
        try { SetProcessDPIAware(); }
        catch { }
    }
}

/// <summary>Flashes the taskbar button until the window comes to the front.</summary>
public static class FlashWindow
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    public static void Start(Form form)
    {
        try
        {
            var info = new FlashInfo { Window = form.Handle, Flags = 3 | 12, Count = uint.MaxValue };
            info.Size = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
        catch { }
    }
}

/// <summary>
/// Lets files be dropped from an unelevated file manager onto an elevated window.
/// </summary>
public static class DragDropFilter
{
    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr window, uint message, uint action, IntPtr status);

    public static void Allow(Control control)
    {
        try
        {
            foreach (var message in new uint[] { 0x0233, 0x004A, 0x0049 })
                ChangeWindowMessageFilterEx(control.Handle, message, 1, IntPtr.Zero);
        }
        catch { }
    }
}

/// <summary>The grey hint shown in an empty text box.</summary>
public static class CueBanner
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

    public static void Set(TextBox box, string text)
    {
        void Apply()
        {
            try { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); }
            catch { }
        }

        if (box.IsHandleCreated)
            Apply();
        else
            box.HandleCreated += (_, _) => Apply();
    }
}
