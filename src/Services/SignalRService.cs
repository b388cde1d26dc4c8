using Microsoft.AspNetCore.SignalR.Client;
using WorkSessionTracker.Desktop.Configuration;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// The one connection to the session hub. Events are raised on the hub's thread; the view models
/// marshal to the dispatcher themselves.
/// </summary>
public class SignalRService
{
    private HubConnection? _connection;

    /// <summary>Sent in the query string so the hub can tell this device's connections apart.</summary>
    public string DeviceId { get; set; } = Environment.MachineName;

    public event EventHandler<WorkStartedEvent>? WorkStarted;
    public event EventHandler<WorkPausedEvent>? WorkPaused;
    public event EventHandler<WorkResumedEvent>? WorkResumed;
    public event EventHandler<WorkEndedEvent>? WorkEnded;
    public event EventHandler<SessionEndedEvent>? SessionEnded;
    public event EventHandler? PendingTasksChanged;
    public event EventHandler? ActiveUserStatusChanged;
    public event EventHandler<AnnouncementReceivedEvent>? AnnouncementReceived;
    /// <summary>False while reconnecting or closed, true once connected again.</summary>
    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler? Reconnected;

    /// <summary>
    /// Every new timer window calls this, so a connection that is up (or coming up) is kept.
    /// </summary>
    public async Task ConnectAsync(string token)
    {
        if (_connection is not null && _connection.State != HubConnectionState.Disconnected) return;
        if (_connection is not null) await _connection.DisposeAsync();

        var connection = new HubConnectionBuilder()
            .WithUrl($"{ApiConfig.BaseUrl}hubs/session?deviceId={Uri.EscapeDataString(DeviceId)}",
                options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .WithAutomaticReconnect()
            .Build();

        connection.On<WorkStartedEvent>("WorkStarted", e => WorkStarted?.Invoke(this, e));
        connection.On<WorkPausedEvent>("WorkPaused", e => WorkPaused?.Invoke(this, e));
        connection.On<WorkResumedEvent>("WorkResumed", e => WorkResumed?.Invoke(this, e));
        connection.On<WorkEndedEvent>("WorkEnded", e => WorkEnded?.Invoke(this, e));
        connection.On<SessionEndedEvent>("SessionEnded", e => SessionEnded?.Invoke(this, e));
        connection.On<TaskSuspendedEvent>("TaskSuspended", _ => PendingTasksChanged?.Invoke(this, EventArgs.Empty));
        connection.On<TaskResumedEvent>("TaskResumed", _ => PendingTasksChanged?.Invoke(this, EventArgs.Empty));
        connection.On<DeviceStatusChangedEvent>("DeviceStatusChanged", _ => ActiveUserStatusChanged?.Invoke(this, EventArgs.Empty));
        connection.On<AnnouncementReceivedEvent>("AnnouncementReceived", e => AnnouncementReceived?.Invoke(this, e));

        connection.Reconnecting += _ =>
        {
            ConnectionStateChanged?.Invoke(this, false);
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            ConnectionStateChanged?.Invoke(this, true);
            Reconnected?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };
        connection.Closed += _ =>
        {
            ConnectionStateChanged?.Invoke(this, false);
            return Task.CompletedTask;
        };

        _connection = connection;
        await connection.StartAsync();
        ConnectionStateChanged?.Invoke(this, true);
    }

    public async Task DisconnectAsync()
    {
        var connection = _connection;
        _connection = null;
        if (connection is null) return;
        await connection.DisposeAsync();
    }

    /// <summary>
    /// Tells the hub this device is active again (after a pause), so others stop seeing it idle.
    /// </summary>
    public async Task ResetDeviceOnlineAsync()
    {
        if (_connection?.State != HubConnectionState.Connected) return;
        await _connection.InvokeAsync("ResetDeviceOnline", DeviceId);
    }
}
