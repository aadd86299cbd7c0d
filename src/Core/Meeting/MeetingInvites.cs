namespace RemoteDesktop.Core.Meeting;

public static class MeetingSchedule
{
    public static readonly string[] Repeats = ["none", "daily", "weekdays", "weekly", "monthly"];
    public static bool IsRepeating(string repeat) => throw new NotImplementedException("#12");
    public static DateTime ToUtc(DateTime local, TimeZoneInfo zone) => throw new NotImplementedException("#12");
    public static string IanaId(TimeZoneInfo zone) => throw new NotImplementedException("#12");
}

public static class MeetingAddresses
{
    public static string? Normalize(string text) => throw new NotImplementedException("#12");
    public static List<string> Parse(string text, out string? bad) => throw new NotImplementedException("#12");
}

public sealed class MeetingInviteRequest
{
    public string Token { get; set; } = "";
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public string Password { get; set; } = "";
    public string Subject { get; set; } = "";
    public string OrganizerName { get; set; } = "";
    public DateTimeOffset Start { get; set; }
    public int Minutes { get; set; }
    public string Repeat { get; set; } = "";
    public string TimeZone { get; set; } = "";
    public string Uid { get; set; } = "";
    public int Sequence { get; set; }
    public bool Cancel { get; set; }
    public bool Release { get; set; }
    public string[] Recipients { get; set; } = [];
    public bool CopyToOrganizer { get; set; }
    public string Language { get; set; } = "";
    public string License { get; set; } = "";
}

public sealed class MeetingInviteException(string code, string? message = null) : Exception(message ?? code)
{
    public string Code { get; } = code;
}

public sealed class MeetingInviteClient(string relayUrl)
{
    public Task RequestCodeAsync(string email, string language, CancellationToken ct = default) => throw new NotImplementedException("#12");
    public Task<string> ConfirmCodeAsync(string email, string code, CancellationToken ct = default) => throw new NotImplementedException("#12");
    public Task<(int Count, bool Announced)> SendAsync(MeetingInviteRequest request, CancellationToken ct) => throw new NotImplementedException("#12");
}
