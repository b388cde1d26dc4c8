using System.Runtime.InteropServices;
using WorkSessionTracker.Desktop.Helpers;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// How long this machine has gone without keyboard or mouse input.
/// </summary>
public class IdleDetectionService
{
    private DateTime _resetAtUtc = DateTime.MinValue;

    /// <summary>
    /// Starts the idle clock again (on resume), so time spent paused does not count as idle.
    /// </summary>
    public void ResetKeyboardIdle() => _resetAtUtc = DateTime.UtcNow;

    /// <summary>
    /// Time since the last input anywhere on the machine, but never more than the time since the
    /// last ResetKeyboardIdle.
    /// </summary>
    public virtual TimeSpan GetIdleTime()
    {
        var info = new NativeMethods.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<NativeMethods.LASTINPUTINFO>() };
        // dwTime is a 32-bit tick count, so the difference is taken unsigned to survive wrap-around.
        var sinceInput = NativeMethods.GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime))
            : TimeSpan.Zero;
        var sinceReset = DateTime.UtcNow - _resetAtUtc;
        return sinceInput < sinceReset ? sinceInput : sinceReset;
    }
}
