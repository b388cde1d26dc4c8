namespace WorkSessionTracker.Desktop.Models;

/// <summary>
/// A colleague in the timer window's active-users list; rebuilt on each refresh, never edited.
/// </summary>
public class ActiveUserItem
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Feature { get; set; } = "";
    public bool IsWorking { get; set; }
    public bool IsPaused { get; set; }
    public bool IsIdle { get; set; }
}
