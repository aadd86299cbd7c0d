using System.Collections.Concurrent;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Transport;
using static RemoteDesktop.Core.Protocol.MessageType;

namespace DeskWarp.Relay;

/// <summary>
/// Meeting rooms: the organizer is slot 0, joiners wait until admitted, the relay keeps the roster and
/// permissions, forwards chat and media only when allowed, and ends the room at the time limit.
/// </summary>
internal sealed partial class RelayServer
{
    // Permission bits as the meeting client numbers them.
    private const int Microphone = 1, Camera = 2, Screen = 4, Chat = 8, All = 15;
    private const int Seats = 100;

    private sealed class Member(FrameLink link, int slot, string name, string version)
    {
        public readonly FrameLink Link = link;
        public readonly int Slot = slot;
        public readonly string Name = name, Version = version;
        public bool Microphone, Camera, Hand;
        public int Permissions = All;
        public bool May(int permission) => (Permissions & permission) != 0;
    }

    private sealed class Room(string id, string password, int limit)
    {
        public readonly string Id = id, Password = password;
        public readonly DateTime Deadline = DateTime.UtcNow.AddSeconds(limit);
        public readonly Dictionary<int, Member> Members = [], Waiting = [];
        public int NextSlot = 1, Presenter = -1, Everyone = All;
        public bool Recording, MuteOnEntry, Warned, Closed;
        public Member Organizer => Members[0];
    }

    private readonly ConcurrentDictionary<string, Room> _rooms = new();
    private readonly Random _random = new();

    /// <summary>Unlicensed meetings last this long; the licence check never passes here.</summary>
    private int Limit => int.TryParse(Setting("limit"), out var seconds) ? seconds : 2400;

    private partial async Task ServeMeetingAsync(FrameLink link, byte type, byte[] payload)
    {
        var r = new PayloadReader(payload);
        Room room;
        Member me;
        if (type == MeetingStart)
        {
            var (name, version, key) = (r.Text(), r.Text(), r.Text());
            _ = (r.Text(), r.Text(), r.Text()); // the device a key is checked for
            // A planned meeting opens under the number and password it reserved.
            var (planId, _, planPassword) = (r.Text(), r.Text(), r.Text());
            room = new Room(planId.Length > 0 ? planId : NewNumber(), planId.Length > 0 ? planPassword : NewPassword(), Limit);
            if (!_rooms.TryAdd(room.Id, room))
            {
                link.Send(MeetingRefused, new PayloadWriter().Text("OPEN").ToArray());
                return;
            }
            Console.WriteLine($"meeting {room.Id} started by {name}");
            lock (room)
            {
                me = room.Members[0] = new Member(link, 0, name, version);
                link.Send(MeetingWelcome, Welcome(room, me, false));
                if (key.Length > 0)
                    link.Send(MeetingLicense, new PayloadWriter().Text("invalid").ToArray());
            }
            if (Limit > 0)
                _ = EndAtLimitAsync(room);
        }
        else if (type == MeetingJoin)
        {
            var (id, password, name, version) = (r.Text(), r.Text(), r.Text(), r.Text());
            if (!_rooms.TryGetValue(id, out var found) || found.Password != password)
            {
                link.Send(MeetingRefused, new PayloadWriter().Text(found is null ? "NOTSTARTED" : "PASSWORD").ToArray());
                return;
            }
            room = found;
            lock (room)
            {
                if (room.Members.Count + room.Waiting.Count >= Seats)
                {
                    room.Organizer.Link.Send(MeetingFull, new PayloadWriter().Text(name).ToArray());
                    link.Send(MeetingRefused, new PayloadWriter().Text("FULL").ToArray());
                    return;
                }
                me = room.Waiting[room.NextSlot] = new Member(link, room.NextSlot++, name, version);
                link.Send(MeetingWaiting, []);
                room.Organizer.Link.Send(MeetingKnocked, new PayloadWriter().Int(me.Slot).Text(name).ToArray());
            }
        }
        else
            return;
        try
        {
            while (await link.ReceiveAsync(CancellationToken.None) is { } frame)
                lock (room)
                    if (!room.Closed && room.Members.TryGetValue(me.Slot, out var member) && member == me)
                        Handle(room, me, frame.Type, frame.Payload);
        }
        finally
        {
            lock (room)
                Leave(room, me);
        }
    }

