using System.Text.Json.Serialization;
using RemoteDesktop.Core.Meeting;

namespace RemoteDesktop.Core.Config;

/// <summary>A meeting planned ahead: its schedule, invitees and the number reserved for it on the server.</summary>
public sealed class PlannedMeeting
{
    public static PlannedMeeting Create() => new()
    {
        Id = Credentials.NewSessionId(),
        Uid = Guid.NewGuid().ToString("N") + "@deskwarp",
        Key = Credentials.NewPassword(24),
        Password = Credentials.NewPassword(),
        Repeat = MeetingSchedule.Repeats[0],
        TimeZone = TimeZoneInfo.Local.Id,
    };

    public string Id { get; set; } = "";
    public string Uid { get; set; } = "";
    public int Sequence { get; set; }
    public string Subject { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public int Minutes { get; set; } = 60;
    public string Repeat { get; set; } = "none";
    public string TimeZone { get; set; } = "";

    /// <summary>The zone the start was entered in; the local one when it is unknown here.</summary>
    [JsonIgnore]
    public TimeZoneInfo Zone
    {
        get
        {
            try
            {
                return TimeZone.Length > 0 ? TimeZoneInfo.FindSystemTimeZoneById(TimeZone) : TimeZoneInfo.Local;
            }
            catch (Exception)
            {
                return TimeZoneInfo.Local;
            }
        }
    }

    public List<string> Recipients { get; set; } = [];
    public bool CopyToMe { get; set; }
    public MeetingPermission Permissions { get; set; } = MeetingPermission.All;
    public bool MuteOnEntry { get; set; }
    public bool InvitesSent { get; set; }

    /// <summary>The organiser's secret for the reservation of <see cref="Id"/> on the server.</summary>
    public string Key { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>
    /// The start of the occurrence in progress, else of the next one; null once a one-off has ended.
    /// Repeats keep the wall-clock time of the first start in <see cref="Zone"/> and never come before it.
    /// </summary>
    public DateTime? Current(DateTime nowUtc)
    {
        var start = DateTime.SpecifyKind(StartUtc, DateTimeKind.Utc);
        var now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        if (!MeetingSchedule.IsRepeating(Repeat))
            return now < start.AddMinutes(Minutes) ? start : null;

        var zone = Zone;
        var first = TimeZoneInfo.ConvertTimeFromUtc(start, zone);
        // From yesterday, as a meeting that began then may still be running.
        var day = TimeZoneInfo.ConvertTimeFromUtc(now, zone).Date.AddDays(-1);
        if (day < first.Date)
            day = first.Date;
        for (; ; day = day.AddDays(1))
        {
            var falls = Repeat switch
            {
                "weekdays" => day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
                "weekly" => day.DayOfWeek == first.DayOfWeek,
                "monthly" => day.Day == Math.Min(first.Day, DateTime.DaysInMonth(day.Year, day.Month)),
                _ => true,
            };
            var at = MeetingSchedule.ToUtc(day + first.TimeOfDay, zone);
            if (falls && at >= start && now < at.AddMinutes(Minutes))
                return at;
        }
    }

    public string GetKey() => Key ?? "";

    public string GetPassword() => Password ?? "";

    public MeetingSession.Plan ToPlan() => new(Id, GetKey(), GetPassword());
}
