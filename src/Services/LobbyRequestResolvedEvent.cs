/*
 * Positional record with value equality carrying five strings, including who resolved it and how.
 */
namespace WorkSessionTracker.Desktop.Services;

public record LobbyRequestResolvedEvent(string RequestId, string RoomName, string RequesterId, string ResolvedBy, string Resolution);
