using System.Windows.Threading;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// While work runs (MainViewModel starts and stops it), checks the idle time every few seconds.
/// After 5 idle minutes a warning counts down 60 s; input or its button closes it, and at 0 the
/// work period is paused as of when the idleness began. The hub's WorkPaused then updates the
/// timer window.
/// </summary>
public class IdleWarningService(IdleDetectionService idleDetection, ApiService apiService, UserSessionService userSession)
{
    private static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
    private const int CountdownSeconds = 60;

    private DispatcherTimer? _timer;
    private IdleWarningWindow? _warning;
    private DateTime _idleSinceUtc;
    private DateTime _warningShownUtc;

    public void Start()
    {
        if (_timer is null)
        {
            _timer = new DispatcherTimer();
            _timer.Tick += async (_, _) => await CheckAsync();
        }
        _timer.Interval = CheckInterval;
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        CloseWarning();
    }

    private async Task CheckAsync()
    {
        if (userSession.WorkPeriodId is not int workPeriodId) return;
        var idle = idleDetection.GetIdleTime();

        if (_warning is null)
        {
            if (idle < IdleLimit) return;
            _idleSinceUtc = DateTime.UtcNow - idle;
            _warningShownUtc = DateTime.UtcNow;
            _warning = new IdleWarningWindow();
            _warning.SetSecondsLeft(CountdownSeconds);
            _warning.Closed += OnWarningClosedByUser;
            _warning.Show();
            // The countdown is shown by the second.
            _timer!.Interval = TimeSpan.FromSeconds(1);
            return;
        }

        var shownFor = DateTime.UtcNow - _warningShownUtc;
        // Idle time shorter than the warning's age means input came while it was up.
        if (idle < shownFor)
        {
            CloseWarning();
            idleDetection.ResetKeyboardIdle();
            return;
        }
        var secondsLeft = CountdownSeconds - (int)shownFor.TotalSeconds;
        if (secondsLeft > 0)
        {
            _warning.SetSecondsLeft(secondsLeft);
            return;
        }

        CloseWarning();
        _timer!.Stop();
        var result = await apiService.PauseWorkAsync(workPeriodId, "Paused automatically after 5 idle minutes", _idleSinceUtc);
        // Not paused: keep watching, so the warning comes again while nobody is there.
        if (!result.IsSuccess) _timer.Start();
    }

    private void OnWarningClosedByUser(object? sender, EventArgs e)
    {
        _warning = null;
        idleDetection.ResetKeyboardIdle();
        if (_timer is not null) _timer.Interval = CheckInterval;
    }

    private void CloseWarning()
    {
        var warning = _warning;
        _warning = null;
        if (_timer is not null) _timer.Interval = CheckInterval;
        if (warning is null) return;
        warning.Closed -= OnWarningClosedByUser;
        warning.Close();
    }
}
