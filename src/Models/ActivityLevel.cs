/*
 * Activity levels numbered so that Idle (0) ranks below High (3).
 */
namespace WorkSessionTracker.Desktop.Models
{
    public enum ActivityLevel { Idle = 0, Low = 1, Medium = 2, High = 3 }
}
