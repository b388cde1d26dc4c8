using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

/// <summary>A session of today's report in local time, as the window lists it.</summary>
public record TodaySessionRow(int SessionId, string Start, string End, TimeSpan NetWork, TimeSpan TotalPause);

/// <summary>
/// Today's report: totals and the day's sessions; the window loads it when it opens.
/// </summary>
public partial class TodaySessionViewsModel : ObservableObject
{
    private readonly ApiService _apiService;

    [ObservableProperty] private TimeSpan _totalNetWork;
    [ObservableProperty] private TimeSpan _totalPause;
    [ObservableProperty] private int _workCount;
    [ObservableProperty] private int _pauseCount;
    [ObservableProperty] private string _errorMessage = "";

    public ObservableCollection<TodaySessionRow> Sessions { get; } = new();

    public TodaySessionViewsModel(ApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task LoadAsync()
    {
        var result = await _apiService.GetDailyReportAsync();
        if (!result.IsSuccess) { ErrorMessage = result.Error ?? ""; return; }

        var report = result.Data!;
        TotalNetWork = report.TotalNetWork;
        TotalPause = report.TotalPause;
        WorkCount = report.WorkCount;
        PauseCount = report.PauseCount;
        Sessions.Clear();
        // The report's list may be missing; that is a day without sessions.
        foreach (var s in report.Sessions ?? [])
            Sessions.Add(new TodaySessionRow(s.SessionId,
                s.StartUtc.ToLocalTime().ToString("HH:mm"),
                s.EndUtc?.ToLocalTime().ToString("HH:mm") ?? "running",
                s.NetWork, s.TotalPause));
    }
}