    private void Handle(Room room, Member me, byte type, byte[] payload)
    {
        var r = new PayloadReader(payload);
        if (type >= MeetingAdmit && me.Slot != 0)
            return;
        switch (type)
        {
            case MeetingChat when me.May(Chat):
            case MeetingAudioFrame when me.May(Microphone):
            case MeetingVideoFrame when me.May(Camera):
            case MeetingScreenFrame when room.Presenter == me.Slot:
                Forward(room, me, type, payload);
                break;
            case MeetingSync:
                if (room.Members.TryGetValue(r.Int(), out var target))
                    target.Link.Send(MeetingSync, new PayloadWriter().Int(me.Slot).ToArray());
                break;
            case MeetingMicrophoneState:
                me.Microphone = r.Bool() && me.May(Microphone);
                SendRoster(room);
                break;
            case MeetingCameraState:
                me.Camera = r.Bool() && me.May(Camera);
                SendRoster(room);
                break;
            case MeetingHand:
                me.Hand = r.Bool();
                SendRoster(room);
                break;
            case MeetingPresenting:
                if (r.Bool() && me.May(Screen) && room.Presenter != me.Slot)
                {
                    if (room.Members.TryGetValue(room.Presenter, out var previous))
                        previous.Link.Send(MeetingTakenOver, new PayloadWriter().Int(me.Slot).ToArray());
                    room.Presenter = me.Slot;
                }
                else if (room.Presenter == me.Slot)
                    room.Presenter = -1;
                SendRoster(room);
                break;
            case MeetingAdmit:
                Admit(room, r.Int());
                break;
            case MeetingReject:
                if (room.Waiting.TryGetValue(r.Int(), out var rejected))
                {
                    room.Waiting.Remove(rejected.Slot);
                    rejected.Link.Send(MeetingRefused, new PayloadWriter().Text("REJECTED").ToArray());
                }
                break;
            case MeetingRemove:
                if (room.Members.TryGetValue(r.Int(), out var removed) && removed.Slot != 0)
                {
                    Drop(room, removed);
                    removed.Link.Send(MeetingEnded, new PayloadWriter().Text("REMOVED").ToArray());
                }
                break;
            case MeetingGiveFloor:
                if (room.Members.TryGetValue(r.Int(), out var speaker))
                    speaker.Permissions |= Microphone;
                SendRoster(room);
                break;
            case MeetingMute:
            case MeetingStopScreen:
                var slot = r.Int();
                foreach (var m in room.Members.Values.Where(m => m.Slot != 0 && (m.Slot == slot || slot < 0)))
                    m.Link.Send(type == MeetingMute ? MeetingMuteRequest : MeetingStopRequest, []);
                break;
            case MeetingAllow:
                var (who, permission, allowed) = (r.Int(), r.Int(), r.Bool());
                if (who < 0)
                    room.Everyone = allowed ? room.Everyone | permission : room.Everyone & ~permission;
                foreach (var m in room.Members.Values.Where(m => m.Slot != 0 && (m.Slot == who || who < 0)))
                {
                    m.Permissions = allowed ? m.Permissions | permission : m.Permissions & ~permission;
                    m.Microphone &= m.May(Microphone);
                    m.Camera &= m.May(Camera);
                    if (room.Presenter == m.Slot && !m.May(Screen))
                        room.Presenter = -1;
                }
                SendRoster(room);
                break;
            case MeetingRecording:
                room.Recording = r.Bool();
                SendRoster(room);
                break;
            case MeetingMuteOnEntry:
                room.MuteOnEntry = r.Bool();
                break;
            case MeetingCaptionState:
                // Captions need a licensed organizer, which this relay never has.
                me.Link.Send(MeetingCaptionState, new PayloadWriter().Bool(false).Text(r.Bool() ? "license" : "").ToArray());
                break;
        }
    }

