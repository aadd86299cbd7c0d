using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

/// <summary>The desktop window: support, meetings, recordings and settings, one tab each.</summary>
internal sealed partial class MainForm : Form
{
    private readonly AppConfig _config;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, ItemSize = new Size(120, 30), SizeMode = TabSizeMode.Fixed };
    private readonly IDisposable? _signal;
    private readonly TrayIcon _tray = new(TrayMode.Window);

    public MainForm(AppConfig config)
    {
        _config = config;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "DeskWarp";
        AppIcon.Apply(this);
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 500);
        _tabs.DrawItem += DrawTab;
        Controls.Add(_tabs);
        BuildTabs();
        _signal = SingleInstance.Listen(() => Ui(BringForward));
        _tray.OpenRequested += BringForward;
        _tray.ExitRequested += Close;
        StartPortableHost();
        StartUpdateChecks();
        Remote.RemoteForm.CleanupClipboardTemp();
    }

    /// <summary>Builds (or, after a language change, rebuilds) every tab with the current texts.</summary>
    private void BuildTabs()
    {
        var selected = Math.Max(0, _tabs.SelectedIndex);
        // Mono's TabControl reads the selected page past the end when a selected page other than the first is cleared.
        _tabs.SelectedIndex = 0;
        _tabs.TabPages.Clear();
        _tabs.TabPages.AddRange([BuildSupportTab(), BuildMeetingsTab(), BuildRecordingsTab(), BuildSettingsTab()]);
        _tabs.SelectedIndex = Math.Min(selected, _tabs.TabCount - 1);
    }

    private void BringForward()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
    }

    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        var selected = e.Index == _tabs.SelectedIndex;
        using var back = new SolidBrush(selected ? UiTheme.SurfaceRaised : UiTheme.Surface);
        e.Graphics.FillRectangle(back, e.Bounds);
        TextRenderer.DrawText(e.Graphics, _tabs.TabPages[e.Index].Text, selected ? UiTheme.BodyBold : UiTheme.Body,
            e.Bounds, selected ? UiTheme.Text : UiTheme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _signal?.Dispose();
        _tray.Dispose();
        _host?.Dispose();
        base.OnFormClosed(e);
    }

    private static TabPage Page(string text) => new(text) { BackColor = UiTheme.Background, ForeColor = UiTheme.Text, Padding = new Padding(16) };

    private static Label Caption(string text, int x, int y) =>
        new() { Text = text, AutoSize = true, Location = new Point(x, y), ForeColor = UiTheme.TextMuted, Font = UiTheme.Caption };

    private static TextBox Box(int x, int y, int width, string text = "")
    {
        var box = UiTheme.Input(0);
        box.Text = text;
        box.SetBounds(x, y, width, box.Height);
        return box;
    }

    private static T Place<T>(T control, int x, int y, int width = 0) where T : Control
    {
        control.Location = new Point(x, y);
        if (width > 0)
            control.Width = width;
        return control;
    }

    /// <summary>Runs the action on the window's thread; dropped once the window is gone.</summary>
    private void Ui(Action action)
    {
        try
        {
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(action);
        }
        catch (ObjectDisposedException)
        { }
    }

    private void ShowError(string message) =>
        MessageBox.Show(this, message, "DeskWarp", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
