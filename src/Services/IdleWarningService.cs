namespace WorkSessionTracker.Desktop.Services;

public class IdleWarningService
{
    public void Start() { }

    public void Stop() { }
}