    private void Admit(Room room, int slot)
    {
        if (!room.Waiting.TryGetValue(slot, out var member))
            return;
        room.Waiting.Remove(slot);
        member.Permissions = room.Everyone;
        room.Members[slot] = member;
        member.Link.Send(MeetingWelcome, Welcome(room, member, room.MuteOnEntry));
        if (room.Warned)
            member.Link.Send(MeetingLimitWarning, new PayloadWriter().Int(SecondsLeft(room)).ToArray());
        SendRoster(room);
    }

    private void Leave(Room room, Member me)
    {
        if (room.Closed)
            return;
        if (room.Waiting.Remove(me.Slot))
            room.Organizer.Link.Send(MeetingKnockWithdrawn, new PayloadWriter().Int(me.Slot).ToArray());
        else if (me.Slot == 0)
            End(room, "HOST");
        else if (room.Members.TryGetValue(me.Slot, out var member) && member == me)
            Drop(room, me);
    }

    private static void Drop(Room room, Member member)
    {
        room.Members.Remove(member.Slot);
        if (room.Presenter == member.Slot)
            room.Presenter = -1;
        SendRoster(room);
    }

    private void End(Room room, string reason)
    {
        if (room.Closed)
            return;
        room.Closed = true;
        _rooms.TryRemove(room.Id, out _);
        foreach (var m in room.Members.Values.Concat(room.Waiting.Values))
            m.Link.Send(MeetingEnded, new PayloadWriter().Text(reason).ToArray());
        Console.WriteLine($"meeting {room.Id} ended: {reason}");
    }

    /// <summary>Warns everyone five minutes before the end (halfway for shorter limits), then ends the room.</summary>
    private async Task EndAtLimitAsync(Room room)
    {
        var warn = Math.Min(300, Limit / 2);
        await Task.Delay(TimeSpan.FromSeconds(Limit - warn));
        lock (room)
        {
            if (room.Closed)
                return;
            room.Warned = true;
            foreach (var m in room.Members.Values)
                m.Link.Send(MeetingLimitWarning, new PayloadWriter().Int(SecondsLeft(room)).ToArray());
        }
        await Task.Delay(room.Deadline - DateTime.UtcNow);
        lock (room)
            End(room, "LIMIT");
    }

    private static int SecondsLeft(Room room) => Math.Max(0, (int)Math.Round((room.Deadline - DateTime.UtcNow).TotalSeconds));

    /// <summary>Sends what a member sent to everyone else in the room, after its slot.</summary>
    private static void Forward(Room room, Member from, byte type, byte[] payload)
    {
        var data = new byte[4 + payload.Length];
        BitConverter.GetBytes(from.Slot).CopyTo(data, 0);
        Buffer.BlockCopy(payload, 0, data, 4, payload.Length);
        foreach (var m in room.Members.Values)
            if (m != from)
                m.Link.Send(type, data);
    }

    private byte[] Welcome(Room room, Member member, bool mute) =>
        Roster(new PayloadWriter().Text(room.Id).Text(room.Password).Int(member.Slot).Int(Limit > 0 ? SecondsLeft(room) : 0).Bool(mute), room);

    private static void SendRoster(Room room)
    {
        var roster = Roster(new PayloadWriter(), room);
        foreach (var m in room.Members.Values)
            m.Link.Send(MeetingRoster, roster);
    }

    private static byte[] Roster(PayloadWriter w, Room room)
    {
        w.Int(room.Presenter).Int(room.Everyone).Bool(room.Recording).Int(room.Members.Count);
        foreach (var m in room.Members.Values.OrderBy(m => m.Slot))
            w.Int(m.Slot).Text(m.Name).Text(m.Version).Bool(m.Microphone).Bool(m.Camera).Bool(m.Hand).Int(m.Permissions);
        return w.ToArray();
    }

    private string NewNumber()
    {
        lock (_random)
            return _random.Next(100_000_000, 1_000_000_000).ToString();
    }

    private string NewPassword()
    {
        lock (_random)
            return new string(Enumerable.Range(0, 8).Select(_ => "abcdefghjkmnpqrstuvwxyz23456789"[_random.Next(31)]).ToArray());
    }
}
