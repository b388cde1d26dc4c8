/*
 * Tests the two SignalR client services against the loopback server fixture. Each message the
 * server sends must raise the matching client event with an equal payload. Each client call must
 * reach the hub method with the same arguments and the bearer token given to ConnectAsync. Raised
 * subscribes a one-shot completion, sends the message, then waits up to ten seconds, so a missing
 * event fails as a timeout instead of hanging. Both tests point the static ApiConfig.BaseUrl at
 * the fixture before connecting. They take recorded calls with server.Calls.Next in the order the
 * calls were made.
 */
using Microsoft.AspNetCore.SignalR;
using WorkSessionTracker.Desktop.Configuration;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.Tests;

public class HubTests(LoopbackServer server) : IClassFixture<LoopbackServer>
{
    /// <summary>
    /// A fixed UTC instant is used in every payload with a timestamp, so events that made the round
    /// trip compare equal by value.
    /// </summary>
    private static readonly DateTime At = new(2026, 12, 14, 9, 30, 0, DateTimeKind.Utc);

    private static async Task<T> Raised<T>(Action<EventHandler<T>> subscribe, Func<Task> send)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // connection thread that raised the event.
        var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is never removed, so it fires again on later raises. TrySetResult ignores
        // those repeats instead of throwing.
        subscribe((_, e) => raised.TrySetResult(e));
        await send();
        // The handler is attached before the send, so an event that arrives quickly is not lost.
        return await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// This overload adapts a plain EventHandler to the generic helper by forwarding its EventArgs.
    /// </summary>
    private static Task Raised(Action<EventHandler> subscribe, Func<Task> send) =>
        Raised<EventArgs>(h => subscribe((s, e) => h(s, e)), send);

    [Fact]
    public async Task SessionHub_messages_raise_their_events_and_reset_reaches_the_hub()
    {
        ApiConfig.BaseUrl = server.BaseUrl;
        // The server records DeviceId from the connection's deviceId query value, and the reset
        // check below expects "PC-7".
        var service = new SignalRService { DeviceId = "PC-7" };
        var states = new List<bool>();
        // Every connection state change is recorded. The test later expects exactly one true, so
        // the second ConnectAsync must not raise the event again.
        service.ConnectionStateChanged += (_, up) => states.Add(up);
        await service.ConnectAsync("tok-1");
        // A second timer window connects again; the live connection is kept, not doubled.
        await service.ConnectAsync("tok-1");
        var hub = server.SessionHub.Clients.All;

        // Interlocked is used because handlers run on the connection's thread, not the test's.
        var ended = 0;
        service.WorkEnded += (_, _) => Interlocked.Increment(ref ended);
        Assert.Equal(new WorkStartedEvent(7, "Docs", At),
            await Raised<WorkStartedEvent>(h => service.WorkStarted += h, () => hub.SendAsync("WorkStarted", new WorkStartedEvent(7, "Docs", At))));
        Assert.Equal(new WorkPausedEvent(3, At),
            await Raised<WorkPausedEvent>(h => service.WorkPaused += h, () => hub.SendAsync("WorkPaused", new WorkPausedEvent(3, At))));
        Assert.Equal(new WorkResumedEvent(At),
            await Raised<WorkResumedEvent>(h => service.WorkResumed += h, () => hub.SendAsync("WorkResumed", new WorkResumedEvent(At))));
        Assert.Equal(new WorkEndedEvent(7),
            await Raised<WorkEndedEvent>(h => service.WorkEnded += h, () => hub.SendAsync("WorkEnded", new WorkEndedEvent(7))));
        Assert.Equal(new SessionEndedEvent(11),
            await Raised<SessionEndedEvent>(h => service.SessionEnded += h, () => hub.SendAsync("SessionEnded", new SessionEndedEvent(11))));
        Assert.Equal(new AnnouncementReceivedEvent(1, "u1", "Ann", "Hi", "Body", At),
            await Raised<AnnouncementReceivedEvent>(h => service.AnnouncementReceived += h,
                () => hub.SendAsync("AnnouncementReceived", new AnnouncementReceivedEvent(1, "u1", "Ann", "Hi", "Body", At))));
        // TaskSuspended and TaskResumed both surface as PendingTasksChanged, which carries no
        // payload, so only the raise itself is checked.
        await Raised(h => service.PendingTasksChanged += h,
            () => hub.SendAsync("TaskSuspended", new TaskSuspendedEvent(4, "Docs", TimeSpan.FromMinutes(5))));
        await Raised(h => service.PendingTasksChanged += h,
            () => hub.SendAsync("TaskResumed", new TaskResumedEvent(4, 8, At, "Docs")));
        // A DeviceStatusChanged message surfaces as ActiveUserStatusChanged.
        await Raised(h => service.ActiveUserStatusChanged += h,
            () => hub.SendAsync("DeviceStatusChanged", new DeviceStatusChangedEvent("PC-7", "PC-7", "Online")));
        // The counter was attached before every message was sent, so a value of 1 shows that only
        // the WorkEnded message raised WorkEnded.
        Assert.Equal(1, ended);

        Assert.Equal([true], states);

        // The reset is an invocation on the session hub, and Next returns it along with the
        // connection's credential and device id.
        await service.ResetDeviceOnlineAsync();
        var reset = server.Calls.Next();
        // "Bearer tok-1" shows that the token passed to ConnectAsync travels as an Authorization
        // header on the hub's HTTP request.
        Assert.Equal(("ResetDeviceOnline", "Bearer tok-1", "PC-7"), (reset.Method, reset.Authorization, reset.DeviceId));
        Assert.Equal(["PC-7"], reset.Args);
        await service.DisconnectAsync();
    }

