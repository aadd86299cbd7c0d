using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Meeting;

namespace DeskWarp.Tests;

public sealed class MeetingTests
{
    private static Task<MeetingSession> Start(string url, string? key = null, MeetingSession.Plan? plan = null) =>
        MeetingSession.StartAsync(url, "Ayşe", key, CancellationToken.None, plan, key is null ? null : new LicenseDevice("d1", "pc", "PC"));

    private static Task<MeetingSession> Join(string url, string id, string password, Action? onWaiting = null) =>
        MeetingSession.JoinAsync(url, id, password, "Mehmet", null, onWaiting ?? (() => { }), CancellationToken.None);

    private static async Task<T> Within<T>(Task<T> task)
    {
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
        return await task;
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static async Task<(MeetingSession Host, MeetingSession Guest)> MeetAsync(string url)
    {
        var host = await Start(url);
        var waited = false;
        host.Knock += knock => host.Admit(knock.Slot);
        var guest = await Within(Join(url, host.MeetingId, host.Password, () => waited = true));
        Assert.True(waited);
        await Until(() => host.Members.Count == 2);
        return (host, guest);
    }

    [Fact]
    public async Task Admitted_member_chats_and_loses_chat_and_microphone_when_taken()
    {
        var (host, guest) = await MeetAsync(new RelayFixture().Url);
        Assert.True(host.IsOrganizer);
        Assert.Equal(1, guest.MySlot);
        Assert.Equal(["Ayşe", "Mehmet"], guest.Members.Select(m => m.Name));
        var chat = new TaskCompletionSource<(int, string)>();
        host.ChatReceived += (slot, text) => chat.TrySetResult((slot, text));
        var audio = new List<int>();
        host.AudioReceived += (_, _, seq, _) => audio.Add(seq);

        Assert.True(guest.SendChat("merhaba"));
        guest.SendAudio(1, [7]);
        Assert.Equal((1, "merhaba"), await Within(chat.Task));
        await Until(() => audio.Count == 1);

        host.SetEveryone(MeetingPermission.Chat, false);
        host.SetEveryone(MeetingPermission.Microphone, false);
        await Until(() => !guest.Can(MeetingPermission.Chat) && !guest.Can(MeetingPermission.Microphone));
        Assert.False(guest.SendChat("yine"));
        guest.SendAudio(1, [8]);
        guest.SetHand(true);
        await Until(() => host.Members.Single(m => m.Slot == 1).Hand);
        Assert.Single(audio);
    }

    [Fact]
    public async Task Joining_is_refused_before_the_start_with_a_wrong_password_and_when_rejected()
    {
        var url = new RelayFixture().Url;
        Assert.Equal("NOTSTARTED", (await Assert.ThrowsAsync<MeetingException>(() => Join(url, "123456789", "gizli"))).Code);
        var host = await Start(url, plan: new MeetingSession.Plan("123456789", "anahtar", "gizli"));
        Assert.Equal("123456789", host.MeetingId);
        Assert.Equal("PASSWORD", (await Assert.ThrowsAsync<MeetingException>(() => Join(url, "123456789", "yanlış"))).Code);
        host.Knock += knock => host.Reject(knock.Slot);
        Assert.Equal("REJECTED", (await Assert.ThrowsAsync<MeetingException>(() => Within(Join(url, "123456789", "gizli")))).Code);
    }

    [Fact]
    public async Task Organizer_leaving_ends_the_meeting()
    {
        var (host, guest) = await MeetAsync(new RelayFixture().Url);
        var ended = new TaskCompletionSource<string>();
        guest.Ended += reason => ended.TrySetResult(reason);
        await host.DisposeAsync();
        Assert.Equal("HOST", await Within(ended.Task));
    }

    [Fact]
    public async Task Unlicensed_meeting_is_warned_and_ends_at_the_limit()
    {
        var relay = new RelayFixture("limit", "4");
        var host = await Start(relay.Url, key: "AAAA-BBBB");
        Assert.Equal(4, host.LimitSeconds);
        var warning = new TaskCompletionSource<int>();
        var ended = new TaskCompletionSource<string>();
        host.LimitWarning += seconds => warning.TrySetResult(seconds);
        host.Ended += reason => ended.TrySetResult(reason);
        await Until(() => host.License == "invalid");
        Assert.NotNull(LicenseStatus.Problem(host.License));
        host.SetCaptions(true);
        await Until(() => host.CaptionsRefusal == "license");

        Assert.Equal(2, await Within(warning.Task));
        Assert.Equal("LIMIT", await Within(ended.Task));
    }
}
