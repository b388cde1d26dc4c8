/*
 * Immutable positional records carrying device status, idle-warning countdowns, task suspension
 * and resumption, and announcement details; records compare by value, so two events with identical
 * fields are equal.
 */
using Microsoft.Extensions.Hosting;

namespace WorkSessionTracker.Desktop.Services;

public record DeviceStatusChangedEvent(string DeviceName, string DeviceId, string Status);

public record ShowIdleWarningEvent(int SessionId, int CountdownSeconds);

public record TaskSuspendedEvent(int WorkTaskId, string Feature, TimeSpan AccumulatedTime);

public record TaskResumedEvent(int WorkTaskId, int WorkPeriodId, DateTime StartedAt, string Feature);

public record AnnouncementReceivedEvent(int Id, string SenderId, string SenderName, string Title, string Message, DateTime SentAt);
