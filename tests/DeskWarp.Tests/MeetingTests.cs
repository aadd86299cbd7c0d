/*
 * Tests a meeting session against a new relay for each test. Start opens a meeting as organizer
 * and Join enters as a guest, who waits until the organizer's Knock handler admits or rejects the
 * guest's slot. Events and member lists change asynchronously. Within limits a task to ten seconds
 * and Until polls a condition for about as long, so a hang fails the test. The last two tests open
 * a real meeting window on the UI thread and drive it with injected mouse input.
 */
using RemoteDesktop.App.Ui.Meeting;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Input;
using RemoteDesktop.Core.Meeting;

namespace DeskWarp.Tests;

public sealed class MeetingTests
{
    /// <summary>
    /// A license device is passed only together with a key, so a start without a key has neither.
    /// </summary>
    private static Task<MeetingSession> Start(string url, string? key = null, MeetingSession.Plan? plan = null) =>
        MeetingSession.StartAsync(url, "Ayşe", key, CancellationToken.None, plan, key is null ? null : new LicenseDevice("d1", "pc", "PC"));

    /// <summary>
    /// With no onWaiting handler the guest waits silently.
    /// </summary>
    private static Task<MeetingSession> Join(string url, string id, string password, Action? onWaiting = null) =>
        MeetingSession.JoinAsync(url, id, password, "Mehmet", null, onWaiting ?? (() => { }), CancellationToken.None);

