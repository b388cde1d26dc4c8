/*
 * Three small positional records carrying ids and values for task switching, pending tasks and
 * pause reviews.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WorkSessionTracker.Desktop.Services;

public record SwitchTaskResponse(int WorkPeriodId, int WorkTaskId);

public record PendingTaskResponse(
    int WorkTaskId,
    string Feature,
    TimeSpan AccumulatedTime,
    DateTime CreatedAt
);

/// <summary>
/// Status is a plain string, so its allowed values are not constrained here.
/// </summary>
public record PauseReviewResponse(
    int ReviewId,
    string Status
);
