namespace WorkSessionTracker.Desktop.Services;

public class ActivityTrackingService
{
}
