/*
 * Positional record with value equality carrying four strings: request, room, approver and reason.
 */
namespace WorkSessionTracker.Desktop.Services;

public record LobbyResponseEvent(string RequestId, string RoomName, string AllowedBy, string Reason);
