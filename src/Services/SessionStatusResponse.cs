/*
 * Positional record describing a session's current state, with value equality and no behavior of
 * its own.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// Nullable ids and start times may be absent, and IsWorking and IsPaused are kept as separate
/// flags.
/// </summary>
public record SessionStatusResponse(
    int SessionId,
    DateTime? FirstWorkStartUtc,
    TimeSpan NetWorkTime,
    bool IsWorking,
    bool IsPaused,
    int? CurrentWorkPeriodId,
    int? CurrentWorkTaskId,
    int? CurrentPauseId,
    DateTime? CurrentStretchStartUtc,
    DateTime? CurrentPauseStartUtc,
    TimeSpan CurrentWorkPeriodNetWork,
    TimeSpan CurrentPeriodCompletedWork,
    TimeSpan SessionCompletedNetWork,
    string Feature
);
