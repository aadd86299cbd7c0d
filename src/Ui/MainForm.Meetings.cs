using RemoteDesktop.App.Ui.Meeting;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private string _operatorName = Environment.UserName;
    private PlannedMeetings? _plans;
    private Action? _redrawPlans;
    private readonly HashSet<string> _reminded = [];

    private TabPage BuildMeetingsTab()
    {
        var page = Page(Texts.MainMeetingsTab);
        var name = Box(16, 36, 220, _operatorName);
        name.TextChanged += (_, _) => _operatorName = name.Text.Trim();
        var start = Place(UiTheme.PrimaryButton(Texts.MainMeetingStart), 16, 76, 220);
        start.Click += (_, _) => MeetingForm.StartNew(this, _config, _operatorName);
        var id = Box(300, 36, 180);
        var password = Box(300, 90, 180);
        var join = Place(UiTheme.SecondaryButton(Texts.MainMeetingJoin), 300, 130, 180);
        join.Click += (_, _) =>
        {
            var meetingId = new string(id.Text.Where(char.IsDigit).ToArray());
            if (Credentials.IsValidSessionId(meetingId))
                MeetingForm.Join(this, _config, meetingId, password.Text.Trim(), _operatorName);
            else
                ShowError(Texts.MeetingErrorPassword);
        };

        if (_plans is null)
        {
            _plans = new PlannedMeetings(_config, () => _config.Save(AppConfig.UserPath)) { OrganizerName = () => _operatorName };
            _plans.Changed += () => Ui(() => _redrawPlans?.Invoke());
            var timer = new System.Windows.Forms.Timer { Interval = 30_000, Enabled = true };
            timer.Tick += (_, _) => CheckPlans();
        }
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = UiTheme.Surface, ForeColor = UiTheme.Text, BorderStyle = BorderStyle.None,
            Location = new Point(16, 210), Size = new Size(600, 200), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        list.Columns.Add(Texts.MeetingPlanSubject, 220);
        list.Columns.Add(Texts.MeetingPlanDate, 220);
        list.Columns.Add(Texts.MainMeetingId, 140);
        void Fill()
        {
            list.Items.Clear();
            foreach (var (m, current) in _plans.Ordered(DateTime.UtcNow))
            {
                var when = PlannedMeetings.When(current ?? m.StartUtc)
                    + (MeetingSchedule.IsRepeating(m.Repeat) ? " · " + PlannedMeetings.RepeatName(m.Repeat) : "");
                list.Items.Add(new ListViewItem([m.Subject, when, Credentials.FormatSessionId(m.Id)])
                    { Tag = m, ForeColor = current is null ? UiTheme.TextMuted : UiTheme.Text });
            }
        }
        PlannedMeeting? Chosen() => list.SelectedItems.Count > 0 ? (PlannedMeeting)list.SelectedItems[0].Tag! : null;
        _redrawPlans = Fill;
        _plans.Prune(DateTime.UtcNow);
        Fill();

        var status = new Label
        {
            AutoSize = false, Location = new Point(16, 116), Size = new Size(270, 48), ForeColor = UiTheme.TextMuted, Font = UiTheme.Caption
        };
        void Plan(PlannedMeeting? m)
        {
            using var form = new PlanMeetingForm(_plans, m);
            if (form.ShowDialog(this) != DialogResult.OK || form.Result is not { } result)
                return;
            status.Text = result.Line;
            // Set when the server mailed nothing: the invitation has to go out by hand.
            if (result.UseMail)
                MessageBox.Show(this, result.Line + "\n\n" + PlannedMeetings.InvitationText(m ?? _config.PlannedMeetings.Last(), DateTime.UtcNow),
                    Texts.MeetingPlannedTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        var buttons = new FlowLayoutPanel { Location = new Point(16, 170), Size = new Size(600, 36), BackColor = UiTheme.Background };
        var add = UiTheme.SecondaryButton(Texts.MainPlanNew);
        add.Click += (_, _) => Plan(null);
        var edit = UiTheme.SecondaryButton(Texts.MainPlanEdit);
        edit.Click += (_, _) => { if (Chosen() is { } m) Plan(m); };
        var delete = UiTheme.SecondaryButton(Texts.MainPlanDelete);
        delete.Click += async (_, _) => { if (Chosen() is { } m) await _plans.DeleteAsync(this, m); };
        var startPlanned = UiTheme.PrimaryButton(Texts.MainPlanStart);
        startPlanned.Click += (_, _) => { if (Chosen() is { } m) MeetingForm.StartPlanned(this, _config, _operatorName, m); };
        var copy = UiTheme.SecondaryButton(Texts.MainPlanCopy);
        copy.Click += (_, _) =>
        {
            if (Chosen() is { } m)
                Clipboard.SetText(PlannedMeetings.InvitationText(m, DateTime.UtcNow).Replace("\n", Environment.NewLine));
        };
        buttons.Controls.AddRange([add, edit, delete, copy, startPlanned]);

        page.Controls.AddRange([
            Caption(Texts.MainYourName, 16, 16), name, start,
            Caption(Texts.MainMeetingId, 300, 16), id, Caption(Texts.Password, 300, 70), password, join,
            buttons, list, status]);
        return page;
    }

    /// <summary>Every half minute: drops old one-offs, redraws the list and reminds of the next meeting shortly before it.</summary>
    private void CheckPlans()
    {
        var now = DateTime.UtcNow;
        _plans!.Prune(now);
        _redrawPlans?.Invoke();
        if (_plans.Next(now) is { } next && next.Current >= now && next.Current - now <= TimeSpan.FromMinutes(5)
            && _reminded.Add(next.M.Id + next.Current.Ticks))
            new MeetingReminderForm(next.M, next.Current, () => MeetingForm.StartPlanned(this, _config, _operatorName, next.M)).Show();
    }
}
