/*
 * Positional record with value equality carrying four strings: request, room and requester
 * details.
 */
namespace WorkSessionTracker.Desktop.Services;

public record LobbyJoinRequestEvent(string RequestId, string RoomName, string RequesterId, string RequesterName);
