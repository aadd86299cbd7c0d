using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Meeting;

public static class MeetingSchedule
{
    public static readonly string[] Repeats = ["none", "daily", "weekdays", "weekly", "monthly"];

    private static readonly Dictionary<string, string> WindowsZones = new()
    {
        ["Turkey Standard Time"] = "Europe/Istanbul", ["GMT Standard Time"] = "Europe/London",
        ["W. Europe Standard Time"] = "Europe/Berlin", ["Romance Standard Time"] = "Europe/Paris",
        ["Central Europe Standard Time"] = "Europe/Budapest", ["Central European Standard Time"] = "Europe/Warsaw",
        ["GTB Standard Time"] = "Europe/Bucharest", ["FLE Standard Time"] = "Europe/Kiev",
        ["E. Europe Standard Time"] = "Europe/Chisinau", ["Russian Standard Time"] = "Europe/Moscow",
        ["Azerbaijan Standard Time"] = "Asia/Baku", ["Arabian Standard Time"] = "Asia/Dubai",
        ["Arab Standard Time"] = "Asia/Riyadh", ["Israel Standard Time"] = "Asia/Jerusalem",
        ["Iran Standard Time"] = "Asia/Tehran", ["India Standard Time"] = "Asia/Kolkata",
        ["Eastern Standard Time"] = "America/New_York", ["Central Standard Time"] = "America/Chicago",
        ["Mountain Standard Time"] = "America/Denver", ["Pacific Standard Time"] = "America/Los_Angeles",
    };

    public static bool IsRepeating(string repeat) => Array.IndexOf(Repeats, repeat) > 0;

    /// <summary>
    /// A wall-clock time in <paramref name="zone"/> as UTC. A time in the gap of a clock change is
    /// taken with the offset before it (so it moves forward), an ambiguous one with the standard offset.
    /// </summary>
    public static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
    {
        var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return DateTime.SpecifyKind(wall - zone.GetUtcOffset(wall), DateTimeKind.Utc);
    }

    /// <summary>The IANA name of a zone; Windows names are mapped, others fall back to their base offset.</summary>
    public static string IanaId(TimeZoneInfo zone)
    {
        if (zone.Id.Contains('/') || zone.Id == "UTC")
            return zone.Id;
        if (WindowsZones.TryGetValue(zone.Id, out var iana))
            return iana;
        var hours = (int)zone.BaseUtcOffset.TotalHours;
        return hours == 0 ? "UTC" : $"Etc/GMT{(hours > 0 ? "-" : "+")}{Math.Abs(hours)}";
    }
}

public static class MeetingAddresses
{
    /// <summary>One trimmed address with its domain in lower case, or null when it is not one.</summary>
    public static string? Normalize(string text)
    {
        var s = (text ?? "").Trim();
        var at = s.IndexOf('@');
        if (s.Length > 254 || at < 1 || at != s.LastIndexOf('@') || s.Any(char.IsWhiteSpace))
            return null;
        var domain = s.Substring(at + 1).ToLowerInvariant();
        return domain.IndexOf('.') > 0 && !domain.EndsWith(".") && !domain.Contains("..")
            ? s.Substring(0, at + 1) + domain
            : null;
    }

    /// <summary>Addresses split by lines, commas, semicolons or spaces, without repeats; the first bad one goes out.</summary>
    public static List<string> Parse(string text, out string? bad)
    {
        bad = null;
        var list = new List<string>();
        foreach (var part in (text ?? "").Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (Normalize(part) is not { } address)
                bad ??= part;
            else if (!list.Contains(address, StringComparer.OrdinalIgnoreCase))
                list.Add(address);
        }
        return list;
    }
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

/// <summary>A refusal by the server (its code) or NETWORK / UNSUPPORTED from the client.</summary>
public sealed class MeetingInviteException(string code, string? message = null) : Exception(message ?? code)
{
    public string Code { get; } = code;
}

/// <summary>Verifies the organiser's address and sends invitations through the server, one link per call.</summary>
public sealed class MeetingInviteClient(string relayUrl)
{
    public Task RequestCodeAsync(string email, string language, CancellationToken ct = default) =>
        CallAsync(MessageType.InviteCode, new PayloadWriter().Text(email).Text(language), ct);

    /// <summary>Returns the token that lets invitations go out from this address.</summary>
    public async Task<string> ConfirmCodeAsync(string email, string code, CancellationToken ct = default)
    {
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        using var reply = await CallAsync(MessageType.InviteConfirm, new PayloadWriter().Text(email).Text(digits), ct);
        return reply.Text();
    }

    /// <summary>The number of recipients mailed, and whether the server mailed at all.</summary>
    public async Task<(int Count, bool Announced)> SendAsync(MeetingInviteRequest request, CancellationToken ct)
    {
        var w = new PayloadWriter().Text(request.Token).Text(request.Id).Text(request.Key).Text(request.Password)
            .Text(request.Subject).Text(request.OrganizerName).Long(request.Start.UtcTicks).Int(request.Minutes)
            .Text(request.Repeat).Text(request.TimeZone).Text(request.Uid).Int(request.Sequence)
            .Bool(request.Cancel).Bool(request.Release).Int(request.Recipients.Length);
        foreach (var to in request.Recipients)
            w.Text(to);
        w.Bool(request.CopyToOrganizer).Text(request.Language).Text(request.License);
        using var reply = await CallAsync(MessageType.InviteSend, w, ct);
        return (reply.Int(), reply.Bool());
    }

    private async Task<PayloadReader> CallAsync(byte type, PayloadWriter request, CancellationToken ct)
    {
        (byte Type, byte[] Payload)? reply;
        try
        {
            using var link = await FrameLink.ConnectAsync(relayUrl, ct);
            link.Send(type, request.ToArray());
            reply = await link.ReceiveAsync(ct);
        }
        catch (Exception ex)
        {
            throw new MeetingInviteException("NETWORK", ex.Message);
        }
        // A server without invitations closes the link unanswered.
        if (reply is not { } frame)
            throw new MeetingInviteException("UNSUPPORTED");
        var r = new PayloadReader(frame.Payload);
        if (frame.Type == MessageType.InviteFailed)
            throw new MeetingInviteException(r.Text());
        return r;
    }
}