    [Fact]
    public async Task ChatHub_calls_reach_their_methods_and_messages_raise_their_events()
    {
        ApiConfig.BaseUrl = server.BaseUrl;
        var service = new ChatSignalRService();
        await service.ConnectAsync("tok-2");

        // Each row pairs a client call with the hub method name and the arguments the server must
        // record. The room id comes back as an int, so it compares equal to 5.
        var calls = new (Func<Task> Call, string Method, object?[] Args)[]
        {
            (() => service.SendMessageAsync(5, "hello"), "SendMessage", [5, "hello"]),
            (() => service.StartTypingAsync(5), "StartTyping", [5]),
            (() => service.StopTypingAsync(5), "StopTyping", [5]),
            (() => service.MarkRoomReadAsync(5), "MarkRoomRead", [5]),
            (() => service.InviteToCallAsync("u2", "room-1", "Ann"), "InviteToCall", ["u2", "room-1", "Ann"]),
            (() => service.CancelCallAsync("u2"), "CancelCall", ["u2"]),
            (() => service.AcceptCallAsync("u1", "room-1"), "AcceptCall", ["u1", "room-1"]),
            (() => service.RejectCallAsync("u1"), "RejectCall", ["u1"]),
            (() => service.LeaveCallAsync("room-1"), "LeaveCall", ["room-1"]),
            (() => service.NotifyJoinedLiveKitRoomAsync("room-1"), "NotifyJoinedLiveKitRoom", ["room-1"]),
            (() => service.NotifyLeftLiveKitRoomAsync("room-1"), "NotifyLeftLiveKitRoom", ["room-1"]),
            (() => service.KickParticipantAsync("room-1", "u3"), "KickParticipant", ["room-1", "u3"]),
            (() => service.RequestJoinRoomAsync("room-1"), "RequestJoinRoom", ["room-1"]),
            (() => service.AllowJoinRoomAsync("req-1"), "AllowJoinRoom", ["req-1"]),
            (() => service.RejectJoinRoomAsync("req-1"), "RejectJoinRoom", ["req-1"]),
        };
        // Calls are checked one at a time, so each Next returns the call just made.
        foreach (var (call, method, args) in calls)
        {
            await call();
            var got = server.Calls.Next();
            Assert.Equal((method, "Bearer tok-2"), (got.Method, got.Authorization));
            Assert.Equal(args, got.Args);
        }
        // GetActiveRooms is an invocation with a result. The fake hub returns one "daily-sync"
        // room with two participants, and the test checks their names in order.
        var rooms = await service.GetActiveRoomsAsync();
        Assert.Equal("GetActiveRooms", server.Calls.Next().Method);
        Assert.Equal(["Ann", "Bob"], rooms.Single(r => r.RoomName == "daily-sync").Participants.Select(p => p.UserName));

        var hub = server.ChatHub.Clients.All;
        var message = new ChatMessageReceivedEvent(9, 5, "u1", "Ann", "hello", At);
        Assert.Equal(message, await Raised<ChatMessageReceivedEvent>(h => service.MessageReceived += h, () => hub.SendAsync("MessageReceived", message)));
        var typing = new ChatTypingEvent(5, "u1", "Ann");
        Assert.Equal(typing, await Raised<ChatTypingEvent>(h => service.UserTyping += h, () => hub.SendAsync("UserTyping", typing)));
        Assert.Equal(typing, await Raised<ChatTypingEvent>(h => service.UserStoppedTyping += h, () => hub.SendAsync("UserStoppedTyping", typing)));
        var invite = new CallInviteEvent("u1", "Ann", "room-1");
        Assert.Equal(invite, await Raised<CallInviteEvent>(h => service.CallInviteReceived += h, () => hub.SendAsync("CallInviteReceived", invite)));
        var response = new CallResponseEvent("u2", "room-1");
        // The five call outcome messages share one payload type. Each one is sent under its own
        // name and must raise its own event.
        foreach (var (name, subscribe) in new (string, Action<EventHandler<CallResponseEvent>>)[]
                 {
                     ("CallAccepted", h => service.CallAccepted += h), ("CallRejected", h => service.CallRejected += h),
                     ("CallLeft", h => service.CallLeft += h), ("CallCancelled", h => service.CallCancelled += h),
                     ("CallEnded", h => service.CallEnded += h),
                 })
            Assert.Equal(response, await Raised(subscribe, () => hub.SendAsync(name, response)));
        var kicked = new ParticipantKickedEvent("room-1", "Ann");
        Assert.Equal(kicked, await Raised<ParticipantKickedEvent>(h => service.ParticipantKicked += h, () => hub.SendAsync("ParticipantKicked", kicked)));
        // The nested room and participant records must survive the round trip, down to the user
        // id.
        var updated = await Raised<ActiveRoomsUpdatedEvent>(h => service.ActiveRoomsUpdated += h,
            () => hub.SendAsync("ActiveRoomsUpdated", new ActiveRoomsUpdatedEvent([new ActiveRoomInfo("room-1", [new RoomParticipantInfo("u1", "Ann")])])));
        Assert.Equal("u1", updated.Rooms.Single().Participants.Single().UserId);
        var request = new LobbyJoinRequestEvent("req-1", "room-1", "u3", "Cy");
        Assert.Equal(request, await Raised<LobbyJoinRequestEvent>(h => service.LobbyJoinRequestReceived += h, () => hub.SendAsync("LobbyJoinRequestReceived", request)));
        // The final field is an empty string in this payload.
        var answer = new LobbyResponseEvent("req-1", "room-1", "Ann", "");
        Assert.Equal(answer, await Raised<LobbyResponseEvent>(h => service.JoinRequestAllowed += h, () => hub.SendAsync("JoinRequestAllowed", answer)));
        Assert.Equal(answer, await Raised<LobbyResponseEvent>(h => service.JoinRequestRejected += h, () => hub.SendAsync("JoinRequestRejected", answer)));
        var resolved = new LobbyRequestResolvedEvent("req-1", "room-1", "u3", "Ann", "Allowed");
        Assert.Equal(resolved, await Raised<LobbyRequestResolvedEvent>(h => service.LobbyRequestResolved += h, () => hub.SendAsync("LobbyRequestResolved", resolved)));

        // After logout the panels may still call; nothing is sent and nothing throws.
        await service.DisconnectAsync();
        // After DisconnectAsync a send returns quietly instead of throwing.
        await service.SendMessageAsync(5, "late");
        // With no connection the rooms query yields an empty list.
        Assert.Empty(await service.GetActiveRoomsAsync());

        // A connection that is down fails a message, so the chat panel keeps its text.
        ApiConfig.BaseUrl = "http://127.0.0.1:1/";
        // Port 1 refuses the connection, so ConnectAsync throws an HttpRequestException.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => service.ConnectAsync("tok-2"));
        // Unlike after DisconnectAsync, a send on the failed connection throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendMessageAsync(5, "lost"));
    }
}
