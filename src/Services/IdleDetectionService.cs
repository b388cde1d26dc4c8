namespace WorkSessionTracker.Desktop.Services;

public class IdleDetectionService
{
    public void ResetKeyboardIdle() { }
}
