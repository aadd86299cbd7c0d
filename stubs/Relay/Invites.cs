// Stand-in for the server's invitation service and its mail service: mail is written as .eml files to --outbox.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace DeskWarp.Relay;

/// <summary>Verification codes and tokens, reserved meeting numbers, invitations and cancellations.</summary>
internal sealed partial class RelayServer
{
    private readonly ConcurrentDictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _tokens = new();
    private readonly Dictionary<string, string> _reserved = new();   // meeting number -> organiser key
    private int _mails;

    private sealed class Refusal(string code) : Exception(code);

    private bool MailOff => Setting("mailoff") == "true";

    /// <summary>Whether a room may open under this number: not while another key has it reserved.</summary>
    internal bool MayOpen(string id, string key)
    {
        lock (_reserved)
            return !_reserved.TryGetValue(id, out var owner) || owner == key;
    }

    private partial Task ServeInviteAsync(FrameLink link, byte type, byte[] payload)
    {
        using var r = new PayloadReader(payload);
        try
        {
            link.Send(InviteOk, type switch
            {
                InviteCode => RequestCode(r.Text(), r.Text()),
                InviteConfirm => ConfirmCode(r.Text(), r.Text()),
                InviteSend => Invite(r),
                _ => throw new Refusal("UNSUPPORTED"),
            });
        }
        catch (Refusal ex)
        {
            link.Send(InviteFailed, new PayloadWriter().Text(ex.Message).ToArray());
        }
        return Task.CompletedTask;
    }

