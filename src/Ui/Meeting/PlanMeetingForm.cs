/*
 * Builds a fixed-size dialog for creating or editing one planned meeting, then validates the input
 * and stores it on save. The constructor lays the controls out top to bottom with a running y
 * coordinate and fills them from the given meeting, or from PlannedMeeting.Create when none is
 * passed. It also keeps the original recipients and the start it displayed, so SaveAsync can tell
 * what the user actually changed. SaveAsync runs its checks in order and stops at the first
 * failure, showing a message and focusing the offending control. If only the permissions or
 * mute-on-entry changed, it saves locally and closes; otherwise it writes every field into the
 * meeting and passes it to PlannedMeetings.SaveAsync, whose return value becomes Result.
 */
using System.Drawing;
using System.Windows.Forms;
using RemoteDesktop.Core.App;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui.Meeting;

/// <summary>A modeless form that creates or edits a single planned meeting.</summary>
internal sealed class PlanMeetingForm : Form
{
    /// <summary>
    /// The duration box is filled from this array in order, so a selected index maps straight back
    /// to minutes here.
    /// </summary>
    private static readonly int[] Durations = [15, 30, 45, 60, 90, 120, 180, 240];
    private readonly PlannedMeetings _plans;
    private readonly PlannedMeeting _meeting;
    private readonly bool _isNew;
    /// <summary>
    /// A copy taken before editing, because SaveAsync replaces _meeting.Recipients; it is used for
    /// the removed list and the save button label.
    /// </summary>
    private readonly List<string> _originalRecipients;
    /// <summary>
    /// The start the form displayed, converted back to UTC; SaveAsync compares against it to tell
    /// whether the user moved the start.
    /// </summary>
    private readonly DateTime _shownStartUtc;
    private readonly TextBox _subject;
    private readonly DateField _date;
    private readonly TimeField _time;
    private readonly ChoiceField _duration;
    private readonly ChoiceField _repeat;
    private readonly TextBox _recipients;
    private readonly CheckBox _copyMe;
    /// <summary>
    /// One checkbox per permission flag, keyed by the flag, so SaveAsync can OR the checked keys
    /// together.
    /// </summary>
    private readonly Dictionary<MeetingPermission, CheckBox> _allow = [];
    private readonly CheckBox _muteOnEntry;
    private readonly Label _sender;
    private readonly Label _error;
    private readonly Button _save;

    /// <summary>Filled on a successful save: the status line and whether the
    /// invitation has to go out by hand.</summary>
    public (string Line, bool UseMail)? Result { get; private set; }

    public PlanMeetingForm(PlannedMeetings plans, PlannedMeeting? meeting)
    {
        _plans = plans;
        _isNew = meeting is null;
        // A null meeting means a new plan; _isNew records that before the fallback replaces null.
        _meeting = meeting ?? PlannedMeeting.Create();
        _originalRecipients = [.. _meeting.Recipients];

        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = _isNew ? Texts.MeetingPlanDialogNew : Texts.MeetingPlanDialogEdit;
        AppIcon.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        ClientSize = new Size(500, 520);

        // y is the top of the next row; Section places a caption there and moves y below it, and
        // every later block advances y itself.
        int y = 16;
        Label Section(string text)
        {
            var lbl = new Label { Text = text, AutoSize = true, ForeColor = UiTheme.TextMuted, Location = new Point(20, y) };
            Controls.Add(lbl);
            y = lbl.Bottom + 4;
            return lbl;
        }

        Section(Texts.MeetingPlanSubject);
        _subject = UiTheme.Input(120);
        _subject.Text = _meeting.Subject;
        _subject.SetBounds(20, y, 460, _subject.Height);
        Controls.Add(_subject);
        y = _subject.Bottom + 14;

        // A new plan starts at the next half hour; an existing one shows its
        // current occurrence, or its stored start when there is none.
        DateTime local = _isNew
            ? NextHalfHour(DateTime.Now)
            : TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(_meeting.Current(DateTime.UtcNow) ?? _meeting.StartUtc, DateTimeKind.Utc),
                TimeZoneInfo.Local);
        // Goes through MeetingSchedule.ToUtc, the same conversion SaveAsync uses, so an untouched
        // date and time compare equal to this value.
        _shownStartUtc = MeetingSchedule.ToUtc(local, TimeZoneInfo.Local);
        int captions = y;
        Controls.Add(new Label { Text = Texts.MeetingPlanDate, AutoSize = true, ForeColor = UiTheme.TextMuted, Location = new Point(20, captions) });
        Controls.Add(new Label { Text = Texts.MeetingPlanTime, AutoSize = true, ForeColor = UiTheme.TextMuted, Location = new Point(256, captions) });
        Controls.Add(new Label { Text = Texts.MeetingPlanDuration, AutoSize = true, ForeColor = UiTheme.TextMuted, Location = new Point(360, captions) });
        y = captions + 22;
        _date = new DateField
        {
            Culture = PlannedMeetings.Culture,
            MinDate = local.Date < DateTime.Today ? local.Date : DateTime.Today,
            MaxDate = DateTime.Today.AddDays(390),
            Value = local.Date,
            Location = new Point(20, y),
            Width = 226,
        };
        _time = new TimeField { Value = local.TimeOfDay, Location = new Point(256, y), Width = 94 };
        _duration = Choice(360, y, 120);
        foreach (int minutes in Durations)
        {
            _duration.Items.Add(Texts.MeetingPlanMinutes(minutes));
        }
        int durationIndex = Array.IndexOf(Durations, _meeting.Minutes);
        // A stored duration not in Durations falls back to 60 minutes (index 3).
        _duration.SelectedIndex = durationIndex >= 0 ? durationIndex : Array.IndexOf(Durations, 60);
        Controls.AddRange([_date, _time, _duration]);
        y = _date.Bottom + 14;

