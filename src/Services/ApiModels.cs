using System.Text.Json.Serialization;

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
