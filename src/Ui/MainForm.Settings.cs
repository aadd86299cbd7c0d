using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private TabPage BuildSettingsTab()
    {
        var page = Page(Texts.MainSettingsTab);
        var relay = Box(16, 36, 300, _config.RelayUrl);
        var language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = UiTheme.SurfaceRaised, ForeColor = UiTheme.Text, FlatStyle = FlatStyle.Flat };
        var codes = Texts.AvailableCodes().ToList();
        language.Items.AddRange(codes.Select(Texts.DisplayName).ToArray<object>());
        language.SelectedIndex = Math.Max(0, codes.FindIndex(c => string.Equals(c, _config.Language, StringComparison.OrdinalIgnoreCase)));
        var record = new CheckBox { Text = Texts.SettingsRecord, AutoSize = true, Checked = _config.RecordSessions };
        var folder = Box(16, 176, 300, RemoteForm.ResolveRecordFolder(_config.RecordFolder));
        var browse = Place(UiTheme.SecondaryButton(Texts.Browse), 324, 174);
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = folder.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                folder.Text = dialog.SelectedPath;
        };
        var keepDays = new NumericUpDown { Minimum = 0, Maximum = 3650, Value = Math.Max(0, _config.RecordKeepDays), BackColor = UiTheme.SurfaceRaised, ForeColor = UiTheme.Text };
        var update = Box(16, 286, 300, _config.UpdateUrl ?? "");
        var save = Place(UiTheme.PrimaryButton(Texts.SettingsSave), 16, 330);
        save.Click += (_, _) =>
        {
            _config.RelayUrl = relay.Text.Trim();
            _config.Language = codes[Math.Max(0, language.SelectedIndex)];
            _config.RecordSessions = record.Checked;
            _config.RecordFolder = folder.Text.Trim();
            _config.RecordKeepDays = (int)keepDays.Value;
            _config.UpdateUrl = update.Text.Trim();
            try
            {
                _config.Save(AppConfig.UserPath);
            }
            catch (Exception ex)
            {
                ShowError(Texts.SettingNotSaved(Texts.MainSettingsTab, ex.Message));
                return;
            }
            Texts.Use(_config.Language);
            _host?.Dispose();
            _host = null;
            StartPortableHost();
            BuildTabs();
            MessageBox.Show(this, Texts.SettingsSaved, "DeskWarp", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        page.Controls.AddRange([
            Caption(Texts.SettingsRelay, 16, 16), relay,
            Caption(Texts.SettingsLanguage, 16, 70), Place(language, 16, 90, 200),
            Place(record, 16, 130),
            Caption(Texts.SettingsRecordFolder, 16, 156), folder, browse,
            Caption(Texts.SettingsKeepDays, 16, 210), Place(keepDays, 16, 230, 90),
            Caption(Texts.SettingsUpdateUrl, 16, 266), update, save]);
        return page;
    }
}
