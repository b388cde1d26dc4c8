namespace WorkSessionTracker.Desktop.Configuration;

/// <summary>
/// Address of the work-time server; App sets it from "Api:BaseUrl" before any client or hub is
/// built. It ends with '/', so relative paths and "hubs/..." append to it.
/// </summary>
public static class ApiConfig
{
    public static string BaseUrl { get; set; } = "http://localhost:5000/";
}
