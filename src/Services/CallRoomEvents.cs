/*
 * Immutable records describing call-room events: a kick notice and a snapshot of active rooms with
 * their participants.
 */
using System.Collections.Generic;

namespace WorkSessionTracker.Desktop.Services;

// Events
public record ParticipantKickedEvent(string RoomName, string KickedByName);

// Active rooms info
public record RoomParticipantInfo(string UserId, string UserName);
public record ActiveRoomInfo(string RoomName, List<RoomParticipantInfo> Participants);
/// <summary>
/// Record equality compares these lists by reference, so two snapshots with identical contents are
/// unequal unless they share lists.
/// </summary>
public record ActiveRoomsUpdatedEvent(List<ActiveRoomInfo> Rooms);
