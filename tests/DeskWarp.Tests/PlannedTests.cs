/*
 * Tests planned meetings. Repeating plans must keep their local clock time across clock changes.
 * Local times must convert to UTC, and zones must map to IANA ids. Address lists are parsed and
 * checked. An invite client talks to a relay that writes mails into an outbox folder, and the
 * relay keeps meeting numbers reserved. Plans must survive a settings file. The last test drives a
 * choice field in a modal dialog with injected mouse and key input from a background thread.
 */
using System.IO;
using RemoteDesktop.App.Ui;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Meeting;

namespace DeskWarp.Tests;

public class PlannedTests
{
    private static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

    /// <summary>
    /// Every time is built in UTC and in the same year, so calls give only month, day and time.
    /// </summary>
    private static DateTime Utc(int month, int day, int hour, int minute = 0) => new(2024, month, day, hour, minute, 0, DateTimeKind.Utc);

    // Monday 18 March 2024, 10:00 in Berlin (CET, UTC+1); clocks go forward on 31 March.
    private static PlannedMeeting Plan(string repeat, DateTime? start = null) =>
        new() { StartUtc = start ?? Utc(3, 18, 9), Minutes = 60, Repeat = repeat, TimeZone = "Europe/Berlin" };

    [Fact]
    public void RepeatsKeepTheLocalTimeAcrossClockChanges_AndNeverComeBeforeTheStart()
    {
        // Asked before the start, the first occurrence is returned.
        Assert.Equal(Utc(3, 18, 9), Plan("weekly").Current(Utc(1, 1, 0)));
        // Asked half an hour into the 60-minute meeting, the running occurrence is returned, not
        // the next one.
        Assert.Equal(Utc(3, 18, 9), Plan("weekly").Current(Utc(3, 18, 9, 30)));   // in progress
        // A week later, after the clocks go forward, the next occurrence is 08:00 UTC, which is
        // still 10:00 local summer time; the local time is kept, not the UTC time.
        Assert.Equal(Utc(4, 1, 8), Plan("weekly").Current(Utc(3, 25, 12)));       // 10:00 CEST
        // Asked at noon the day before the change, the next daily occurrence falls after the
        // change at 08:00 UTC.
        Assert.Equal(Utc(3, 31, 8), Plan("daily").Current(Utc(3, 30, 12)));
        // A weekday plan starting on a Friday, asked after that Friday's meeting, skips the
        // weekend to Monday.
        Assert.Equal(Utc(3, 25, 9), Plan("weekdays", Utc(3, 22, 9)).Current(Utc(3, 22, 12)));
        // Asked at noon on the monthly day, after that occurrence has ended, the next month's
        // occurrence is returned.
        Assert.Equal(Utc(5, 18, 8), Plan("monthly").Current(Utc(4, 18, 12)));
        // A plan that never repeats gives null once its only meeting has ended. Here that is
        // exactly 10:00 UTC, 60 minutes after a 09:00 start, so the end moment itself no longer
        // counts.
        Assert.Null(Plan("none").Current(Utc(3, 18, 10)));
        // A monthly plan starting on day 31 falls on the last day of a shorter month, day 29 in
        // this leap year.
        Assert.Equal(Utc(2, 29, 9), Plan("monthly", Utc(1, 31, 9)).Current(Utc(2, 1, 0)));
    }

