using System.Diagnostics;
using RemoteDesktop.Core.Config;

namespace RemoteDesktop.App.Ui;

internal enum TrayMode { Window, Helper }

internal enum ServiceMode { None, Readable, NeedsElevation }

/// <summary>The tray helper ("/tepsi"): the service's number and state in the user's session.</summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly TrayIcon _tray = new(TrayMode.Helper);
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };

    public TrayContext()
    {
        _tray.OpenRequested += OpenDesktop;
        _tray.ExitRequested += ExitThread;
        _timer.Tick += (_, _) => Refresh();
        Refresh();
        _timer.Start();
    }

    /// <summary>The tooltip status: the service's number, when readable, and whether it runs.</summary>
    internal static string Describe(ServiceState state)
    {
        var running = state.Running ? Texts.ServiceRunning : Texts.ServiceStopped;
        return state.Config is { } config ? $"{Credentials.FormatSessionId(config.SessionId)} · {running}" : running;
    }

    private void Refresh()
    {
        var state = ServiceState.Detect();
        _tray.SetSessionId(state.Config?.SessionId);
        _tray.SetStatus(Describe(state));
    }

    private void OpenDesktop()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _tray.Notify("DeskWarp", Texts.Error(ex.Message));
        }
    }

    protected override void ExitThreadCore()
    {
        _timer.Dispose();
        _tray.Dispose();
        base.ExitThreadCore();
    }
}
