using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.Configuration;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.ViewModels;

/// <summary>
/// The shell after sign-in: a page area (dashboard, team, RustDesk) and the buttons that open
/// the task picker, the timer window, today's report and announcements, and log out.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly UserSessionService _userSession;
    private readonly NavigationService _navigation;
    private readonly SignalRService _signalR;
    private readonly ChatSignalRService _chatSignalR;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTeamPageShown))] private object? _currentPage;
    /// <summary>Created once the chat hub is connected.</summary>
    [ObservableProperty] private TeamPanelViewModel? _team;

    public DashboardViewModel Dashboard { get; }
    public RustDeskViewModel? RustDesk { get; }
    public AnnouncementsViewModel Announcements { get; }

    /// <summary>Team is for admins, or for those whose "Team" permission covers this device.</summary>
    public bool IsTeamVisible { get; }
    public bool IsRustDeskVisible { get; }
    /// <summary>The shell keeps one Team view for its life and shows it while Team is the page.</summary>
    public bool IsTeamPageShown => CurrentPage is TeamPanelViewModel;

    public ShellViewModel(ApiService apiService, UserSessionService userSession, NavigationService navigation,
        SignalRService signalR, ChatSignalRService chatSignalR, DashboardViewModel dashboard, AnnouncementsViewModel announcements)
    {
        _apiService = apiService;
        _userSession = userSession;
        _navigation = navigation;
        _signalR = signalR;
        _chatSignalR = chatSignalR;
        Dashboard = dashboard;
        Announcements = announcements;

        var isAdmin = userSession.IsInRole("Admin") || userSession.IsInRole("SuperAdmin") || userSession.IsInRole("RustDeskAdmin");
        IsTeamVisible = isAdmin || userSession.HasPermission("Team", DeviceConfig.IsOfficeComputer);
        IsRustDeskVisible = isAdmin;
        if (IsRustDeskVisible)
            RustDesk = Services.GetRequiredService<RustDeskViewModel>();

        Navigate(Dashboard);
        Announcements.LoadCommand.Execute(null);
        _ = ConnectHubsAsync();
    }

    private static IServiceProvider Services => App.AppHost!.Services;

    /// <summary>
    /// The chat hub carries calls, so it is connected with the shell and the team panel made then;
    /// the session hub brings announcements while no timer window is up.
    /// </summary>
    private async Task ConnectHubsAsync()
    {
        if (_userSession.Token is not { } token) return;
        try
        {
            await _signalR.ConnectAsync(token);
            await _chatSignalR.ConnectAsync(token);
        }
        catch (Exception)
        {
            // Hubs unreachable: the pages still work over the REST API, without live updates.
        }
        var team = Services.GetRequiredService<TeamPanelViewModel>();
        // The call page is on the Team page: a call that starts on any page shows it.
        team.Call.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CallViewModel.CallUrl) && team.Call.CallUrl != "")
                Navigate(team);
        };
        Team = team;
    }

    [RelayCommand]
    private void Navigate(object? page)
    {
        if (page is null || ReferenceEquals(page, CurrentPage)) return;
        if (ReferenceEquals(CurrentPage, Dashboard)) Dashboard.OnNavigatedFrom();
        CurrentPage = page;
        if (ReferenceEquals(page, Dashboard)) Dashboard.OnNavigatedTo();
        else if (page is RustDeskViewModel rustDesk) _ = rustDesk.LoadAsync();
    }

    /// <summary>
    /// The Tasks button: a pick opens the timer window on it; while a timer window is open, that
    /// window's own task flow runs, so the pick starts or resumes work in it.
    /// </summary>
    [RelayCommand]
    private async Task OpenTasksAsync()
    {
        if (NavigationService.OpenMainWindow()?.DataContext is MainViewModel timer)
        {
            await timer.OpenTaskManagementCommand.ExecuteAsync(null);
            return;
        }
        var (feature, taskId, resumeWorkTaskId) = await OpenTasksForSwitchAsync();
        if (feature is not null || resumeWorkTaskId is not null)
            _navigation.ShowMainWindow(feature, taskId, resumeWorkTaskId);
    }

    [RelayCommand]
    private void OpenTimer() => _navigation.ShowMainWindow(null, null, null);

    [RelayCommand]
    private void OpenToday()
    {
        var window = Services.GetRequiredService<TodaySessionWindow>();
        window.DataContext = Services.GetRequiredService<TodaySessionViewsModel>();
        window.Owner = ShellWindowIfShown();
        window.ShowDialog();
    }

    [RelayCommand]
    private async Task OpenAnnouncementsAsync()
    {
        var window = Services.GetRequiredService<AnnouncementsWindow>();
        window.DataContext = Announcements;
        window.Owner = ShellWindowIfShown();
        await Announcements.LoadAsync();
        window.ShowDialog();
    }

    /// <summary>Closing the shell (which logout does) disconnects the chat hub.</summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        if (_userSession.SessionId is int sessionId)
            await _apiService.LogoutAsync(sessionId);
        _userSession.Clear();
        await _signalR.DisconnectAsync();
        _navigation.ShowLoginWindowAndCloseOthers();
    }

    /// <summary>
    /// The task picker as a dialog over the shell: what was picked, or three nulls when it was
    /// closed without a pick.
    /// </summary>
    public Task<(string? Feature, int? TaskId, int? ResumeWorkTaskId)> OpenTasksForSwitchAsync()
    {
        var vm = Services.GetRequiredService<TaskManagementViewModel>();
        var window = Services.GetRequiredService<TaskManagementWindow>();
        window.DataContext = vm;
        window.Owner = ShellWindowIfShown();
        (string?, int?, int?) pick = window.ShowDialog() == true
            ? (vm.PickedFeature, vm.PickedTaskId, vm.PickedResumeWorkTaskId)
            : (null, null, null);
        return Task.FromResult(pick);
    }

    /// <summary>
    /// After a switch or an end: back to the shell with the picker open.
    /// </summary>
    public async Task OpenTasksAfterSwitchAsync()
    {
        // Lets the caller finish closing the timer window before the modal picker opens.
        await Task.Yield();
        _navigation.ShowShellWindow(false);
        await OpenTasksAsync();
    }

    /// <summary>Called when the shell window closes: leaves a running call and the chat hub.</summary>
    public async Task OnClosedAsync()
    {
        Dashboard.OnNavigatedFrom();
        if (Team is not null)
        {
            Team.Detach();
            await Team.Call.LeaveRoomOnExitAsync();
        }
        await _chatSignalR.DisconnectAsync();
    }

    // A hidden shell cannot own a dialog: the picker opens from the hidden timer window too.
    private static Window? ShellWindowIfShown() =>
        Application.Current.Windows.OfType<ShellWindow>().FirstOrDefault(w => w.IsVisible);
}
