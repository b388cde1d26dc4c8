using WorkSessionTracker.Desktop.Models;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// While a work period runs, samples every 10 seconds whether there was input in those seconds.
/// Each minute of six samples becomes a snapshot whose level grows with its active samples; every
/// five minutes the snapshots go to the server in one batch, and stay for the next try when the
/// send fails. App starts it.
/// </summary>
public class ActivityTrackingService(IdleDetectionService idleDetection, ApiService apiService, UserSessionService userSession)
{
    public static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(10);
    private const int SamplesPerMinute = 6;
    private const int MinutesPerBatch = 5;

    private readonly List<ActivitySnapshotDto> _unsent = new();
    private int _samples;
    private int _activeSamples;
    private int _minutesSinceSend;
    private DateTime _minuteStartedUtc;
    private PeriodicTimer? _timer;

    public void Start()
    {
        if (_timer is not null) return;
        _timer = new PeriodicTimer(SampleInterval);
        _ = RunAsync(_timer);
    }

    // One sample at a time: a slow send delays the next sample instead of overlapping it.
    private async Task RunAsync(PeriodicTimer timer)
    {
        while (await timer.WaitForNextTickAsync())
            await SampleAsync();
    }

    /// <summary>Takes one 10-second sample; the sixth closes the minute.</summary>
    public async Task SampleAsync()
    {
        if (userSession.WorkPeriodId is null)
        {
            // No work runs: a started minute is dropped, the unsent snapshots wait.
            _samples = _activeSamples = 0;
            return;
        }
        if (_samples == 0) _minuteStartedUtc = DateTime.UtcNow;
        _samples++;
        if (idleDetection.GetIdleTime() < SampleInterval) _activeSamples++;
        if (_samples < SamplesPerMinute) return;

        // 0 active samples → Idle, 1–2 → Low, 3–4 → Medium, 5–6 → High.
        _unsent.Add(new ActivitySnapshotDto(_minuteStartedUtc, (ActivityLevel)((_activeSamples + 1) / 2)));
        _samples = _activeSamples = 0;
        if (++_minutesSinceSend < MinutesPerBatch) return;

        _minutesSinceSend = 0;
        if (userSession.SessionId is not int sessionId) return;
        var batch = new ActivitySnapshotBatchDto(sessionId, _unsent.ToList());
        var result = await apiService.SendActivitySnapshotsAsync(batch);
        if (result.IsSuccess) _unsent.RemoveRange(0, batch.Snapshots.Count);
    }
}
