using Microsoft.AspNetCore.SignalR.Client;
using WorkSessionTracker.Desktop.Configuration;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// The one connection to the chat hub, shared by the chat and call panels. Each call invokes the
/// hub method of its own name less "Async"; each event comes from the hub message of its name.
/// Events are raised on the hub's thread.
/// </summary>
public class ChatSignalRService
{
    /// <summary>
    /// Null before the first connect and after DisconnectAsync. After a failed start it still holds
    /// the connection, now Disconnected.
    /// </summary>
    private HubConnection? _connection;

    public event EventHandler<ChatMessageReceivedEvent>? MessageReceived;
    public event EventHandler<ChatTypingEvent>? UserTyping;
    public event EventHandler<ChatTypingEvent>? UserStoppedTyping;
    public event EventHandler<CallInviteEvent>? CallInviteReceived;
    public event EventHandler<CallResponseEvent>? CallAccepted;
    public event EventHandler<CallResponseEvent>? CallRejected;
    public event EventHandler<CallResponseEvent>? CallLeft;
    public event EventHandler<CallResponseEvent>? CallCancelled;
    public event EventHandler<CallResponseEvent>? CallEnded;
    public event EventHandler<ParticipantKickedEvent>? ParticipantKicked;
    public event EventHandler<ActiveRoomsUpdatedEvent>? ActiveRoomsUpdated;
    public event EventHandler<LobbyJoinRequestEvent>? LobbyJoinRequestReceived;
    public event EventHandler<LobbyResponseEvent>? JoinRequestAllowed;
    public event EventHandler<LobbyResponseEvent>? JoinRequestRejected;
    public event EventHandler<LobbyRequestResolvedEvent>? LobbyRequestResolved;

    public async Task ConnectAsync(string token)
    {
        // A connection that is connected, connecting or reconnecting is kept as it is, so a second
        // connect opens no duplicate and keeps the first token. Only a Disconnected one is
        // replaced.
        if (_connection is not null && _connection.State != HubConnectionState.Disconnected) return;
        // The old connection is disposed first so its handlers cannot raise events alongside the
        // new one's.
        if (_connection is not null) await _connection.DisposeAsync();

        var connection = new HubConnectionBuilder()
            .WithUrl($"{ApiConfig.BaseUrl}hubs/chat",
                options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .WithAutomaticReconnect()
            .Build();

        // Handlers are registered before StartAsync so a message that arrives right after the
        // start is not missed.
        connection.On<ChatMessageReceivedEvent>("MessageReceived", e => MessageReceived?.Invoke(this, e));
        connection.On<ChatTypingEvent>("UserTyping", e => UserTyping?.Invoke(this, e));
        connection.On<ChatTypingEvent>("UserStoppedTyping", e => UserStoppedTyping?.Invoke(this, e));
        connection.On<CallInviteEvent>("CallInviteReceived", e => CallInviteReceived?.Invoke(this, e));
        connection.On<CallResponseEvent>("CallAccepted", e => CallAccepted?.Invoke(this, e));
        connection.On<CallResponseEvent>("CallRejected", e => CallRejected?.Invoke(this, e));
        connection.On<CallResponseEvent>("CallLeft", e => CallLeft?.Invoke(this, e));
        connection.On<CallResponseEvent>("CallCancelled", e => CallCancelled?.Invoke(this, e));
        connection.On<CallResponseEvent>("CallEnded", e => CallEnded?.Invoke(this, e));
        connection.On<ParticipantKickedEvent>("ParticipantKicked", e => ParticipantKicked?.Invoke(this, e));
        connection.On<ActiveRoomsUpdatedEvent>("ActiveRoomsUpdated", e => ActiveRoomsUpdated?.Invoke(this, e));
        connection.On<LobbyJoinRequestEvent>("LobbyJoinRequestReceived", e => LobbyJoinRequestReceived?.Invoke(this, e));
        connection.On<LobbyResponseEvent>("JoinRequestAllowed", e => JoinRequestAllowed?.Invoke(this, e));
        connection.On<LobbyResponseEvent>("JoinRequestRejected", e => JoinRequestRejected?.Invoke(this, e));
        connection.On<LobbyRequestResolvedEvent>("LobbyRequestResolved", e => LobbyRequestResolved?.Invoke(this, e));

        // The field is set before StartAsync. If the start throws, SendMessageAsync then fails on
        // the Disconnected connection instead of returning at once, and the next ConnectAsync
        // disposes and replaces it.
        _connection = connection;
        await connection.StartAsync();
    }

    public async Task DisconnectAsync()
    {
        // The field is cleared before the dispose is awaited, so calls made meanwhile see no
        // connection and send nothing.
        var connection = _connection;
        _connection = null;
        if (connection is null) return;
        await connection.DisposeAsync();
    }

    // A message is not dropped in silence: while a connection is down the send fails, and the
    // panel keeps the text. After logout there is no connection and nothing is sent.
    public Task SendMessageAsync(int roomId, string content) =>
        _connection?.InvokeAsync("SendMessage", roomId, content) ?? Task.CompletedTask;
    public Task StartTypingAsync(int roomId) => InvokeAsync("StartTyping", roomId);
    public Task StopTypingAsync(int roomId) => InvokeAsync("StopTyping", roomId);
    public Task MarkRoomReadAsync(int roomId) => InvokeAsync("MarkRoomRead", roomId);

    public async Task<List<ActiveRoomInfo>> GetActiveRoomsAsync()
    {
        // Not connected, including while reconnecting, gives an empty list rather than an
        // exception.
        if (_connection?.State != HubConnectionState.Connected) return new();
        return await _connection.InvokeAsync<List<ActiveRoomInfo>>("GetActiveRooms");
    }

    public Task InviteToCallAsync(string userId, string roomName, string callerName) => InvokeAsync("InviteToCall", userId, roomName, callerName);
    public Task CancelCallAsync(string userId) => InvokeAsync("CancelCall", userId);
    public Task AcceptCallAsync(string callerUserId, string roomName) => InvokeAsync("AcceptCall", callerUserId, roomName);
    public Task RejectCallAsync(string callerUserId) => InvokeAsync("RejectCall", callerUserId);
    public Task LeaveCallAsync(string roomName) => InvokeAsync("LeaveCall", roomName);
    public Task NotifyJoinedLiveKitRoomAsync(string roomName) => InvokeAsync("NotifyJoinedLiveKitRoom", roomName);
    public Task NotifyLeftLiveKitRoomAsync(string roomName) => InvokeAsync("NotifyLeftLiveKitRoom", roomName);
    public Task KickParticipantAsync(string roomName, string userId) => InvokeAsync("KickParticipant", roomName, userId);
    public Task RequestJoinRoomAsync(string roomName) => InvokeAsync("RequestJoinRoom", roomName);
    public Task AllowJoinRoomAsync(string requestId) => InvokeAsync("AllowJoinRoom", requestId);
    public Task RejectJoinRoomAsync(string requestId) => InvokeAsync("RejectJoinRoom", requestId);

    /// <summary>
    /// Panels may outlive the connection (after logout), so a call while it is down sends nothing.
    /// </summary>
    private Task InvokeAsync(string method, params object?[] args) =>
        _connection?.State == HubConnectionState.Connected
            ? _connection.InvokeCoreAsync(method, args)
            : Task.CompletedTask;
}
