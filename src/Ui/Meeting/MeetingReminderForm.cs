/*
 * Shows a small always-on-top reminder for a planned meeting without taking focus from the user's
 * current window. It shows minutes left, subject, start time and formatted session id, and places
 * itself at the bottom-right of the primary screen. When first shown, it flashes and plays a
 * sound; Start now runs the supplied callback.
 */
using System.Media;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui.Meeting;

/// <summary>Non-blocking toast reminder for an upcoming meeting.</summary>
internal sealed class MeetingReminderForm : Form
{
    protected override bool ShowWithoutActivation => true;

    public MeetingReminderForm(
        PlannedMeeting meeting,
        DateTime startUtc,
        Action start)
    {
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Texts.MeetingReminderTitle;
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        TopMost = true;
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        ClientSize = new Size(380, 150);
        // Ceiling rounds partial minutes up, so 90 seconds ahead shows 2; a start already passed
        // clamps to 0 instead of going negative.
        int minutes = Math.Max(0, (int)Math.Ceiling((startUtc - DateTime.UtcNow).TotalMinutes));

        // Fixed size with AutoEllipsis cuts long subjects short instead of widening the toast.
        var body = new Label
        {
            Text = Texts.MeetingReminder(minutes, meeting.Subject),
            Font = UiTheme.BodyBold,
            ForeColor = UiTheme.Accent,
            AutoSize = false,
            AutoEllipsis = true,
            Location = new Point(16, 14),
            Size = new Size(348, 22),
        };
        var when = new Label
        {
            Text = PlannedMeetings.When(startUtc) + "  ·  "
                   + Credentials.FormatSessionId(meeting.Id),
            ForeColor = UiTheme.TextMuted,
            AutoSize = true,
            Location = new Point(16, 42),
        };

        // Each button closes the reminder before acting.
        var startNow = UiTheme.PrimaryButton(Texts.MeetingReminderStart);
        // Sits 16 pixels above the client bottom, using the button's own height.
        startNow.SetBounds(16, ClientSize.Height - startNow.Height - 16, 180, startNow.Height);
        startNow.Click += (_, _) => { Close(); start(); };
        var dismiss = UiTheme.SecondaryButton(Texts.MeetingReminderDismiss);
        // 380 - 116 = 264 plus width 100 leaves a 16-pixel right margin, level with Start now.
        dismiss.SetBounds(
            ClientSize.Width - 116, startNow.Top, 100, dismiss.Height);
        dismiss.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { body, when, startNow, dismiss });
        // Escape triggers the dismiss click.
        CancelButton = dismiss;

        // Bottom-right of the primary working area, clear of the taskbar.
        Rectangle area = Screen.PrimaryScreen?.WorkingArea
                         ?? new Rectangle(0, 0, 1024, 768);
        // Width and Height include the border, so the whole window keeps a 16-pixel margin.
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Runs after the window is visible, so the flash and sound match its appearance.
        FlashWindow.Start(this);
        SystemSounds.Asterisk.Play();
    }
}
