/*
 * Hosts a minimal ASP.NET Core app on a free loopback port as an xUnit class fixture.
 * InitializeAsync runs before a test class's tests and DisposeAsync after them, and each class
 * using IClassFixture gets its own instance. Each hub method does nothing but record its name,
 * arguments, Authorization header and deviceId query value into the shared HubCalls queue, which
 * tests drain with Next. Tests push messages to connected clients through the IHubContext
 * properties, which resolve from the running app's services.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.Tests;

/// <summary>
/// A stand-in for the work-time server on 127.0.0.1: the two hubs, which record every call they
/// get, and one endpoint that echoes the Authorization header.
/// </summary>
public sealed class LoopbackServer : IAsyncLifetime
{
    /// <summary>
    /// This stays null until InitializeAsync has run, so the hub context properties must not be
    /// read before then.
    /// </summary>
    private WebApplication? _app;

    /// <summary>
    /// This is empty until the app has started, after which it ends with "/".
    /// </summary>
    public string BaseUrl { get; private set; } = "";
    public HubCalls Calls { get; } = new();
    public IHubContext<SessionHub> SessionHub => _app!.Services.GetRequiredService<IHubContext<SessionHub>>();
    public IHubContext<ChatHub> ChatHub => _app!.Services.GetRequiredService<IHubContext<ChatHub>>();

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port, so two fixtures do not clash. The real port is
        // read back after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        // The same HubCalls instance is registered as a singleton, so hubs, which are created for
        // each invocation, all append to the queue that the tests read.
        builder.Services.AddSingleton(Calls);
        _app = builder.Build();
        _app.MapHub<SessionHub>("/hubs/session");
        _app.MapHub<ChatHub>("/hubs/chat");
        // The endpoint returns the Authorization header as text, or an empty string when the
        // header is absent. SessionTests use it to see what AuthDelegatingHandler sent.
        _app.MapGet("/api/echo-auth", (HttpRequest r) => Results.Ok(new { auth = r.Headers.Authorization.ToString() }));
        await _app.StartAsync();
        // The bound address is known only after StartAsync, through IServerAddressesFeature.
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash lets relative paths such as "api/echo-auth" append instead of
        // replacing the last segment.
        BaseUrl = address.TrimEnd('/') + "/";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

/// <summary>
/// Args are in invocation order. Authorization and DeviceId come from the HTTP request that opened
/// the connection.
/// </summary>
public record HubCall(string Method, object?[] Args, string? Authorization, string? DeviceId);

/// <summary>Every hub invocation, in order, with the credential and device id of its connection.</summary>
public sealed class HubCalls
{
    /// <summary>
    /// BlockingCollection lets Next wait for a call made on a server thread.
    /// </summary>
    private readonly BlockingCollection<HubCall> _calls = new();

    public void Add(Hub hub, string method, params object?[] args)
    {
        // GetHttpContext returns the request that started the connection, so every call on one
        // connection records the same header and device id.
        var request = hub.Context.GetHttpContext()!.Request;
        _calls.Add(new HubCall(method, args, request.Headers.Authorization, request.Query["deviceId"]));
    }

    /// <summary>
    /// Next takes the oldest unread call, waiting up to ten seconds. A timeout throws, so a call
    /// that never arrived fails the test.
    /// </summary>
    public HubCall Next() =>
        _calls.TryTake(out var call, TimeSpan.FromSeconds(10)) ? call : throw new TimeoutException("no hub call");
}

public class SessionHub(HubCalls calls) : Hub
{
    /// <summary>
    /// The fake hub's methods return nothing and only record the call.
    /// </summary>
    public void ResetDeviceOnline(string deviceId) => calls.Add(this, nameof(ResetDeviceOnline), deviceId);
}

public class ChatHub(HubCalls calls) : Hub
{
    public void SendMessage(int roomId, string content) => calls.Add(this, nameof(SendMessage), roomId, content);
    public void StartTyping(int roomId) => calls.Add(this, nameof(StartTyping), roomId);
    public void StopTyping(int roomId) => calls.Add(this, nameof(StopTyping), roomId);
    public void MarkRoomRead(int roomId) => calls.Add(this, nameof(MarkRoomRead), roomId);
    public void InviteToCall(string userId, string roomName, string callerName) => calls.Add(this, nameof(InviteToCall), userId, roomName, callerName);
    public void CancelCall(string userId) => calls.Add(this, nameof(CancelCall), userId);
    public void AcceptCall(string callerUserId, string roomName) => calls.Add(this, nameof(AcceptCall), callerUserId, roomName);
    public void RejectCall(string callerUserId) => calls.Add(this, nameof(RejectCall), callerUserId);
    public void LeaveCall(string roomName) => calls.Add(this, nameof(LeaveCall), roomName);
    public void NotifyJoinedLiveKitRoom(string roomName) => calls.Add(this, nameof(NotifyJoinedLiveKitRoom), roomName);
    public void NotifyLeftLiveKitRoom(string roomName) => calls.Add(this, nameof(NotifyLeftLiveKitRoom), roomName);
    public void KickParticipant(string roomName, string userId) => calls.Add(this, nameof(KickParticipant), roomName, userId);
    public void RequestJoinRoom(string roomName) => calls.Add(this, nameof(RequestJoinRoom), roomName);
    public void AllowJoinRoom(string requestId) => calls.Add(this, nameof(AllowJoinRoom), requestId);
    public void RejectJoinRoom(string requestId) => calls.Add(this, nameof(RejectJoinRoom), requestId);

    /// <summary>
    /// The call is recorded before a fixed list with one room is returned.
    /// </summary>
    public List<ActiveRoomInfo> GetActiveRooms()
    {
        calls.Add(this, nameof(GetActiveRooms));
        return [new ActiveRoomInfo("daily-sync", [new RoomParticipantInfo("u1", "Ann"), new RoomParticipantInfo("u2", "Bob")])];
    }
}
