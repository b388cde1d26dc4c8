/*
 * Immutable record holding one day's time totals and period counts, together with that day's
 * session list.
 */
using Microsoft.Extensions.Logging;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.Services;

public record DailyReportResponse(
    DateTime Date,
    TimeSpan TotalNetWork,
    TimeSpan TotalPause,
    int WorkCount,
    int PauseCount,
    List<DailySummarySession> Sessions
);
