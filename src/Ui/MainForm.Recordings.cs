using System.IO;
using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private TabPage BuildRecordingsTab()
    {
        var page = Page(Texts.MainRecordingsTab);
        var player = new RecordingPlayer { Dock = DockStyle.Fill };
        var summary = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.TextMuted, Font = UiTheme.Caption };
        var list = new ListBox { Dock = DockStyle.Left, Width = 240, BackColor = UiTheme.Surface, ForeColor = UiTheme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItem is string name)
                summary.Text = player.Load(Path.Combine(RemoteForm.ResolveRecordFolder(_config.RecordFolder), name)) ?? player.Summary;
        };
        page.Enter += (_, _) =>
        {
            list.Items.Clear();
            var folder = RemoteForm.ResolveRecordFolder(_config.RecordFolder);
            if (Directory.Exists(folder))
                list.Items.AddRange(new DirectoryInfo(folder).GetFiles("*.dwr").OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => (object)f.Name).ToArray());
        };
        page.Controls.AddRange([player, list, summary]);
        return page;
    }
}
