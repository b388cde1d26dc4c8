/*
 * Declares immutable positional records that carry chat data: users, room-creation results,
 * messages, room listings, and hub events for new messages, typing, and call invitations and
 * responses.
 */
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.AspNetCore.SignalR.Client;

namespace WorkSessionTracker.Desktop.Services;

// --- Local DTOs ---
public record ChatUserDto(string Id, string UserName, string Email);
public record DirectRoomResult(int RoomId, bool IsNew);
public record GroupRoomResult(int RoomId, string Name);
/// <summary>
/// Holds the same fields, in the same order, as ChatMessageReceivedEvent, with Id in place of
/// MessageId.
/// </summary>
public record ChatMessageDto(int Id, int RoomId, string SenderId, string SenderName, string Content, DateTime SentAt);
public record ChatRoomDto(int Id, string Name, int UnreadCount);

// Chat hub events
public record ChatMessageReceivedEvent(int MessageId, int RoomId, string SenderId, string SenderName, string Content, DateTime SentAt);
public record ChatTypingEvent(int RoomId, string UserId, string UserName);
public record CallInviteEvent(string CallerUserId, string CallerName, string LivekitRoomName);
/// <summary>
/// Shares the LivekitRoomName field with CallInviteEvent, but identifies the responder only by
/// UserId, with no name.
/// </summary>
public record CallResponseEvent(string UserId, string LivekitRoomName);
