/*
 * Chooses which timer card the dashboard shows and tracks whether the timer is popped out. On a
 * remote computer, the user's interactive-control permission picks between the interactive card
 * and the read-only card; an office computer shows neither. The pop-out and dock requests set
 * IsTimerFloating and raise events for the view to act on. The navigation hooks recheck the cards
 * and start or stop the remote status view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WorkSessionTracker.Desktop.Configuration;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly UserSessionService _userSessionService;

    [ObservableProperty] private string _userDisplayName = "";
    /// <summary>
    /// On a remote computer exactly one of these two cards is true, and on an office computer both
    /// are false.
    /// </summary>
    [ObservableProperty] private bool _showReadOnlyTimerCard;
    [ObservableProperty] private bool _showInteractiveTimerCard;
    [ObservableProperty] private bool _isTimerFloating;

    public RemoteTaskStatusViewModel RemoteStatus { get; }
    public bool IsRemoteComputer => !DeviceConfig.IsOfficeComputer;

    public event EventHandler? PopOutRequested;
    public event EventHandler? DockRequested;

    public DashboardViewModel(UserSessionService userSessionService, RemoteTaskStatusViewModel remoteStatus)
    {
        _userSessionService = userSessionService;
        UserDisplayName = userSessionService.UserName ?? "User";
        RemoteStatus = remoteStatus;
        RefreshCardVisibility();
    }

    public void RequestPopOut()
    {
        // The flag is set before the event is raised, so handlers already see the new state.
        IsTimerFloating = true;
        PopOutRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RequestDock()
    {
        IsTimerFloating = false;
        DockRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RefreshCardVisibility()
    {
        var hasInteractivePermission = _userSessionService.HasPermission(
            "RemoteInteractiveControl", DeviceConfig.IsOfficeComputer);
        ShowInteractiveTimerCard = IsRemoteComputer && hasInteractivePermission;
        ShowReadOnlyTimerCard = IsRemoteComputer && !hasInteractivePermission;
    }

    public void OnNavigatedTo()
    {
        // The cards are rechecked on every navigation so they follow the session's current
        // permissions. Remote status is started only on a remote computer, but OnNavigatedFrom
        // calls Stop on any computer.
        RefreshCardVisibility();
        if (IsRemoteComputer)
            RemoteStatus.Start();
    }

    public void OnNavigatedFrom() => RemoteStatus.Stop();
}