    private byte[] RequestCode(string email, string language)
    {
        if (MailOff)
            throw new Refusal("MAILOFF");
        var code = (BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0) % 1_000_000).ToString("D6");
        _codes[email] = code;
        var tr = language == "tr";
        Mail(email, (tr ? "DeskWarp doğrulama kodu: " : "DeskWarp verification code: ") + code,
            (tr ? "Adresinizi doğrulamak için bu kodu DeskWarp'a girin: " : "Enter this code in DeskWarp to verify your address: ") + code);
        return [];
    }

    private byte[] ConfirmCode(string email, string code)
    {
        if (!_codes.TryGetValue(email, out var sent) || sent != code)
            throw new Refusal("CODE");
        _codes.TryRemove(email, out _);
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = email;
        return new PayloadWriter().Text(token).ToArray();
    }

    private byte[] Invite(PayloadReader r)
    {
        var (token, id, key, password, subject, organizer) = (r.Text(), r.Text(), r.Text(), r.Text(), r.Text(), r.Text());
        var start = new DateTime(r.Long(), DateTimeKind.Utc);
        var (minutes, repeat, zoneId, uid, sequence, cancel, release) = (r.Int(), r.Text(), r.Text(), r.Text(), r.Int(), r.Bool(), r.Bool());
        var recipients = new string[r.Int()];
        for (var i = 0; i < recipients.Length; i++)
            recipients[i] = r.Text();
        var (copy, language) = (r.Bool(), r.Text());

        if (subject.Contains("://") || subject.IndexOf("www.", StringComparison.OrdinalIgnoreCase) >= 0)
            throw new Refusal("LINK");
        // No licence passes this stand-in's check, so the unlicensed limit holds (24 with a licence).
        if (recipients.Length > 5)
            throw new Refusal("RECIPIENTS");
        string? from = null;
        if (!MailOff && (recipients.Length > 0 || copy) && !_tokens.TryGetValue(token, out from))
            throw new Refusal("TOKEN");
        lock (_reserved)
        {
            if (_reserved.TryGetValue(id, out var owner) ? owner != key : !release && _rooms.ContainsKey(id))
                throw new Refusal("TAKEN");
            if (release)
                _reserved.Remove(id);
            else
                _reserved[id] = key;
        }
        if (MailOff)
            return new PayloadWriter().Int(0).Bool(false).ToArray();

        TimeZoneInfo zone;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId); }
        catch (Exception) { (zone, zoneId) = (TimeZoneInfo.Utc, "UTC"); }
        var local = TimeZoneInfo.ConvertTimeFromUtc(start, zone);
        var tr = language == "tr";
        var when = local.ToString("f", CultureInfo.GetCultureInfo(tr ? "tr-TR" : "en-GB")) + " (" + zoneId + ")";
        var number = Regex.Replace(id, @"(\d{3})(?=\d)", "$1 ");
        var body = cancel
            ? (tr ? $"{organizer} bu toplantıyı iptal etti.\n\nKonu: {subject}\nZaman: {when}"
                  : $"{organizer} cancelled this meeting.\n\nSubject: {subject}\nWhen: {when}")
            : (tr ? $"{organizer} sizi bir DeskWarp toplantısına davet ediyor.\n\nKonu: {subject}\nZaman: {when}\nToplantı numarası: {number}\nParola: {password}"
                  : $"{organizer} invites you to a DeskWarp meeting.\n\nSubject: {subject}\nWhen: {when}\nMeeting ID: {number}\nPassword: {password}");
        var title = (cancel ? (tr ? "İptal edildi: " : "Cancelled: ")
            : sequence > 0 ? (tr ? "Güncellendi: " : "Updated: ")
            : tr ? "Davet: " : "Invitation: ") + subject;
        var rule = repeat switch
        {
            "daily" => "FREQ=DAILY",
            "weekdays" => "FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR",
            "weekly" => "FREQ=WEEKLY",
            "monthly" => "FREQ=MONTHLY",
            _ => null,
        };
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");
        var ics = new StringBuilder()
            .Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//DeskWarp//Relay//EN\r\n")
            .Append($"METHOD:{(cancel ? "CANCEL" : "REQUEST")}\r\nBEGIN:VEVENT\r\nUID:{uid}\r\nSEQUENCE:{sequence}\r\n")
            .Append($"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}\r\nDTSTART;TZID={zoneId}:{local:yyyyMMdd'T'HHmmss}\r\nDURATION:PT{minutes}M\r\n")
            .Append(rule is null ? "" : $"RRULE:{rule}\r\n")
            .Append($"SUMMARY:{Escape(subject)}\r\nDESCRIPTION:{Escape(body)}\r\nORGANIZER;CN=\"{organizer}\":mailto:{from}\r\n")
            .Append(string.Concat(recipients.Select(to => $"ATTENDEE;RSVP=TRUE:mailto:{to}\r\n")))
            .Append($"STATUS:{(cancel ? "CANCELLED" : "CONFIRMED")}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n").ToString();
        foreach (var to in recipients)
            Mail(to, title, body, ics, cancel);
        if (copy && from is not null)
            Mail(from, title, body, ics, cancel);
        return new PayloadWriter().Int(recipients.Length).Bool(true).ToArray();
    }

    /// <summary>Writes one message to the outbox folder, with the calendar entry as a second part.</summary>
    private void Mail(string to, string subject, string body, string? ics = null, bool cancel = false)
    {
        var folder = Setting("outbox") ?? "outbox";
        Directory.CreateDirectory(folder);
        var text = new StringBuilder()
            .Append($"From: DeskWarp <no-reply@deskwarp.invalid>\r\nTo: {to}\r\nDate: {DateTime.UtcNow:r}\r\n")
            .Append($"Subject: =?utf-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(subject))}?=\r\nMIME-Version: 1.0\r\n");
        var plain = "Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" + body.Replace("\n", "\r\n") + "\r\n";
        if (ics is null)
            text.Append(plain);
        else
            text.Append("Content-Type: multipart/mixed; boundary=\"dw\"\r\n\r\n--dw\r\n").Append(plain)
                .Append($"--dw\r\nContent-Type: text/calendar; charset=utf-8; method={(cancel ? "CANCEL" : "REQUEST")}\r\n")
                .Append("Content-Transfer-Encoding: 8bit\r\n\r\n").Append(ics).Append("--dw--\r\n");
        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Interlocked.Increment(ref _mails):D4}.eml";
        File.WriteAllText(Path.Combine(folder, name), text.ToString(), new UTF8Encoding(false));
        Console.WriteLine($"mail to {to}: {subject}");
    }
}
