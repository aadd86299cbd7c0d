using System.Text.Json.Serialization;
using RemoteDesktop.Core.Meeting;

namespace RemoteDesktop.Core.Config;

public sealed class PlannedMeeting
{
    public static PlannedMeeting Create() => throw new NotImplementedException("#12");
    public string Id { get; set; } = "";
    public string Uid { get; set; } = "";
    public int Sequence { get; set; }
    public string Subject { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public int Minutes { get; set; } = 60;
    public string Repeat { get; set; } = "none";
    public string TimeZone { get; set; } = "";
    [JsonIgnore]
    public TimeZoneInfo Zone => throw new NotImplementedException("#12");
    public List<string> Recipients { get; set; } = [];
    public bool CopyToMe { get; set; }
    public MeetingPermission Permissions { get; set; } = MeetingPermission.All;
    public bool MuteOnEntry { get; set; }
    public bool InvitesSent { get; set; }
    public DateTime? Current(DateTime nowUtc) => throw new NotImplementedException("#12");
    public string GetKey() => throw new NotImplementedException("#12");
    public string GetPassword() => throw new NotImplementedException("#12");
    public MeetingSession.Plan ToPlan() => throw new NotImplementedException("#12");
}
