using System.Text.Json;
using System.Text.Json.Serialization;
using WorkSessionTracker.Desktop.Models;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// Sign-in reply. Token is the credential later calls send; User carries the roles and permissions
/// the client gates features on.
/// </summary>
public record LoginResponse(
    string Token,
    string Message,
    LoginUserResponse User
);

public record LoginUserResponse(
    string Id,
    string Name,
    string Email,
    List<string> Roles,
    string UserType,
    List<UserPermissionEntry> Permissions
);

public record CheckActiveSessionResponse(
    bool HasActiveSession,
    bool IsWorking,
    int? SessionId,
    string Message
);

/// <summary>
/// Reply when a second device joins a running session; its token and user fields replace sign-in
/// for that device.
/// </summary>
public record JoinSecondaryDeviceResponse(
    string Token,
    string UserId,
    string UserName,
    string Email,
    int SessionId,
    bool IsWorking,
    bool IsPaused,
    string? CurrentFeature,
    List<string> Roles,
    List<UserPermissionEntry> Permissions,
    string Message
);

public record SessionResponse(
    int SessionId,
    bool IsNewSession,
    int ConnectedDevices
);

/// <summary>
/// The daily-summary endpoint wraps its sessions under "data", as an array or a single object;
/// ApiService normalises it to a list.
/// </summary>
public record DailySummaryResponse(JsonElement Data);

/// <summary>
/// ApiService deserialises this with the default, case-sensitive options, so each property names
/// its camelCase JSON field.
/// </summary>
public record DailySummarySession(
    [property: JsonPropertyName("sessionId")] int SessionId,
    [property: JsonPropertyName("startUtc")] DateTime StartUtc,
    [property: JsonPropertyName("endUtc")] DateTime? EndUtc,
    [property: JsonPropertyName("netWork")] TimeSpan NetWork,
    [property: JsonPropertyName("totalPause")] TimeSpan TotalPause
);

public record AnnouncementDto(int Id, string SenderId, string SenderName, string Title, string Message, DateTime SentAt, bool IsRead);

public record UnreadCountDto(int Count);

/// <summary>
/// A colleague's live state; Feature is null while they run no task.
/// </summary>
public record ActiveUserResponse(string UserId, string UserName, string? Feature, bool IsWorking, bool IsPaused, bool IsIdle);

public record LiveKitTokenResponse(string Token, string LivekitUrl, string RoomName);

public record CreateMeetingResponse(string RoomName, string LivekitUrl, string HostToken, string GuestJoinUrl);

public record MeetingInfoResponse(string RoomName, string Title);

/// <summary>
/// One minute of activity per snapshot; the batch goes out every five minutes.
/// </summary>
public record ActivitySnapshotBatchDto(int SessionId, List<ActivitySnapshotDto> Snapshots);

public record ActivitySnapshotDto(DateTime CapturedAtUtc, ActivityLevel Level);

// Hub events of the session hub
public record WorkStartedEvent(int WorkPeriodId, string Feature, DateTime StartedAt);
public record WorkPausedEvent(int PauseId, DateTime PausedAt);
public record WorkResumedEvent(DateTime ResumedAt);
public record WorkEndedEvent(int WorkPeriodId);
public record SessionEndedEvent(int SessionId);
