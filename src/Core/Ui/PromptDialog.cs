/*
 * Shows a modal single-line prompt with OK and Cancel, centred on the owner when one is given, and
 * returns the trimmed text on OK or null otherwise.
 */
namespace RemoteDesktop.Core.Ui;

/// <summary>A one-line question; null when cancelled.</summary>
public static class PromptDialog
{
    public static string? Show(IWin32Window? owner, string title, string prompt, string initial, bool allowEmpty = true)
    {
        using var form = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            ClientSize = new Size(400, 130), BackColor = UiTheme.Background, ForeColor = UiTheme.Text,
            Font = UiTheme.Body, ShowInTaskbar = owner is null
        };
        var label = new Label { Text = prompt, AutoSize = true, Location = new Point(16, 14) };
        var box = UiTheme.Input(0);
        box.Text = initial;
        box.SetBounds(16, 40, 368, box.Height);
        var ok = UiTheme.PrimaryButton("OK");
        ok.DialogResult = DialogResult.OK;
        ok.SetBounds(204, 86, 86, ok.Height);
        var cancel = UiTheme.SecondaryButton(Config.Texts.Cancel);
        cancel.DialogResult = DialogResult.Cancel;
        cancel.SetBounds(298, 86, 86, cancel.Height);
        form.Controls.AddRange([label, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        if (!allowEmpty)
        {
            // With empty answers disallowed, OK stays disabled while the text is empty or only
            // whitespace, checked at once and on every edit.
            ok.Enabled = box.Text.Trim().Length > 0;
            box.TextChanged += (_, _) => ok.Enabled = box.Text.Trim().Length > 0;
        }

        // The result is trimmed, so "  a " returns "a".
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