        Section(Texts.MeetingPlanRepeat);
        _repeat = Choice(20, y, 240);
        foreach (string repeat in MeetingSchedule.Repeats)
        {
            _repeat.Items.Add(PlannedMeetings.RepeatName(repeat));
        }
        // An unknown stored repeat gives IndexOf −1, which Math.Max turns into the first entry.
        _repeat.SelectedIndex = Math.Max(0, Array.IndexOf(MeetingSchedule.Repeats, _meeting.Repeat));
        Controls.Add(_repeat);
        y = _repeat.Bottom + 14;

        Section(Texts.MeetingPlanRecipients);
        _recipients = UiTheme.Input(0);
        _recipients.Multiline = true;
        _recipients.AcceptsReturn = true;
        _recipients.ScrollBars = ScrollBars.Vertical;
        _recipients.Text = string.Join(Environment.NewLine, _meeting.Recipients);
        _recipients.SetBounds(20, y, 460, 96);
        // Recomputes the save button label as addresses are typed or removed.
        _recipients.TextChanged += (_, _) => UpdateSaveText();
        Controls.Add(_recipients);
        y = _recipients.Bottom + 4;
        var hint = new Label
        {
            Text = Texts.MeetingPlanRecipientsHint,
            Font = UiTheme.Caption,
            ForeColor = UiTheme.TextMuted,
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Location = new Point(20, y),
        };
        Controls.Add(hint);
        y = hint.Bottom + 6;

        _copyMe = new CheckBox { Text = Texts.MeetingPlanCopyMe, Checked = _meeting.CopyToMe, AutoSize = true, ForeColor = UiTheme.Text, Location = new Point(20, y) };
        Controls.Add(_copyMe);
        y = _copyMe.Bottom + 14;

        // What someone who joins this meeting may control for the room as a whole.
        Section(Texts.MeetingPermissionsHeading);
        // Checkboxes go in two columns 230 px apart and rows 26 px apart; the fourth permission (p
        // = 3) lands at x 250, one row down.
        int p = 0;
        foreach (MeetingPermission permission in MeetingPermissionNames.Order)
        {
            var cb = new CheckBox
            {
                Text = MeetingPermissionNames.Label(permission),
                Checked = (_meeting.Permissions & permission) != 0,
                AutoSize = true,
                ForeColor = UiTheme.Text,
                Location = new Point(20 + p % 2 * 230, y + p / 2 * 26),
            };
            Controls.Add(cb);
            _allow[permission] = cb;
            p++;
        }
        // Rows are rounded up: five permissions take (5 + 1) / 2 = 3 rows, so y moves by 78.
        y += ((p + 1) / 2) * 26;

        _muteOnEntry = new CheckBox
        {
            Text = Texts.MeetingPlanMuteOnEntry,
            Checked = _meeting.MuteOnEntry,
            AutoSize = true,
            ForeColor = UiTheme.Text,
            Location = new Point(20, y),
        };
        Controls.Add(_muteOnEntry);
        y = _muteOnEntry.Bottom + 12;