    [Fact]
    public void LocalTimesTurnIntoUtc_EvenInTheGapOfAClockChange()
    {
        // A value marked Local is still read as wall time in the given zone: 10:00 in winter time
        // gives 09:00 UTC.
        Assert.Equal(Utc(3, 18, 9), MeetingSchedule.ToUtc(new DateTime(2024, 3, 18, 10, 0, 0, DateTimeKind.Local), Berlin));
        // 02:30 does not exist on the night the clocks jump from 02:00 to 03:00; it is taken with
        // the winter offset of +1, giving 01:30 UTC, instead of failing.
        Assert.Equal(Utc(3, 31, 1, 30), MeetingSchedule.ToUtc(new DateTime(2024, 3, 31, 2, 30, 0), Berlin));
        Assert.Equal("Europe/Berlin", MeetingSchedule.IanaId(Berlin));
        var windows = TimeZoneInfo.CreateCustomTimeZone("Turkey Standard Time", TimeSpan.FromHours(3), "Turkey", "Turkey");
        // A zone carrying a Windows id is mapped to its IANA id.
        Assert.Equal("Europe/Istanbul", MeetingSchedule.IanaId(windows));
        // An unknown zone falls back to a fixed Etc zone, whose sign is inverted by convention:
        // five hours ahead of UTC gives Etc/GMT-5.
        Assert.Equal("Etc/GMT-5", MeetingSchedule.IanaId(TimeZoneInfo.CreateCustomTimeZone("Somewhere", TimeSpan.FromHours(5), "x", "x")));
    }

    [Fact]
    public void AddressesAreSplitNormalisedAndDeduplicated_AndTheFirstBadOneIsNamed()
    {
        // Commas, semicolons, spaces and line breaks all separate entries. Whole addresses are
        // lowercased and later duplicates dropped, keeping first-seen order. Invalid entries are
        // left out, and only the first of them ("bad@", not "nope") is reported.
        var list = MeetingAddresses.Parse("ayse@Example.COM, bob@x.org;\n bad@ ayse@example.com\r\nnope", out var bad);
        Assert.Equal(["ayse@example.com", "bob@x.org"], list);
        Assert.Equal("bad@", bad);
        // Parsing the newline-joined result gives the same list and no bad entry, so the output
        // can be fed back in.
        Assert.Equal(list, MeetingAddresses.Parse(string.Join(Environment.NewLine, list), out bad));
        Assert.Null(bad);
        Assert.Empty(MeetingAddresses.Parse("", out bad));
        // An address containing a space does not normalize and gives null.
        Assert.Null(MeetingAddresses.Normalize("a b@x.org"));
    }

