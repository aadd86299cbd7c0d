/*
 * A modal dialog that proves the user owns an email address by way of the relay. SendCodeAsync
 * checks and normalizes the typed address, then asks the relay to mail a code. ConfirmAsync trades
 * the typed code for a token. The code box stays disabled until a send succeeds. After the dialog
 * closes, the caller reads Email, Token and MailOff. OK means Token was set, and Cancel with
 * MailOff true means the relay refused to send mail.
 */
using System.Windows.Forms;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui.Meeting;

/// <summary>Two fields and nothing else.</summary>
internal sealed class EmailVerifyForm : Form
{
    /// <summary>
    /// Created once per dialog from the relay URL and used by both the send and the confirm
    /// request.
    /// </summary>
    private readonly MeetingInviteClient _client;
    private readonly TextBox _email, _code;
    private readonly Button _send, _confirm;
    private readonly Label _status;

    /// <summary>
    /// Set only after a successful send. ConfirmAsync uses this value, not the box text, so editing
    /// the box after sending does not change which address gets confirmed.
    /// </summary>
    public string Email { get; private set; } = string.Empty;
    public string? Token { get; private set; }

    /// <summary>The relay does not forward mail.</summary>
    public bool MailOff { get; private set; }

    public EmailVerifyForm(string relayUrl, string email)
    {
        _client = new MeetingInviteClient(relayUrl);

        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Texts.MeetingVerifyTitle;
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        ClientSize = new Size(460, 300);

        var help = new Label
        {
            Text = Texts.MeetingVerifyIntro,
            ForeColor = UiTheme.TextMuted, AutoSize = true,
            MaximumSize = new Size(420, 0), Location = new Point(20, 16)
        };

        // Rows are placed top to bottom, each starting from the bottom of the control above it, so
        // a longer intro text pushes everything below it down.
        int y = help.Bottom + 14;
        var emailLabel = new Label { Text = Texts.MeetingVerifyEmail, AutoSize = true, Location = new Point(20, y) };
        _email = UiTheme.Input(254);
        _email.Text = email;
        _email.SetBounds(20, y + 22, 290, _email.Height);
        _send = UiTheme.SecondaryButton(Texts.MeetingVerifySend);
        _send.SetBounds(320, y + 20, 120, _send.Height);
        _send.Click += async (_, _) => await SendCodeAsync();

        y = _send.Bottom + 14;
        var codeLabel = new Label { Text = Texts.MeetingVerifyCode, AutoSize = true, Location = new Point(20, y) };
        _code = UiTheme.Input(6);
        _code.Font = UiTheme.CodeSmall;
        _code.TextAlign = HorizontalAlignment.Center;
        _code.SetBounds(20, y + 22, 150, _code.Height);
        _code.Enabled = false;
        // The lambda reads _confirm when the text changes, which happens after the constructor
        // assigns it below. "123456" enables the button, but "12345a" has five digits and leaves
        // it disabled.
        _code.TextChanged += (_, _) => _confirm.Enabled = _code.Text.Count(char.IsAsciiDigit) == 6;

        _confirm = UiTheme.PrimaryButton(Texts.MeetingVerifyConfirm);
        _confirm.SetBounds(180, y + 20, 130, _confirm.Height);

        y = _confirm.Bottom + 12;
        _confirm.Enabled = false;
        _confirm.Click += async (_, _) => await ConfirmAsync();
        _status = new Label
        {
            ForeColor = UiTheme.TextMuted, AutoSize = false,
            Location = new Point(20, y), Size = new Size(420, 40)
        };

        const int pad = 20;
        var cancel = UiTheme.SecondaryButton(Texts.Cancel);
        // The height is recomputed to fit the status label plus the cancel row, so only the width
        // of the earlier 460 by 300 size survives.
        ClientSize = new Size(ClientSize.Width, _status.Bottom + cancel.Height + pad);
        cancel.SetBounds(ClientSize.Width - 120, ClientSize.Height - cancel.Height - 14, 100, cancel.Height);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { help, emailLabel, _email, _send, codeLabel, _code, _confirm, _status, cancel });
        CancelButton = cancel;
        // Enter sends a code at first. After a successful send it is switched to confirm.
        AcceptButton = _send;
    }

    private async Task SendCodeAsync()
    {
        string? normalized = MeetingAddresses.Normalize(_email.Text);
        // Null means the address was rejected, and the message echoes the trimmed input.
        if (normalized is null)
        {
            Show(Texts.MeetingPlanBadEmail(_email.Text.Trim()), error: true);
            return;
        }
        _send.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await _client.RequestCodeAsync(normalized, Texts.EffectiveCode);
            Email = normalized;
            _code.Enabled = true;
            _code.Focus();
            AcceptButton = _confirm;
            Show(Texts.MeetingVerifySent(normalized), error: false);
        }
        catch (MeetingInviteException ex) when (ex.Code == "MAILOFF")
        {
            // The dialog closes as Cancel with MailOff set, so the caller can tell a relay without
            // mail from a user who cancelled.
            MailOff = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }
        catch (MeetingInviteException ex)
        {
            // Any other failure keeps the dialog open with a description. The finally block
            // re-enables the send button in every case, so the user can retry.
            Show(Texts.MeetingVerifyFailed(PlannedMeetings.Describe(ex)), error: true);
        }
        finally { _send.Enabled = true; UseWaitCursor = false; }
    }

    private async Task ConfirmAsync()
    {
        _confirm.Enabled = false;
        UseWaitCursor = true;
        try
        {
            Token = await _client.ConfirmCodeAsync(Email, _code.Text);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (MeetingInviteException ex)
        {
            // Wrong code: a plain sentence rather than the code under which the relay filed it.
            Show(ex.Code == "CODE" ? Texts.MeetingVerifyWrongCode : PlannedMeetings.Describe(ex), error: true);
            // After a failed confirmation the button is turned back on, so a corrected code can be
            // tried without sending a new one.
            _confirm.Enabled = true;
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Colours the status line as an error or as plain information.
    /// </summary>
    private void Show(string text, bool error)
    {
        _status.Text = text;
        _status.ForeColor = error ? UiTheme.Danger : UiTheme.TextMuted;
    }
}