    private static async Task<T> Within<T>(Task<T> task)
    {
        // WhenAny returns whichever task finished first, so the assertion fails if the ten-second
        // delay won. Awaiting the task again then passes on its result or rethrows its exception.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
        return await task;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Checks up to 200 times, 50 ms apart (about ten seconds), then asserts once more, so a
        // condition that becomes true at the last moment still passes.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static async Task<(MeetingSession Host, MeetingSession Guest)> MeetAsync(string url)
    {
        var host = await Start(url);
        var waited = false;
        // The handler is attached before the guest joins, so every knock is admitted at once.
        host.Knock += knock => host.Admit(knock.Slot);
        var guest = await Within(Join(url, host.MeetingId, host.Password, () => waited = true));
        // The callback proves that the guest was held waiting before being admitted.
        Assert.True(waited);
        await Until(() => host.Members.Count == 2);
        return (host, guest);
    }

    [Fact]
    public async Task Admitted_member_chats_and_loses_chat_and_microphone_when_taken()
    {
        var (host, guest) = await MeetAsync(new RelayFixture().Url);
        Assert.True(host.IsOrganizer);
        // The organizer takes slot 0 and the first guest slot 1, and members are listed in slot
        // order.
        Assert.Equal(1, guest.MySlot);
        Assert.Equal(["Ayşe", "Mehmet"], guest.Members.Select(m => m.Name));
        var chat = new TaskCompletionSource<(int, string)>();
        host.ChatReceived += (slot, text) => chat.TrySetResult((slot, text));
        var audio = new List<int>();
        // Only the third argument of each audio event is kept, to count and identify the packets
        // that arrive.
        host.AudioReceived += (_, _, seq, _) => audio.Add(seq);

        Assert.True(guest.SendChat("merhaba"));
        guest.SendAudio(1, [7]);
        Assert.Equal((1, "merhaba"), await Within(chat.Task));
        await Until(() => audio.Count == 1);

        // Turning permissions off for everyone reaches the guest asynchronously, so the next line
        // waits until the guest's own view reflects it.
        host.SetEveryone(MeetingPermission.Chat, false);
        host.SetEveryone(MeetingPermission.Microphone, false);
        await Until(() => !guest.Can(MeetingPermission.Chat) && !guest.Can(MeetingPermission.Microphone));
        // Without chat permission SendChat returns false.
        Assert.False(guest.SendChat("yine"));
        guest.SendAudio(1, [8]);
        // The hand is raised after the blocked audio is sent. Once the host sees the hand, the
        // audio would have arrived by then if it had been relayed, so the single packet counted
        // proves it was dropped.
        guest.SetHand(true);
        await Until(() => host.Members.Single(m => m.Slot == 1).Hand);
        Assert.Single(audio);
    }

    [Fact]
    public async Task Joining_is_refused_before_the_start_with_a_wrong_password_and_when_rejected()
    {
        var url = new RelayFixture().Url;
        // No organizer has started this number yet, so the join fails with NOTSTARTED.
        Assert.Equal("NOTSTARTED", (await Assert.ThrowsAsync<MeetingException>(() => Join(url, "123456789", "gizli"))).Code);
        // A plan fixes the meeting number, key and password instead of letting the session choose
        // them.
        var host = await Start(url, plan: new MeetingSession.Plan("123456789", "anahtar", "gizli"));
        Assert.Equal("123456789", host.MeetingId);
        // A wrong password is refused with PASSWORD before any knock reaches the organizer.
        Assert.Equal("PASSWORD", (await Assert.ThrowsAsync<MeetingException>(() => Join(url, "123456789", "yanlış"))).Code);
        host.Knock += knock => host.Reject(knock.Slot);
        // Within keeps a guest stuck in the waiting state from hanging the test.
        Assert.Equal("REJECTED", (await Assert.ThrowsAsync<MeetingException>(() => Within(Join(url, "123456789", "gizli")))).Code);
    }

    [Fact]
    public async Task Organizer_leaving_ends_the_meeting()
    {
        var (host, guest) = await MeetAsync(new RelayFixture().Url);
        var ended = new TaskCompletionSource<string>();
        guest.Ended += reason => ended.TrySetResult(reason);
        // When the organizer's session is disposed, the meeting ends for the guest with the reason
        // HOST.
        await host.DisposeAsync();
        Assert.Equal("HOST", await Within(ended.Task));
    }

    [Fact]
    public async Task Unlicensed_meeting_is_warned_and_ends_at_the_limit()
    {
        // The relay's limit option sets how long an unlicensed meeting may run; here it is four
        // seconds, as LimitSeconds confirms.
        var relay = new RelayFixture("limit", "4");
        var host = await Start(relay.Url, key: "AAAA-BBBB");
        Assert.Equal(4, host.LimitSeconds);
        var warning = new TaskCompletionSource<int>();
        var ended = new TaskCompletionSource<string>();
        host.LimitWarning += seconds => warning.TrySetResult(seconds);
        host.Ended += reason => ended.TrySetResult(reason);
        // The key is checked asynchronously; this one ends up as "invalid", which LicenseStatus
        // reports as a problem.
        await Until(() => host.License == "invalid");
        Assert.NotNull(LicenseStatus.Problem(host.License));
        host.SetCaptions(true);
        // Captions are refused with "license" while the license is invalid.
        await Until(() => host.CaptionsRefusal == "license");

        // The warning comes before the end and carries the value 2 for this four-second limit.
        Assert.Equal(2, await Within(warning.Task));
        Assert.Equal("LIMIT", await Within(ended.Task));
    }

    /// <summary>An organizer's session and a participant's meeting window admitted to its meeting.</summary>
    private static async Task<(MeetingSession Host, MeetingForm Form)> JoinWindowAsync()
    {
        // Each window test gets its own relay, so meetings and windows from other tests cannot
        // mix.
        var url = new RelayFixture().Url;
        var host = await Start(url);
        host.Knock += knock => host.Admit(knock.Slot);
        // The window must be created on the UI thread, and the open meeting form is then taken
        // from MeetingForm.Current.
        var form = TestUi.Run(() => { MeetingForm.Join(null, new AppConfig { RelayUrl = url }, host.MeetingId, host.Password, "Mehmet"); return MeetingForm.Current!; });
        await Until(() => host.Members.Count == 2);
        return (host, form);
    }

    [Fact]
    public async Task A_participant_in_full_screen_is_told_the_recording_stopped_and_loses_its_label()
    {
        var (host, form) = await JoinWindowAsync();
        try
        {
            // Searches the whole control tree of the window on the UI thread for the first label
            // showing this text.
            Label? Shown(string text) => TestUi.Run(() => TestUi.All(form).OfType<Label>().FirstOrDefault(l => l.Text == text));
            void DoubleClickTheScreen()
            {
                // The injected clicks are real screen input, so the point inside the screen view
                // is converted to screen coordinates. Two down/up pairs make a double-click.
                var at = TestUi.Run(() => TestUi.All(form).OfType<ScreenView>().Single().PointToScreen(new Point(100, 100)));
                for (var i = 0; i < 2; i++)
                {
                    InputInjector.Mouse(MouseAction.Down, MouseButton.Left, at, 0);
                    InputInjector.Mouse(MouseAction.Up, MouseButton.Left, at, 0);
                }
            }
            host.SetRecording(true);
            await Until(() => Shown(Texts.MeetingBeingRecorded) is { Visible: true });
            var label = Shown(Texts.MeetingBeingRecorded)!;
            // The organizer shares a screen so that the participant's screen view becomes visible
            // and can be double-clicked.
            host.SetScreen(true);
            await Until(() => TestUi.Run(() => TestUi.All(form).OfType<ScreenView>().Single().Visible));
            DoubleClickTheScreen();
            // Full screen hides the container that holds the recording label.
            await Until(() => TestUi.Run(() => !label.Parent.Visible));

            host.SetRecording(false);
            // The notice that the host stopped recording appears even while the window is in full
            // screen.
            await Until(() => Shown(Texts.MeetingRecordStoppedByHost) is not null);
            DoubleClickTheScreen();
            await Until(() => TestUi.Run(() => label.Parent.Visible));
            // After leaving full screen the container shows again, but the recording label stays
            // hidden.
            Assert.False(TestUi.Run(() => label.Visible));
        }
        finally
        {
            // The window is closed and the session disposed even when an assertion fails, so
            // neither lingers into later tests.
            TestUi.Run(form.Close);
            await host.DisposeAsync();
        }
    }

    [Fact]
    public async Task A_screen_picked_after_the_meeting_ended_is_not_shared()
    {
        var (host, form) = await JoinWindowAsync();
        try
        {
            var share = TestUi.Run(() => TestUi.All(form).OfType<Button>().Single(b => b.Text == Texts.MeetingShareScreen));
            var labels = new List<string>();
            // Every caption the share button takes is recorded, to show later whether sharing ever
            // started.
            TestUi.Run(() => share.TextChanged += (_, _) => labels.Add(share.Text));
            // BeginInvoke lets the click open the modal picker without blocking the call that
            // posted it.
            TestUi.Run(() => form.BeginInvoke(share.PerformClick));
            await Until(() => TestUi.Run(() => Application.OpenForms.OfType<SharePicker>().Any()));
            // The meeting ends while the picker is still open.
            await host.DisposeAsync();
            await Until(() => TestUi.Run(() => TestUi.All(form).OfType<Label>().Any(l => l.Text == Texts.MeetingEndedHost && l.Visible)));
            // The screen is accepted in the picker only after the meeting has ended.
            TestUi.Run(() => Application.OpenForms.OfType<SharePicker>().Single().AcceptButton.PerformClick());
            await Until(() => TestUi.Run(() => !Application.OpenForms.OfType<SharePicker>().Any()));
            await Task.Delay(500); // the click handler goes on once the picker's own message loop has ended
            // The button never switched to its stop caption, so the screen picked late was never
            // shared.
            Assert.DoesNotContain(Texts.MeetingShareStop, TestUi.Run(() => labels.ToList()));
        }
        finally
        {
            TestUi.Run(form.Close);
        }
    }
}
