using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private TabPage BuildSupportTab()
    {
        var page = Page(Texts.MainSupportTab);
        var (id, password) = LocalIdentity();
        var partner = Box(380, 56, 220);
        var partnerPassword = Box(380, 110, 220);
        partnerPassword.UseSystemPasswordChar = true;
        var connect = Place(UiTheme.PrimaryButton(Texts.MainConnect), 380, 150, 220);
        connect.Click += async (_, _) =>
        {
            connect.Enabled = false;
            try { await ConnectAsync(partner.Text, partnerPassword.Text); }
            finally { connect.Enabled = true; }
        };
        page.Controls.AddRange([
            new Label { Text = Texts.MainThisComputer, Font = UiTheme.Heading, AutoSize = true, Location = new Point(16, 16) },
            Caption(Texts.MainYourId, 16, 56),
            new Label { Text = Credentials.FormatSessionId(id), Font = UiTheme.Heading, ForeColor = UiTheme.Accent, AutoSize = true, Location = new Point(16, 76) },
            Caption(Texts.MainYourPassword, 16, 110),
            new Label { Text = password, Font = UiTheme.BodyBold, AutoSize = true, Location = new Point(16, 130) },
            Caption(Texts.MainPartnerId, 380, 36), partner,
            Caption(Texts.Password, 380, 90), partnerPassword, connect]);
        return page;
    }

    /// <summary>The ID and password this copy offers for incoming support, made once and kept
    /// in the user's settings (or handed over by the copy that started this one elevated).</summary>
    private (string Id, string Password) LocalIdentity()
    {
        if (Handover.SessionId is { } handedId)
            return (handedId, Handover.Password!);
        if (!Credentials.IsValidSessionId(_config.SessionId) || _config.Password.Length == 0)
        {
            _config.SessionId = Credentials.NewSessionId();
            _config.Password = Credentials.NewPassword();
            try { _config.Save(AppConfig.UserPath); }
            catch { }
        }
        return (_config.SessionId, _config.Password);
    }

    private async Task ConnectAsync(string id, string password)
    {
        id = new string(id.Where(char.IsDigit).ToArray());
        try
        {
            var client = await ViewerClient.ConnectAsync(_config.RelayUrl, id, password, CancellationToken.None);
            var remote = new RemoteForm(client, id, _operatorName, _config);
            remote.Show();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }
}
