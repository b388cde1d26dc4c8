namespace WorkSessionTracker.Desktop.Configuration;

/// <summary>
/// Whether this machine is the office computer (full sign-in, end and switch) or a secondary
/// device that joins a running session. App sets it from "Device:IsOfficeComputer".
/// </summary>
public static class DeviceConfig
{
    public static bool IsOfficeComputer { get; set; } = true;
}
