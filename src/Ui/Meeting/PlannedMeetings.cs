using System.Globalization;
using System.Windows.Forms;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;

namespace RemoteDesktop.App.Ui.Meeting;

/// <summary>
/// The business rules behind the planned meetings, kept apart from their window: visibility and
/// ordering of the meetings, and the relay calls that send and cancel an invitation.
/// </summary>
internal sealed class PlannedMeetings
{
    private readonly AppConfig _config;
    private readonly Action _save;
    /// <summary>
    /// Kept only in memory for this instance, never written to the config.
    /// </summary>
    private bool _mailOff;                            // the relay sends no mail for this installation

    /// <summary>A meeting that has finished stays visible this long, then disappears from the list.</summary>
    private static readonly TimeSpan KeepEnded = TimeSpan.FromDays(7);

    /// <summary>Who the invitation is from — the Windows user name unless the window supplies another.</summary>
    public Func<string> OrganizerName { get; set; } = () => Environment.UserName;

    public PlannedMeetings(AppConfig config, Action save) => (_config, _save) = (config, save);

    /// <summary>Raised after a change that must be redrawn — the file is already written.</summary>
    public event Action? Changed;

    public AppConfig Config => _config;

    /// <summary>Every meeting, sorted by the start of its next occurrence — a meeting that has
    /// finished goes last, ordered by its start.</summary>
    public List<(PlannedMeeting M, DateTime? Current)> Ordered(DateTime nowUtc)
        => _config.PlannedMeetings
            .Select(m => (m, current: m.Current(nowUtc)))
            .OrderBy(p => p.current is null)                 // in progress and upcoming first, ended last
            .ThenBy(p => p.current ?? p.m.StartUtc)
            .ToList();

    /// <summary>The nearest upcoming occurrence, or <c>null</c> when there is none.</summary>
    public (PlannedMeeting M, DateTime Current)? Next(DateTime nowUtc)
        => Ordered(nowUtc).Where(p => p.Current is not null).Select(p => (p.M, p.Current!.Value))
            .Cast<(PlannedMeeting, DateTime)?>().FirstOrDefault();

    /// <summary>Deletes a one-off meeting that ended more than a week ago. A meeting that repeats is
    /// never touched: its next occurrence is what matters, not its first.</summary>
    public void Prune(DateTime nowUtc)
    {
        // A one-off meeting starting Monday 10:00 for 60 minutes ends at 11:00 and is removed once
        // now is past the next Monday at 11:00.
        var removed = _config.PlannedMeetings.RemoveAll(m =>
            !MeetingSchedule.IsRepeating(m.Repeat) && m.StartUtc.AddMinutes(m.Minutes) + KeepEnded < nowUtc);
        if (removed > 0) Saved();
    }

    /// <summary>Saves changes that send nothing.</summary>
    public void SaveLocal() => Saved();

    /// <summary>
    /// The file is written before Changed fires, as handlers expect.
    /// </summary>
    private void Saved() { _save(); Changed?.Invoke(); }

    /// <summary>The culture of the program's language, or the current one when it is unknown.</summary>
    public static CultureInfo Culture
    {
        get
        {
            try
            {
                return CultureInfo.GetCultureInfo(Texts.EffectiveCode);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentCulture;
            }
        }
    }

    /// <summary>
    /// SpecifyKind stops ConvertTimeFromUtc from throwing on a value whose kind is Local, and
    /// treats an unspecified kind as UTC.
    /// </summary>
    public static string When(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local)
            .ToString("ddd d MMM HH:mm", Culture);

    public static string WhenLong(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local)
            .ToString("dddd, d MMMM yyyy HH:mm", Culture);

    /// <summary>
    /// Any unknown value is shown as not repeating.
    /// </summary>
    public static string RepeatName(string repeat) => repeat switch
    {
        "daily" => Texts.MeetingRepeatDaily,
        "weekdays" => Texts.MeetingRepeatWeekdays,
        "weekly" => Texts.MeetingRepeatWeekly,
        "monthly" => Texts.MeetingRepeatMonthly,
        _ => Texts.MeetingRepeatNone,
    };

