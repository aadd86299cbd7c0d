using RemoteDesktop.App.Ui.Meeting;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui;

internal sealed partial class MainForm
{
    private string _operatorName = Environment.UserName;
    private PlannedMeetings? _plans;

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
        join.Click += (_, _) => MeetingForm.Join(this, _config, new string(id.Text.Where(char.IsDigit).ToArray()), password.Text.Trim(), _operatorName);

        _plans ??= new PlannedMeetings(_config, () => _config.Save(AppConfig.UserPath)) { OrganizerName = () => _operatorName };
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
                list.Items.Add(new ListViewItem([m.Subject, PlannedMeetings.When(current ?? m.StartUtc), Credentials.FormatSessionId(m.Id)]) { Tag = m });
        }
        PlannedMeeting? Chosen() => list.SelectedItems.Count > 0 ? (PlannedMeeting)list.SelectedItems[0].Tag! : null;
        _plans.Changed += () => Ui(Fill);
        Fill();

        var buttons = new FlowLayoutPanel { Location = new Point(16, 170), Size = new Size(600, 36), BackColor = UiTheme.Background };
        var add = UiTheme.SecondaryButton(Texts.MainPlanNew);
        add.Click += (_, _) => { using var form = new PlanMeetingForm(_plans, null); form.ShowDialog(this); };
        var edit = UiTheme.SecondaryButton(Texts.MainPlanEdit);
        edit.Click += (_, _) => { if (Chosen() is { } m) { using var form = new PlanMeetingForm(_plans, m); form.ShowDialog(this); } };
        var delete = UiTheme.SecondaryButton(Texts.MainPlanDelete);
        delete.Click += async (_, _) => { if (Chosen() is { } m) await _plans.DeleteAsync(this, m); };
        var startPlanned = UiTheme.PrimaryButton(Texts.MainPlanStart);
        startPlanned.Click += (_, _) => { if (Chosen() is { } m) MeetingForm.StartPlanned(this, _config, _operatorName, m); };
        buttons.Controls.AddRange([add, edit, delete, startPlanned]);

        page.Controls.AddRange([
            Caption(Texts.MainYourName, 16, 16), name, start,
            Caption(Texts.MainMeetingId, 300, 16), id, Caption(Texts.Password, 300, 70), password, join,
            buttons, list]);
        return page;
    }
}