        // The sender line names the address only when both the organizer email and the invite
        // token are non-empty.
        string sender = plans.Config.OrganizerEmail;
        _sender = new Label
        {
            Text = sender.Length > 0 && plans.Config.GetInviteToken().Length > 0
                ? Texts.MeetingPlanSender(sender)
                : Texts.MeetingPlanSenderNone,
            Font = UiTheme.Caption,
            ForeColor = UiTheme.TextMuted,
            AutoSize = true,
            MaximumSize = new Size(330, 0),
            Location = new Point(20, y),
        };
        Controls.Add(_sender);
        if (sender.Length > 0)
        {
            var change = new LinkLabel
            {
                Text = Texts.MeetingPlanChangeSender,
                AutoSize = true,
                LinkColor = UiTheme.Accent,
                ActiveLinkColor = UiTheme.AccentHover,
                Font = UiTheme.Caption,
                Location = new Point(360, y),
            };
            // Clearing the token also switches the label to the no-sender text and hides the link,
            // so it can only be used once per opening.
            change.LinkClicked += (_, _) =>
            {
                // Dropping the token leaves no sender until one is set up again.
                plans.Config.SetInviteToken(null);
                _sender.Text = Texts.MeetingPlanSenderNone;
                change.Visible = false;
            };
            Controls.Add(change);
        }
        // Reserves at least 18 px for the link row even when the sender label is shorter.
        y = Math.Max(_sender.Bottom, y + 18) + 6;

        _error = new Label { ForeColor = UiTheme.Danger, AutoSize = false, Location = new Point(20, y), Size = new Size(460, 34) };
        Controls.Add(_error);
        y = _error.Bottom + 8;