    /// <summary>
    /// A fresh folder name for each test; the relay creates it only when it writes a mail.
    /// </summary>
    private static string NewOutbox() => Path.Combine(Path.GetTempPath(), "dw-outbox-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The tests index this array assuming that file-name order is the order the mails were
    /// written; a missing folder means no mail yet.
    /// </summary>
    private static string[] Mails(string outbox) =>
        Directory.Exists(outbox) ? Directory.GetFiles(outbox).OrderBy(f => f).Select(File.ReadAllText).ToArray() : [];

    /// <summary>
    /// Every request uses the same meeting number and a weekly start at 10:00 Berlin time. The key
    /// decides who holds the number, and the token comes from code verification.
    /// </summary>
    private static MeetingInviteRequest Request(string token, string key, params string[] to) => new()
    {
        Token = token, Id = "123456789", Key = key, Password = "pw123456", Subject = "Plan", OrganizerName = "Ayşe",
        Start = new DateTimeOffset(Utc(3, 18, 9)), Minutes = 60, Repeat = "weekly", TimeZone = "Europe/Berlin",
        Uid = "uid-1@deskwarp", Recipients = to, CopyToOrganizer = true, Language = "en",
    };

    [Fact]
    public async Task OrganiserIsVerifiedByMailedCode_InvitesUpdatesAndCancelsReachTheOutbox_AndTheNumberIsReserved()
    {
        var outbox = NewOutbox();
        // The outbox option makes the relay write each mail as a file in this folder.
        var relay = new RelayFixture("outbox", outbox);
        var client = new MeetingInviteClient(relay.Url);

        await client.RequestCodeAsync("org@example.com", "en");
        // The verification code is the six-digit word in the only mail written so far.
        var code = System.Text.RegularExpressions.Regex.Match(Mails(outbox).Single(), @"\b\d{6}\b").Value;
        // The wrong code is chosen so that it can never equal the real one.
        Assert.Equal("CODE", (await Assert.ThrowsAsync<MeetingInviteException>(() =>
            client.ConfirmCodeAsync("org@example.com", code == "000000" ? "111111" : "000000"))).Code);
        // A code typed with a space in the middle is still accepted.
        var token = await client.ConfirmCodeAsync("org@example.com", code.Substring(0, 3) + " " + code.Substring(3));

        // The first value counts the two listed recipients, not the organizer's copy.
        Assert.Equal((2, true), await client.SendAsync(Request(token, "k1", "a@x.org", "b@x.org"), default));
        // The first mail is the code mail, so it is skipped.
        var invites = Mails(outbox).Skip(1).ToArray();
        Assert.Equal(3, invites.Length);   // one per recipient and the copy
        Assert.All(invites, m => Assert.Contains("METHOD:REQUEST", m));
        // A first invite carries SEQUENCE:0 right after its UID line.
        Assert.All(invites, m => Assert.Contains("UID:uid-1@deskwarp\r\nSEQUENCE:0", m));
        // The start is written in the plan's own zone as local 10:00, not in UTC.
        Assert.All(invites, m => Assert.Contains("DTSTART;TZID=Europe/Berlin:20240318T100000", m));
        Assert.Contains("To: a@x.org", invites[0]);
        Assert.Contains("Password: pw123456", invites[0]);
        // Recipients' mails come first and the organizer's copy last.
        Assert.Contains("To: org@example.com", invites[2]);

        var update = Request(token, "k1", "a@x.org");
        update.Sequence = 1;
        await client.SendAsync(update, default);
        // Index 4 is the code mail plus three invites, so it is the first mail of this update.
        Assert.Contains("SEQUENCE:1", Mails(outbox)[4]);

        // A different key asking for the same number is refused with TAKEN, even with no
        // recipients, because the number stays reserved to key k1.
        Assert.Equal("TAKEN", (await Assert.ThrowsAsync<MeetingInviteException>(() => client.SendAsync(Request(token, "k2"), default))).Code);
        Assert.False(relay.Server.MayOpen("123456789", "k2"));
        Assert.True(relay.Server.MayOpen("123456789", "k1"));

        var delete = Request(token, "k1", "a@x.org");
        (delete.Cancel, delete.Release, delete.CopyToOrganizer) = (true, true, false);
        Assert.Equal((1, true), await client.SendAsync(delete, default));
        Assert.Contains("METHOD:CANCEL", Mails(outbox).Last());
        // Once released, the number may be opened with another key.
        Assert.True(relay.Server.MayOpen("123456789", "k2"));

        var link = Request(token, "k1", "a@x.org");
        link.Subject = "see https://example.com";
        // A subject containing a web address is refused with LINK.
        Assert.Equal("LINK", (await Assert.ThrowsAsync<MeetingInviteException>(() => client.SendAsync(link, default))).Code);
        // Six recipients are over the limit and are refused with RECIPIENTS.
        Assert.Equal("RECIPIENTS", (await Assert.ThrowsAsync<MeetingInviteException>(() =>
            client.SendAsync(Request(token, "k1", "1@x.org", "2@x.org", "3@x.org", "4@x.org", "5@x.org", "6@x.org"), default))).Code);
    }

    [Fact]
    public async Task AServerThatSendsNoMailSaysSo_AndAnUnreachableOneIsANetworkFailure()
    {
        var outbox = NewOutbox();
        // The mailoff option makes the relay refuse to send any mail.
        var client = new MeetingInviteClient(new RelayFixture("outbox", outbox, "mailoff", "true").Url);
        Assert.Equal("MAILOFF", (await Assert.ThrowsAsync<MeetingInviteException>(() => client.RequestCodeAsync("org@example.com", "tr"))).Code);
        // Sending with mail switched off returns a zero count and false instead of throwing, even
        // with an empty token, and writes nothing.
        Assert.Equal((0, false), await client.SendAsync(Request("", "k1", "a@x.org"), default));
        Assert.Empty(Mails(outbox));

        // Binding port 0 gets a free port, and stopping the listener leaves nothing listening
        // there, so the connection is refused and reported as NETWORK.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var url = "127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Assert.Equal("NETWORK", (await Assert.ThrowsAsync<MeetingInviteException>(() => new MeetingInviteClient(url).RequestCodeAsync("a@x.org", "en"))).Code);
    }

    [Fact]
    public void APlanKeepsItsKeyAndPasswordThroughTheSettingsFile()
    {
        // The settings file sits in a folder that does not exist yet, so Save has to create it.
        var path = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N"), "ayarlar.json");
        var plan = PlannedMeeting.Create();
        new AppConfig { PlannedMeetings = [plan] }.Save(path);
        var loaded = AppConfig.Load(path).PlannedMeetings.Single();
        // Comparing the plans made from both sides shows that the key and password were kept
        // through saving and loading.
        Assert.Equal(plan.ToPlan(), loaded.ToPlan());
        Assert.NotEqual("", loaded.GetKey());
        Assert.Equal(plan.Uid, loaded.Uid);
    }

    [Fact]
    public void AKeyAfterAValuePickedWithTheMouseLeavesTheDialogOpen()
    {
        // The dialog and its choice field are built on the UI thread; TopMost keeps injected
        // clicks from landing in another window.
        var (form, field) = TestUi.Run(() =>
        {
            var choice = new ChoiceField { Items = { "15 min", "30 min" }, SelectedIndex = 0, Bounds = new Rectangle(10, 10, 150, 30) };
            var dialog = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(500, 200, 300, 200), TopMost = true };
            dialog.Controls.Add(choice);
            return (dialog, choice);
        });
        // Each click is followed by a pause so the window can handle it before the next input.
        void Click(Point at)
        {
            InputInjector.Mouse(MouseAction.Down, MouseButton.Left, at, 0);
            InputInjector.Mouse(MouseAction.Up, MouseButton.Left, at, 0);
            Thread.Sleep(400);
        }
        var at = Point.Empty;
        // ShowDialog blocks the UI thread below, so the input has to be driven from another
        // thread. The finally closes the dialog in every case so that ShowDialog returns.
        var driving = Task.Run(() =>
        {
            try
            {
                // Gives the dialog time to appear before its position is read.
                Thread.Sleep(500);
                at = TestUi.Run(() => field.PointToScreen(new Point(20, 15)));
                Click(at);
                Click(at + new Size(0, 63));   // the second row of the list shown 2 px under the field
                // A key is pressed and released after the value was picked with the mouse; the
                // dialog must still be open afterwards.
                InputInjector.Key(0x58, true, false);
                InputInjector.Key(0x58, false, false);
                Thread.Sleep(400);
                return TestUi.Run(() => form.Visible);
            }
            finally { form.BeginInvoke(form.Close); }
        });
        // ShowDialog must return without throwing once the driving thread closes it.
        Assert.Null(Record.Exception(() => TestUi.Run(() => form.ShowDialog())));
        Assert.True(driving.Result);
        // The second item, picked with the mouse, stays selected.
        Assert.Equal(1, TestUi.Run(() => field.SelectedIndex));
        TestUi.Run(form.Dispose);
        // A click in the next window after the dialog is gone leaves the window thread answering.
        var next = TestUi.Run(() =>
        {
            var window = new Form { StartPosition = FormStartPosition.Manual, Bounds = form.Bounds, TopMost = true };
            window.Show();
            return window;
        });
        // The click lands where the dialog's field used to be, now covered by the new window.
        Click(at);
        // Closing must finish within five seconds, which shows the UI thread is still handling
        // messages.
        Assert.True(Task.Run(() => TestUi.Run(next.Close)).Wait(5000));
    }
}