    /// <summary>The text that goes in the message, with the date in the local time zone.</summary>
    public static string InvitationText(PlannedMeeting m, DateTime nowUtc)
    {
        // A meeting with no coming occurrence shows its first start.
        var date = WhenLong(m.Current(nowUtc) ?? m.StartUtc);
        if (MeetingSchedule.IsRepeating(m.Repeat)) date += " · " + RepeatName(m.Repeat);
        return Texts.MeetingPlanInviteText(m.Subject, date, Credentials.FormatSessionId(m.Id), m.GetPassword());
    }

    /// <summary>
    /// Saves the meeting and sends its invitation through the relay; recipients that were removed get a
    /// cancellation first. Returns the line for the list and whether the text still has to go by mail.
    /// </summary>
    public async Task<(string Line, bool UseMail)> SaveAsync(IWin32Window owner, PlannedMeeting meeting,
                                                     IReadOnlyList<string> removed, bool isNew)
    {
        if (isNew) _config.PlannedMeetings.Add(meeting);
        // Cleared and saved before any relay call, so a failed send leaves the meeting stored but
        // marked unsent; DeleteAsync tells recipients only when this flag is true.
        meeting.InvitesSent = false;
        Saved();

        var client = new MeetingInviteClient(_config.RelayUrl);
        // Only a stale token or a taken number loops back; each retries with a fresh token or a
        // new id. Three such failures in a row end with the network message below.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var token = _config.GetInviteToken();
            if (token.Length == 0 && !_mailOff)
            {
                switch (Verify(owner))
                {
                    // This break leaves only the switch: the send goes ahead with an empty token,
                    // and once _mailOff is set the dialog is not shown again.
                    case VerifyResult.MailOff: break;
                    case VerifyResult.Cancelled: return (Texts.MeetingPlanSendFailed(Texts.Cancel), true);
                    default: token = _config.GetInviteToken(); break;
                }
            }
            try
            {
                // Removed recipients are cancelled before the new list is invited, and the
                // organiser gets no copy of that cancellation.
                if (removed.Count > 0)
                    await client.SendAsync(Request(meeting, token, removed, cancel: true, release: false, copy: false), CancellationToken.None);
                var (count, announced) = await client.SendAsync(
                    Request(meeting, token, meeting.Recipients, cancel: false, release: false, copy: meeting.CopyToMe), CancellationToken.None);
                // False means the relay accepted the request but mailed nothing, so the caller
                // must send the text itself.
                meeting.InvitesSent = announced;
                Saved();
                return announced ? (Texts.MeetingPlanSent(count), false) : (Texts.MeetingPlanMailOff, true);
            }
            catch (MeetingInviteException ex) when (ex.Code == "TOKEN")
            {
                // Clearing the token makes the next attempt open the verification dialog again. It
                // uses _save rather than Saved because the list shows nothing new.
                _config.SetInviteToken(null);                // stale — ask for a new one
                _save();
            }
            catch (MeetingInviteException ex) when (ex.Code == "TAKEN" && meeting.Sequence == 0)
            {
                // A new number is drawn only while Sequence is 0. Otherwise TAKEN falls through to
                // the general handler and is reported as a failure.
                meeting.Id = Credentials.NewSessionId();     // by another organiser — draw a new number
                Saved();
            }
            catch (MeetingInviteException ex)
            {
                return (Texts.MeetingPlanSendFailed(Describe(ex)), true);
            }
        }
        return (Texts.MeetingPlanSendFailed(Texts.MeetingPlanNetwork), true);
    }

    /// <summary>
    /// After confirmation, cancels the meeting on the relay — its recipients are told when the
    /// invitations had been sent — and removes it from the list. When the relay cannot be reached the
    /// user decides whether to remove it anyway. Returns whether it was removed.
    /// </summary>
    public async Task<bool> DeleteAsync(IWin32Window owner, PlannedMeeting meeting)
    {
        if (MessageBox.Show(owner, Texts.MeetingPlanDeleteConfirm(meeting.Subject), Texts.MeetingPlannedTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;

        try
        {
            var client = new MeetingInviteClient(_config.RelayUrl);
            // When no invitations went out, nobody is told, but the cancel and release request is
            // still sent.
            var targets = meeting.InvitesSent ? meeting.Recipients.ToArray() : Array.Empty<string>();
            await client.SendAsync(
                Request(meeting, _config.GetInviteToken(), targets, cancel: true, release: true,
                    copy: meeting.InvitesSent && meeting.CopyToMe),
                CancellationToken.None);
        }
        catch (MeetingInviteException ex)
        {
            // Only relay errors reach here. If the user agrees, the meeting is removed locally
            // even though the relay still holds it.
            if (MessageBox.Show(owner, Texts.MeetingPlanDeleteOffline(Describe(ex)), Texts.MeetingPlannedTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;
        }
        _config.PlannedMeetings.Remove(meeting);
        Saved();
        return true;
    }

    /// <summary>
    /// Cancellations carry an empty password. Start gets UTC kind, so the offset is always zero.
    /// </summary>
    private MeetingInviteRequest Request(PlannedMeeting m, string token, IEnumerable<string> recipients,
                                         bool cancel, bool release, bool copy) => new()
    {
        Token = token,
        Id = m.Id,
        Key = m.GetKey(),
        Password = cancel ? "" : m.GetPassword(),
        Subject = m.Subject,
        OrganizerName = OrganizerName(),
        Start = new DateTimeOffset(DateTime.SpecifyKind(m.StartUtc, DateTimeKind.Utc)),
        Minutes = m.Minutes,
        Repeat = m.Repeat,
        TimeZone = MeetingSchedule.IanaId(m.Zone),
        Uid = m.Uid,
        Sequence = m.Sequence,
        Cancel = cancel,
        Release = release,
        Recipients = recipients.ToArray(),
        CopyToOrganizer = copy,
        Language = Texts.EffectiveCode,
        License = _config.GetLicense(),
    };

    /// <summary>
    /// Verifies the organiser's address with the relay through a dialog. On success the address and
    /// the token are saved. When the relay sends no mail for this installation, that is remembered.
    /// </summary>
    private VerifyResult Verify(IWin32Window owner)
    {
        using var form = new EmailVerifyForm(_config.RelayUrl, _config.OrganizerEmail);
        var result = form.ShowDialog(owner);
        // Checked before the dialog result, so a relay that sends no mail wins even if the dialog
        // was cancelled.
        if (form.MailOff)
        {
            _mailOff = true;
            return VerifyResult.MailOff;
        }
        if (result != DialogResult.OK || form.Token is null) return VerifyResult.Cancelled;

        _config.OrganizerEmail = form.Email;
        _config.SetInviteToken(form.Token);
        _save();
        return VerifyResult.Verified;
    }

    /// <summary>
    /// An unknown code is shown to the user as it stands.
    /// </summary>
    public static string Describe(MeetingInviteException ex) => ex.Code switch
    {
        "NETWORK" => Texts.MeetingPlanNetwork,
        "UNSUPPORTED" => Texts.MeetingPlanUnsupported,    // an old relay
        "TOOMANY" or "LIMIT" or "DAILY" => Texts.MeetingPlanLimit,
        "LINK" => Texts.MeetingPlanLink,
        "RECIPIENTS" => Texts.MeetingPlanTooMany,
        _ => ex.Code,
    };

    /// <summary>How a dialog answered the verification request.</summary>
    private enum VerifyResult
    {
        /// <summary>The code was checked — the token is saved.</summary>
        Verified,

        /// <summary>The relay sends no mail for this installation.</summary>
        MailOff,

        /// <summary>The dialog was left without a token.</summary>
        Cancelled,
    }
}
