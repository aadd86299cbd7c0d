using System.Diagnostics;
using RemoteDesktop.App.Service;
using RemoteDesktop.App.Ui.Remote;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Session;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private SupportHost? _host;

    /// <summary>Without an installed service this copy serves viewers itself, as a portable copy.</summary>
    private void StartPortableHost()
    {
        if (_host is not null || ServiceIdentity.IsInstalled() || _config.RelayUrl.Trim().Length == 0)
            return;
        LocalIdentity();
        _host = new SupportHost(_config, permanentInstall: false, Installer.IsElevated)
        {
            Restart = () => Relaunch(elevated: false),
            Elevate = () => Relaunch(elevated: true)
        };
        Chat.HostMedia.Attach(_host);
    }

    /// <summary>Starts a copy that takes over this machine's ID ("/yetki"), then closes this one.</summary>
    private string? Relaunch(bool elevated)
    {
        var mode = $"/yetki {Environment.ProcessId} \"{Handover.Write(_config.SessionId, _config.Password)}\"";
        try
        {
            if (elevated ? !Installer.RelaunchElevated(mode) : Process.Start(Environment.ProcessPath!, mode) is null)
                return Texts.RestartUnavailable;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        Task.Delay(500).ContinueWith(_ => Ui(Close));
        return null;
    }

    private TabPage BuildSupportTab()
    {
        var page = Page(Texts.MainSupportTab);
        // With the service installed this computer is reached under the service's identity.
        var service = ServiceState.Detect();
        var (id, password) = service.Mode switch
        {
            ServiceMode.None => LocalIdentity(),
            ServiceMode.Readable => (service.Config!.SessionId, service.Config.Password),
            _ => ("", "")
        };
        _tray.SetSessionId(id);
        _tray.SetStatus(service.Mode == ServiceMode.None ? Texts.Ready : TrayContext.Describe(service));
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
        if (service.Mode == ServiceMode.NeedsElevation)
            page.Controls.Add(new Label { Text = Texts.ServiceNeedsElevation, MaximumSize = new Size(340, 0), AutoSize = true, Location = new Point(16, 76) });
        return page;
    }

    /// <summary>The ID and password this copy offers for incoming support, made once and kept
    /// in the user's settings (or handed over by the copy that started this one elevated).</summary>
    private (string Id, string Password) LocalIdentity()
    {
        if (Handover.SessionId is { } handedId)
            (_config.SessionId, _config.Password) = (handedId, Handover.Password!);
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
            remote.RestartPending += (sessionId, _) => Task.Delay(3000).ContinueWith(_ => Ui(() => _ = ConnectAsync(sessionId, password)));
            // Mono ignores Close while a message box is up; a link that ended meanwhile closes the window once the box is gone.
            remote.EnabledChanged += (_, _) => { if (remote.Enabled && !client.IsOpen) remote.BeginInvoke(remote.Close); };
            remote.RecordingFinished += (path, size) => MessageBox.Show(this, Texts.RecordingSaved(path, size), "DeskWarp");
            remote.Show();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }
}
