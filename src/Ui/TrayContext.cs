namespace RemoteDesktop.App.Ui;

internal enum TrayMode { Window, Helper }

internal enum ServiceMode { None, Readable, NeedsElevation }

internal sealed class TrayContext : ApplicationContext
{
    public TrayContext() => throw new NotImplementedException("#7");
}