        _save = UiTheme.PrimaryButton(Texts.MeetingPlanSaveSend);
        // The client height is set from the final y, so the form fits however tall the wrapped
        // labels became.
        ClientSize = new Size(ClientSize.Width, y + _save.Height + 16);
        _save.SetBounds(ClientSize.Width - 20 - 220, y, 220, _save.Height);
        _save.Click += async (_, _) => await SaveAsync();
        var cancel = UiTheme.SecondaryButton(Texts.Cancel);
        cancel.SetBounds(_save.Left - 110, _save.Top, 100, cancel.Height);
        // Clicking Cancel closes the dialog through its DialogResult without running SaveAsync.
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(_save);
        Controls.Add(cancel);
        CancelButton = cancel;
        UpdateSaveText();
    }

    private static ChoiceField Choice(int x, int y, int width) =>
        new() { Location = new Point(x, y), Width = width };

    /// <summary>The first half hour that is more than ten minutes away, today or
    /// tomorrow — the default start for a new plan.</summary>
    private static DateTime NextHalfHour(DateTime now)
    {
        DateTime day = now.Date;
        // Rounds the time of day up to a multiple of 30 minutes. At 10:15 this gives 10:30, more
        // than ten minutes away, so 10:30 is used. At 10:25 it also gives 10:30, which is too
        // close, so 11:00 is used. At 23:55 it gives midnight, which is too close, so 00:30 the
        // next day is used.
        DateTime start = day.AddMinutes(Math.Ceiling(now.TimeOfDay.TotalMinutes / 30) * 30);
        return start > now.AddMinutes(10) ? start : start.AddMinutes(30);
    }

    /// <summary>"Save and send" when there is someone to send to, otherwise
    /// just "Save".</summary>
    private void UpdateSaveText() =>
        _save.Text = _recipients.Text.Contains('@') || _originalRecipients.Count > 0
            ? Texts.MeetingPlanSaveSend
            : Texts.MeetingPlanSave;

    private async Task SaveAsync()
    {
        // Clears any message left from a failed earlier attempt.
        _error.Text = string.Empty;
        string subject = _subject.Text.Trim();
        if (subject.Length == 0)
        {
            Fail(Texts.MeetingPlanSubjectMissing, _subject);
            return;
        }

        // A link is not accepted as a subject.
        if (LooksLikeLink(subject))
        {
            Fail(Texts.MeetingPlanLink, _subject);
            return;
        }

        // Parse reports the first unparseable address through bad; any such address stops the
        // save.
        var recipients = MeetingAddresses.Parse(_recipients.Text, out string? bad);
        if (bad is not null)
        {
            Fail(Texts.MeetingPlanBadEmail(bad), _recipients);
            return;
        }

        // Recipients must stay below the limit: 24 at most when licensed, otherwise 5.
        int maxGuests = _plans.Config.Licensed ? 25 : 6;
        if (recipients.Count > maxGuests - 1)
        {
            Fail(Texts.MeetingPlanTooMany, _recipients);
            return;
        }

        string repeat = MeetingSchedule.Repeats[Math.Max(0, _repeat.SelectedIndex)];
        DateTime local = _date.Value.Date + _time.Value;
        // A weekday series that would start on a weekend moves to Monday, e.g. a Saturday start
        // moves forward two days.
        if (repeat == "weekdays")
        {
            while (local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            {
                local = local.AddDays(1);
            }
        }
        // Monthly repeats are refused on days 29–31, since not every month has those days.
        if (repeat == "monthly" && local.Day > 28)
        {
            Fail(Texts.MeetingPlanMonthDay, _date);
            return;
        }

        var zone = TimeZoneInfo.Local;
        DateTime startUtc = MeetingSchedule.ToUtc(local, zone);
        int minutes = Durations[Math.Max(0, _duration.SelectedIndex)];
        bool repeats = MeetingSchedule.IsRepeating(repeat);
        // The check uses the end time, so a one-off meeting already in progress is still accepted;
        // repeating meetings skip it.
        if (startUtc.AddMinutes(minutes) < DateTime.UtcNow && !repeats)
        {
            Fail(Texts.MeetingPlanPast, _time);
            return;
        }

        // Covers only what invitees see; permissions and mute-on-entry are compared separately so
        // that they alone never trigger sending.
        bool changed =
            _isNew
            || _meeting.Subject != subject
            || startUtc != _shownStartUtc
            || _meeting.Minutes != minutes
            || _meeting.Repeat != repeat
            || _meeting.TimeZone != zone.Id
            || !_meeting.Recipients.SequenceEqual(recipients)
            || _meeting.CopyToMe != _copyMe.Checked;

        // Folds the flags of all checked boxes into one value, starting from None.
        var permissions = _allow.Where(p => p.Value.Checked)
            .Aggregate(MeetingPermission.None, (all, p) => all | p.Key);
        bool lockedChanged = _meeting.Permissions != permissions
            || _meeting.MuteOnEntry != _muteOnEntry.Checked;

        if (!changed)
        {
            // Nothing that invitees see has changed: only the room settings are
            // stored, locally and without sending anything.
            if (lockedChanged)
            {
                _meeting.Permissions = permissions;
                _meeting.MuteOnEntry = _muteOnEntry.Checked;
                _plans.SaveLocal();
            }
            DialogResult = DialogResult.OK;
            Close();
            return;
        }

        // An update bumps the invite's sequence only once invites have been sent.
        if (!_isNew && _meeting.InvitesSent)
        {
            // A new meeting, or one whose invites were never sent, keeps its sequence.
            _meeting.Sequence++;
        }
        _meeting.Subject = subject;
        // An unchanged start keeps the stored one.
        if (_isNew || startUtc != _shownStartUtc)
        {
            _meeting.StartUtc = startUtc;
        }
        _meeting.Minutes = minutes;
        _meeting.Repeat = repeat;
        _meeting.TimeZone = zone.Id;
        _meeting.Recipients = recipients;
        _meeting.CopyToMe = _copyMe.Checked;
        // Those already invited but no longer on the list.
        var removed = _originalRecipients.Where(r => !recipients.Contains(r)).ToList();
        _meeting.Permissions = permissions;
        _meeting.MuteOnEntry = _muteOnEntry.Checked;

        // Disabled so a second click cannot start another save while this one is awaited.
        _save.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // If this throws, the wait cursor is still cleared, but the form neither closes nor
            // sets Result.
            Result = await _plans.SaveAsync(this, _meeting, removed, _isNew);
        }
        finally
        {
            UseWaitCursor = false;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private static bool LooksLikeLink(string text) =>
        text.Contains("://", StringComparison.Ordinal)
        || text.Contains("www.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the message in the error label and moves focus to the control that needs fixing;
    /// callers return right after.
    /// </summary>
    private void Fail(string message, Control focus)
    {
        _error.Text = message;
        focus.Focus();
    }
}
