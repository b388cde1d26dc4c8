using System.Media;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// Rings for an incoming call: a system sound every two seconds until Stop.
/// </summary>
public class RingtoneService
{
    private Timer? _timer;

    public void Start()
    {
        _timer?.Dispose();
        _timer = new Timer(_ => SystemSounds.Asterisk.Play(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
