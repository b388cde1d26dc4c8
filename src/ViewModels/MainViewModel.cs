/*
 * Drives the main work-tracking window: it starts, pauses, resumes, ends and suspends work periods
 * through ApiService, and applies the same changes when they arrive as SignalRService events from
 * other devices. Local state lives in the session, period, pause and task id fields plus the
 * IsWorking/IsPaused pair. After start, pause and resume, whether local or from the hub,
 * FetchSessionStatusAsync reconciles that state with the server's view. A one-second
 * DispatcherTimer turns the stored start times and accumulated spans into the displayed clocks,
 * while UpdateVisuals, UpdateButtonVisibility and UpdateWindowLayout derive colours, buttons and
 * compact mode from the two flags. CleanupAsync runs at logout or session end to detach the hub
 * handlers and disconnect.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WorkSessionTracker.Desktop.Configuration;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly SignalRService _signalRService;
    private readonly UserSessionService _userSessionService;
    private readonly IdleWarningService _idleWarningService;
    private readonly IdleDetectionService _idleDetection;

    [ObservableProperty] private string _customTitle = "";
    [ObservableProperty] private string _status = "Idle";
    [ObservableProperty] private string _workedTime = "00:00:00";
    [ObservableProperty] private Brush _statusColor = Brushes.Gray;
    [ObservableProperty] private Brush _windowBackground = Brushes.White;
    [ObservableProperty] private Brush _contentForeground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
    [ObservableProperty] private bool _isHistoryVisible;
    [ObservableProperty] private bool _isStartVisible = true;
    [ObservableProperty] private bool _isPauseVisible;
    [ObservableProperty] private bool _isResumeVisible;
    [ObservableProperty] private bool _isEndVisible;
    [ObservableProperty] private string _pauseElapsed = "00:00:00";
    [ObservableProperty] private string _displayTime = "00:00:00";
    [ObservableProperty] private string _preIdleDisplay = "";
    [ObservableProperty] private bool _isPreIdleVisible;
    [ObservableProperty] private string _sessionStartTime = "--:--";
    [ObservableProperty] private string _netWorkTime = "00:00:00";
    [ObservableProperty] private string _stateElapsed = "00:00:00";
    [ObservableProperty] private bool _isSessionInfoVisible;
    [ObservableProperty] private bool _isMouseOver;
    [ObservableProperty] private bool _isCompactMode;
    [ObservableProperty] private bool _isCustomTitleBarVisible = true;
    [ObservableProperty] private bool _isDisconnected;
    [ObservableProperty] private bool _isSwitchVisible;
    [ObservableProperty] private bool _isPendingTasksVisible;
    [ObservableProperty] private bool _isActiveUsersVisible;

    /// <summary>
    /// _hasActiveUsers records whether RefreshActiveUsersAsync found at least one other user.
    /// _activeTaskItemId holds the picked task that EndWorkAsync or PerformEndWorkAsync marks
    /// Completed when the period ends.
    /// </summary>
    private bool _hasActiveUsers;
    private int? _activeTaskItemId;

    public ObservableCollection<PendingTaskItem> PendingTasks { get; } = [];
    public ObservableCollection<ActiveUserItem> ActiveUsers { get; } = [];

    public IAsyncRelayCommand StartWorkCommand { get; }
    public IAsyncRelayCommand PauseWorkCommand { get; }
    public IAsyncRelayCommand ResumeWorkCommand { get; }
    public IAsyncRelayCommand EndWorkCommand { get; }
    public IAsyncRelayCommand SwitchTaskCommand { get; }
    public IRelayCommand OpenTodaySessionCommand { get; }
    public IAsyncRelayCommand OpenTaskManagementCommand { get; }

    /// <summary>
    /// Read once in StartSessionAsync after its initial refreshes. A resume id takes precedence
    /// over a picked feature, and each value is cleared only when it is applied.
    /// </summary>
    public string? PendingFeatureFromTaskPicker { get; set; }
    public int? PendingTaskIdFromTaskPicker { get; set; }
    public int? PendingResumeWorkTaskId { get; set; }

    /// <summary>
    /// Read from DeviceConfig on each access. On a secondary device, End and Switch stay hidden. A
    /// hub WorkStarted that arrives while working drops the local period to idle, and a hub
    /// WorkEnded raises WorkEnded.
    /// </summary>
    public bool IsSecondaryDevice => !DeviceConfig.IsOfficeComputer;

    /// <summary>
    /// IsWorking stays true during a pause, and IsPaused marks the paused sub-state. Idle is
    /// false/false, working is true/false and paused is true/true. Their change hooks refresh
    /// command states and layout.
    /// </summary>
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private bool _isPaused;

    /// <summary>
    /// Server ids for the current session, work period, pause and task. A null session id disables
    /// Start. A null period id makes pause and end return without a call, and a null pause id does
    /// the same for resume.
    /// </summary>
    private int? _currentSessionId;
    private int? _currentWorkPeriodId;
    private int? _currentPauseId;
    private int? _currentWorkTaskId;

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// _workStartedAt is the start of the current uninterrupted stretch, and _accumulatedWorkTime
    /// is the period's work finished before it. The live work clock is their sum plus now minus
    /// _workStartedAt. Example: 00:20:00 accumulated and a stretch begun 90 seconds ago display
    /// 00:21:30.
    /// </summary>
    private DateTime _workStartedAt;
    private DateTime _pauseStartedAt;
    private TimeSpan _accumulatedWorkTime = TimeSpan.Zero;
    /// <summary>
    /// _stateChangedAt feeds StateElapsed, the time since the last start, pause or resume.
    /// _serverNetWorkTime is the session net work the server reports as already completed, and the
    /// current stretch is added to it for NetWorkTime.
    /// </summary>
    private DateTime _stateChangedAt = DateTime.Now;
    private TimeSpan _serverNetWorkTime = TimeSpan.Zero;

    [ObservableProperty] private string _currentFeature = "";
    [ObservableProperty] private string _lastNote = "";

    /// <summary>
    /// The choices offered by the start-note dialog. The selected one becomes CurrentFeature and is
    /// sent with the start request.
    /// </summary>
    private readonly List<string> _features =
    [
        "Bug Fix",
        "New Feature",
        "Code Review",
        "Testing",
        "Documentation",
        "DevOps / CI-CD",
        "Meeting",
        "Other"
    ];

    /// <summary>
    /// Subscribes the nine hub handlers that CleanupAsync later removes, wires each command to its
    /// Can predicate and sets the one-second tick. Nothing awaits the task from StartSessionAsync,
    /// so the constructor returns once that method reaches its first incomplete await. Its
    /// exceptions are caught inside it.
    /// </summary>
    public MainViewModel(ApiService apiService, SignalRService signalRService, UserSessionService userSessionService, IdleWarningService idleWarningService, IdleDetectionService idleDetection)
    {
        _apiService = apiService;
        _signalRService = signalRService;
        _userSessionService = userSessionService;
        _idleWarningService = idleWarningService;
        _idleDetection = idleDetection;

        _signalRService.WorkStarted += OnWorkStarted;
        _signalRService.WorkPaused += OnWorkPaused;
        _signalRService.WorkResumed += OnWorkResumed;
        _signalRService.WorkEnded += OnWorkEnded;
        _signalRService.SessionEnded += OnSessionEnded;
        _signalRService.Reconnected += OnSignalRReconnected;
        _signalRService.ConnectionStateChanged += OnConnectionStateChanged;
        _signalRService.PendingTasksChanged += OnPendingTasksChanged;
        _signalRService.ActiveUserStatusChanged += OnActiveUserStatusChanged;

        // The Can predicates read plain fields and flag properties that the toolkit does not track
        // for commands. NotifyCanExecuteChanged must therefore be called after any change that
        // affects them, as the IsWorking and IsPaused hooks and StartSessionAsync do.
        StartWorkCommand = new AsyncRelayCommand(StartWorkAsync, CanStart);
        PauseWorkCommand = new AsyncRelayCommand(PauseWorkAsync, CanPause);
        ResumeWorkCommand = new AsyncRelayCommand(ResumeWorkAsync, CanResume);
        EndWorkCommand = new AsyncRelayCommand(EndWorkAsync, CanEnd);
        SwitchTaskCommand = new AsyncRelayCommand(SwitchTaskAsync, CanSwitch);
        OpenTodaySessionCommand = new RelayCommand(ShowTodaySessionWindow);
        OpenTaskManagementCommand = new AsyncRelayCommand(ShowTaskManagementWindowAsync);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTimerTick;
        UpdateWindowLayout();
        CustomTitle = _userSessionService.UserName;
        StartSessionAsync(); // fire-and-forget
    }

    /// <summary>
    /// Start needs a session and the idle state. Pause needs an unpaused working state, and resume
    /// needs only the paused flag. End and switch allow either working or paused.
    /// </summary>
    private bool CanStart() => _currentSessionId.HasValue && !IsWorking && !IsPaused;
    private bool CanPause() => IsWorking && !IsPaused;
    private bool CanResume() => IsPaused;
    private bool CanEnd() => IsWorking || IsPaused;
    private bool CanSwitch() => IsWorking || IsPaused;

    private void NotifyCommandStates()
    {
        StartWorkCommand.NotifyCanExecuteChanged();
        PauseWorkCommand.NotifyCanExecuteChanged();
        ResumeWorkCommand.NotifyCanExecuteChanged();
        EndWorkCommand.NotifyCanExecuteChanged();
        SwitchTaskCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Generated change hooks. Hovering can leave compact mode, and a flag change alters both the
    /// allowed commands and the layout.
    /// </summary>
    partial void OnIsMouseOverChanged(bool value)
    {
        UpdateWindowLayout();
    }

    partial void OnIsWorkingChanged(bool value)
    {
        NotifyCommandStates();
        UpdateWindowLayout();
    }

    partial void OnIsPausedChanged(bool value)
    {
        NotifyCommandStates();
        UpdateWindowLayout();
    }

    /// <summary>
    /// The attribute also generates a command for this method. The order matters: the session id
    /// comes first so CanStart can pass, then the hub connection, then the server status, which may
    /// put the window straight into working or paused state, and then both lists. Any exception
    /// ends up in Status.
    /// </summary>
    [RelayCommand]
    private async Task StartSessionAsync()
    {
        try
        {
            _currentSessionId = _userSessionService?.SessionId;
            if (_userSessionService?.Token is not null)
            {
                // The hub connection is made only when a token exists. The machine name is
                // assigned as the device id before connecting.
                _signalRService.DeviceId = Environment.MachineName;
                await _signalRService.ConnectAsync(_userSessionService.Token);
            }
            UpdateButtonVisibility();
            NotifyCommandStates();
            await FetchSessionStatusAsync();
            await RefreshPendingTasksAsync();
            await RefreshActiveUsersAsync();

            // Picker choices are applied only after the server state is loaded. A feature starts a
            // period only if CanStart still holds, so not when the server reported an open period.
            if (PendingResumeWorkTaskId.HasValue)
            {
                await ResumeTaskAsync(PendingResumeWorkTaskId.Value);
                PendingResumeWorkTaskId = null;
            }
            else if (PendingFeatureFromTaskPicker is not null && CanStart())
            {
                _activeTaskItemId = PendingTaskIdFromTaskPicker;
                await StartWorkOnTaskAsync(PendingFeatureFromTaskPicker);
                PendingFeatureFromTaskPicker = null;
                PendingTaskIdFromTaskPicker = null;
            }
        }
        catch (Exception ex)
        {
            Status = $"Start session failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Start path for the Start command. The note dialog runs modally first, and cancelling it
    /// sends nothing. The server's result carries the new work period id, which is mirrored into
    /// the user session service.
    /// </summary>
    private async Task StartWorkAsync()
    {
        if (_currentSessionId is null) return;
        var owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        var noteDialog = new WorkNoteDialog(WorkNoteDialog.DialogMode.Start, _features);
        noteDialog.Owner = owner!;
        if (noteDialog.ShowDialog() != true) return;

        CurrentFeature = noteDialog.SelectedFeature;
        var result = await _apiService.StartWorkAsync(_currentSessionId.Value, CurrentFeature);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _currentWorkPeriodId = result.Data;
        _userSessionService.WorkPeriodId = _currentWorkPeriodId;
        // Setting IsWorking fires its change hook, which updates commands and layout. The clock
        // restarts at zero here, and the following status fetch may replace these times with
        // server values.
        IsWorking = true;
        IsPaused = false;
        _accumulatedWorkTime = TimeSpan.Zero;
        _workStartedAt = DateTime.Now;
        _stateChangedAt = DateTime.Now;
        Status = $"Working — {CurrentFeature}";
        UpdateVisuals();
        _timer.Start();
        _idleWarningService.Start();
        await FetchSessionStatusAsync();
        UpdateButtonVisibility();
    }

    /// <summary>
    /// Pause asks for a note, then sends it with the period id. On success the finished stretch is
    /// folded into the accumulated time, so a stretch from 09:00 to 09:45 adds 00:45:00. The
    /// returned pause id is kept for ResumeWorkAsync, and the idle warning stops while paused.
    /// </summary>
    private async Task PauseWorkAsync()
    {
        if (_currentWorkPeriodId is null) return;
        var owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        var noteDialog = new WorkNoteDialog(WorkNoteDialog.DialogMode.Pause, null);
        noteDialog.Owner = owner!;
        if (noteDialog.ShowDialog() != true) return;

        LastNote = noteDialog.Note;
        var result = await _apiService.PauseWorkAsync(_currentWorkPeriodId.Value, LastNote);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _currentPauseId = result.Data;
        _accumulatedWorkTime += (DateTime.Now - _workStartedAt);
        _pauseStartedAt = DateTime.Now;
        _stateChangedAt = DateTime.Now;
        IsPaused = true;
        _idleWarningService.Stop();
        Status = "Paused";
        UpdateVisuals();
        await FetchSessionStatusAsync();
        UpdateButtonVisibility();
    }

    /// <summary>
    /// Resume needs the pause id from a local or hub pause and opens no dialog. A new stretch
    /// starts now while the accumulated time carries over. Keyboard idle is reset before the idle
    /// warning restarts, and ResetDeviceOnlineAsync is then awaited on the hub service.
    /// </summary>
    private async Task ResumeWorkAsync()
    {
        if (_currentPauseId is null) return;
        var result = await _apiService.ResumeWorkAsync(_currentPauseId.Value);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _workStartedAt = DateTime.Now;
        _stateChangedAt = DateTime.Now;
        IsPaused = false;
        Status = $"Working — {CurrentFeature}";
        UpdateVisuals();
        _idleDetection.ResetKeyboardIdle();
        _idleWarningService.Start();
        await _signalRService.ResetDeviceOnlineAsync();
        await FetchSessionStatusAsync();
        UpdateButtonVisibility();
    }

    /// <summary>
    /// End asks for a closing note, then ends the period on the server. If the period came from a
    /// picked task, that task is marked Completed; the result of that status update is not checked.
    /// Local state returns to idle, both lists refresh, and WorkEnded is raised last, after the
    /// idle state is in place.
    /// </summary>
    private async Task EndWorkAsync()
    {
        if (_currentWorkPeriodId is null) return;
        var owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        var noteDialog = new WorkNoteDialog(WorkNoteDialog.DialogMode.End, null);
        noteDialog.Owner = owner!;
        if (noteDialog.ShowDialog() != true) return;

        LastNote = noteDialog.Note;
        var result = await _apiService.EndWorkAsync(_currentWorkPeriodId.Value, LastNote);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _timer.Stop();
        _idleWarningService.Stop();
        if (_activeTaskItemId is not null)
        {
            await _apiService.UpdateTaskStatusAsync(_activeTaskItemId.Value, "Completed");
            _activeTaskItemId = null;
        }
        IsWorking = false;
        IsPaused = false;
        _currentWorkPeriodId = null;
        _currentWorkTaskId = null;
        _userSessionService.WorkPeriodId = null;
        _accumulatedWorkTime = TimeSpan.Zero;
        _serverNetWorkTime = TimeSpan.Zero;
        Status = "Idle";
        DisplayTime = "00:00:00";
        WorkedTime = "00:00:00";
        PauseElapsed = "00:00:00";
        StateElapsed = "00:00:00";
        IsSessionInfoVisible = false;
        CurrentFeature = "";
        UpdateVisuals();
        await RefreshPendingTasksAsync();
        await RefreshActiveUsersAsync();
        UpdateButtonVisibility();
        WorkEnded?.Invoke();
    }
    /// <summary>
    /// Raised after a local end, after a secondary device stops because another device started
    /// work, and on a secondary device when the hub reports the period ended.
    /// </summary>
    public event Action? WorkEnded;

    /// <summary>
    /// Suspends the current task on the server instead of ending it, then clears all local period
    /// state without a status fetch. The shell view model must be found first, so with no shell
    /// window nothing is suspended.
    /// </summary>
    private async Task SwitchTaskAsync()
    {
        if (_currentSessionId is null) return;

        var shellVm = Application.Current.Windows.OfType<ShellWindow>().FirstOrDefault()?.DataContext as ShellViewModel;
        if (shellVm is null) return;

        var result = await _apiService.SuspendCurrentTaskAsync(_currentSessionId.Value);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _timer.Stop();
        _idleWarningService.Stop();
        IsWorking = false;
        IsPaused = false;
        _currentWorkPeriodId = null;
        _currentPauseId = null;
        _currentWorkTaskId = null;
        _userSessionService.WorkPeriodId = null;
        _accumulatedWorkTime = TimeSpan.Zero;
        _serverNetWorkTime = TimeSpan.Zero;
        Status = "Idle";
        DisplayTime = "00:00:00";
        WorkedTime = "00:00:00";
        PauseElapsed = "00:00:00";
        StateElapsed = "00:00:00";
        IsSessionInfoVisible = false;
        CurrentFeature = "";
        UpdateVisuals();
        UpdateButtonVisibility();

        // The tag is set before Close so it is already present while the window's closing handlers
        // run. After that, the shell opens the task list.
        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (mainWindow is not null)
        {
            mainWindow.Tag = "SwitchTask";
            mainWindow.Close();
        }

        await shellVm.OpenTasksAfterSwitchAsync();
    }

    /// <summary>
    /// Resumes a suspended task, called from a pending task's command, from the picker or from
    /// StartSessionAsync. The server returns both the new period id and the task id. The feature is
    /// looked up in PendingTasks before that list is refreshed, and a task missing from it gets an
    /// empty feature.
    /// </summary>
    public async Task ResumeTaskAsync(int workTaskId)
    {
        if (_currentSessionId is null) return;

        var result = await _apiService.ResumeTaskAsync(_currentSessionId.Value, workTaskId);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _currentWorkPeriodId = result.Data.WorkPeriodId;
        _currentWorkTaskId = result.Data.WorkTaskId;
        _userSessionService.WorkPeriodId = _currentWorkPeriodId;
        var pendingTask = PendingTasks.FirstOrDefault(t => t.WorkTaskId == workTaskId);
        CurrentFeature = pendingTask?.Feature ?? "";
        _accumulatedWorkTime = TimeSpan.Zero;
        _workStartedAt = DateTime.Now;
        _stateChangedAt = DateTime.Now;
        IsWorking = true;
        IsPaused = false;
        Status = $"Working — {CurrentFeature}";
        UpdateVisuals();
        _timer.Start();
        _idleWarningService.Start();
        await FetchSessionStatusAsync();
        await RefreshPendingTasksAsync();
        await RefreshActiveUsersAsync();
        UpdateButtonVisibility();
    }

    /// <summary>
    /// Rebuilds the list only when the call succeeds, so a failed call keeps the previous items. A
    /// foreach loop variable is fresh on each iteration in C#, so every resume command captures its
    /// own task id. Exceptions are swallowed.
    /// </summary>
    public async Task RefreshPendingTasksAsync()
    {
        try
        {
            var result = await _apiService.GetPendingTasksAsync();
            if (!result.IsSuccess) return;

            PendingTasks.Clear();
            foreach (var task in result.Data!)
            {
                PendingTasks.Add(new PendingTaskItem
                {
                    WorkTaskId = task.WorkTaskId,
                    Feature = task.Feature,
                    AccumulatedTime = task.AccumulatedTime,
                    AccumulatedTimeDisplay = task.AccumulatedTime.ToString(@"hh\:mm\:ss"),
                    ResumeCommand = new AsyncRelayCommand(() => ResumeTaskAsync(task.WorkTaskId))
                });
            }
            IsPendingTasksVisible = PendingTasks.Count > 0;
            UpdateWindowLayout();
        }
        catch { /* Non-critical */ }
    }

    /// <summary>
    /// Lists other users only: the entry matching CurrentUserId is skipped, and a missing feature
    /// shows as Idle. A failed call leaves the list as it was. Otherwise _hasActiveUsers is updated
    /// and the layout decides whether the panel shows.
    /// </summary>
    public async Task RefreshActiveUsersAsync()
    {
        try
        {
            var result = await _apiService.GetActiveUsersAsync();
            if (!result.IsSuccess) return;

            ActiveUsers.Clear();
            var currentUserId = _userSessionService.CurrentUserId;
            if (result.Data is { Count: > 0 })
            {
                foreach (var u in result.Data)
                {
                    if (u.UserId == currentUserId) continue;
                    ActiveUsers.Add(new ActiveUserItem
                    {
                        UserId = u.UserId,
                        UserName = u.UserName,
                        Feature = u.Feature ?? "Idle",
                        IsWorking = u.IsWorking,
                        IsPaused = u.IsPaused,
                        IsIdle = u.IsIdle
                    });
                }
            }
            _hasActiveUsers = ActiveUsers.Count > 0;
            UpdateWindowLayout();
        }
        catch { /* Non-critical */ }
    }

    /// <summary>
    /// Hub handlers marshal to the dispatcher before touching bound state. The async lambda is
    /// passed as an Action, so Invoke returns once the lambda reaches its first incomplete await,
    /// and the rest continues later on the UI thread.
    /// </summary>
    private void OnWorkStarted(object? sender, WorkStartedEvent e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            // The event's period id and feature are adopted first. If the window is already
            // working and unpaused, the start is not replayed. A secondary device drops to idle
            // and raises WorkEnded, and any other device only refreshes status.
            _currentWorkPeriodId = e.WorkPeriodId;
            _userSessionService.WorkPeriodId = _currentWorkPeriodId;
            CurrentFeature = e.Feature;
            if (IsWorking && !IsPaused)
            {
                // Secondary device: another device started work — force local stop
                if (IsSecondaryDevice)
                {
                    _timer.Stop(); _idleWarningService.Stop();
                    IsWorking = false; IsPaused = false;
                    _currentWorkPeriodId = null; _currentPauseId = null;
                    _userSessionService.WorkPeriodId = null;
                    _accumulatedWorkTime = TimeSpan.Zero; _serverNetWorkTime = TimeSpan.Zero;
                    Status = "Idle"; DisplayTime = "00:00:00"; WorkedTime = "00:00:00";
                    PauseElapsed = "00:00:00"; StateElapsed = "00:00:00";
                    IsSessionInfoVisible = false;
                    UpdateVisuals(); UpdateButtonVisibility();
                    WorkEnded?.Invoke();
                    return;
                }
                Status = $"Working — {CurrentFeature}";
                await FetchSessionStatusAsync();
                return;
            }
            // Otherwise the period starts from the server timestamp converted to local time, so
            // the clock counts from when work began elsewhere. A paused window also takes this
            // path and becomes working.
            _accumulatedWorkTime = TimeSpan.Zero;
            _workStartedAt = e.StartedAt.ToLocalTime();
            _stateChangedAt = DateTime.Now;
            IsWorking = true;
            IsPaused = false;
            Status = $"Working — {CurrentFeature}";
            UpdateVisuals();
            UpdateButtonVisibility();
            _timer.Start();
            _idleWarningService.Start();
            await FetchSessionStatusAsync();
            await RefreshActiveUsersAsync();
        });
    }

    /// <summary>
    /// Stores the pause id and stops idle warnings before the guard, so a repeated event still
    /// updates the id and Resume can use it. If the window is not yet paused, work up to the
    /// server's pause time is added. Example: work from 10:00 paused at 10:25 adds 00:25:00.
    /// </summary>
    private void OnWorkPaused(object? sender, WorkPausedEvent e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            _currentPauseId = e.PauseId;
            _idleWarningService.Stop();
            if (IsPaused) return;
            var pausedAt = e.PausedAt.ToLocalTime();
            _accumulatedWorkTime += (pausedAt - _workStartedAt);
            _pauseStartedAt = pausedAt;
            _stateChangedAt = DateTime.Now;
            IsPaused = true;
            Status = "Paused";
            UpdateVisuals();
            UpdateButtonVisibility();
            await FetchSessionStatusAsync();
            await RefreshActiveUsersAsync();
        });
    }

    /// <summary>
    /// Clears the pause id, then returns if the window is not paused. Otherwise the new stretch
    /// starts at the server's resume time. Idle detection restarts only when a work period id is
    /// known.
    /// </summary>
    private void OnWorkResumed(object? sender, WorkResumedEvent e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            _currentPauseId = null;
            if (!IsPaused) return;
            _workStartedAt = e.ResumedAt.ToLocalTime();
            _stateChangedAt = DateTime.Now;
            IsPaused = false;
            Status = $"Working — {CurrentFeature}";
            UpdateVisuals();
            UpdateButtonVisibility();
            if (_currentWorkPeriodId is not null)
            {
                _idleDetection.ResetKeyboardIdle();
                _idleWarningService.Start();
            }
            await FetchSessionStatusAsync();
            await RefreshActiveUsersAsync();
        });
    }

    /// <summary>
    /// Ignored when already idle. Unlike a local end, no task is marked Completed and
    /// CurrentFeature is left as it is. WorkEnded is raised only on a secondary device.
    /// </summary>
    private void OnWorkEnded(object? sender, WorkEndedEvent e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            if (!IsWorking && !IsPaused) return;
            _timer.Stop();
            _idleWarningService.Stop();
            IsWorking = false;
            IsPaused = false;
            _currentWorkPeriodId = null;
            _currentPauseId = null;
            _userSessionService.WorkPeriodId = null;
            _accumulatedWorkTime = TimeSpan.Zero;
            _serverNetWorkTime = TimeSpan.Zero;
            Status = "Idle";
            DisplayTime = "00:00:00";
            WorkedTime = "00:00:00";
            PauseElapsed = "00:00:00";
            StateElapsed = "00:00:00";
            IsSessionInfoVisible = false;
            UpdateVisuals();
            UpdateButtonVisibility();
            await RefreshActiveUsersAsync();
            if (IsSecondaryDevice) WorkEnded?.Invoke();
        });
    }

    /// <summary>
    /// The server ended the whole session, so everything resets. The session id is cleared, which
    /// disables Start, and the user session is cleared. Handlers are detached and the disconnect is
    /// awaited before navigation shows the login window and closes the others.
    /// </summary>
    private void OnSessionEnded(object? sender, SessionEndedEvent e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            _timer.Stop();
            _idleWarningService.Stop();
            IsWorking = false;
            IsPaused = false;
            _currentSessionId = null;
            _currentWorkPeriodId = null;
            _currentPauseId = null;
            _accumulatedWorkTime = TimeSpan.Zero;
            _serverNetWorkTime = TimeSpan.Zero;
            Status = "Session ended";
            DisplayTime = "00:00:00";
            WorkedTime = "00:00:00";
            PauseElapsed = "00:00:00";
            StateElapsed = "00:00:00";
            IsSessionInfoVisible = false;
            UpdateVisuals();
            UpdateButtonVisibility();
            NotifyCommandStates();
            _userSessionService.Clear();
            await CleanupAsync();
            App.AppHost!.Services.GetRequiredService<NavigationService>().ShowLoginWindowAndCloseOthers();
        });
    }

    /// <summary>
    /// After a reconnect the session is checked again. A failed status call, or a server session id
    /// different from the local one, logs the user out. With no local session id, any server
    /// session is accepted. Otherwise status and both lists refresh.
    /// </summary>
    private void OnSignalRReconnected(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            var statusResult = await _apiService.GetSessionStatusAsync();
            if (!statusResult.IsSuccess)
            {
                // Session no longer valid — force logout
                await ForceLogoutDueToStaleSessionAsync();
                return;
            }

            if (_currentSessionId is not null && statusResult.Data!.SessionId != _currentSessionId.Value)
            {
                // Different session — the old one was ended
                await ForceLogoutDueToStaleSessionAsync();
                return;
            }
            await FetchSessionStatusAsync();
            await RefreshPendingTasksAsync();
            await RefreshActiveUsersAsync();
        });
    }

    /// <summary>
    /// The same teardown as a server session end, used when a reconnect finds the session stale.
    /// </summary>
    private async Task ForceLogoutDueToStaleSessionAsync()
    {
        _timer.Stop();
        _idleWarningService.Stop();
        IsWorking = false;
        IsPaused = false;
        _currentSessionId = null;
        _currentWorkPeriodId = null;
        _currentPauseId = null;
        _accumulatedWorkTime = TimeSpan.Zero;
        _serverNetWorkTime = TimeSpan.Zero;
        Status = "Session ended";
        DisplayTime = "00:00:00";
        WorkedTime = "00:00:00";
        PauseElapsed = "00:00:00";
        StateElapsed = "00:00:00";
        IsSessionInfoVisible = false;
        UpdateVisuals();
        UpdateButtonVisibility();
        NotifyCommandStates();
        _userSessionService.Clear();
        await CleanupAsync();
        App.AppHost!.Services.GetRequiredService<NavigationService>().ShowLoginWindowAndCloseOthers();
    }

    /// <summary>
    /// Only mirrors the connection flag for the UI, on the dispatcher.
    /// </summary>
    private void OnConnectionStateChanged(object? sender, bool isConnected)
    {
        Application.Current.Dispatcher.Invoke(() => IsDisconnected = !isConnected);
    }

    /// <summary>
    /// A change to pending tasks refreshes pending tasks and then active users, in that order.
    /// </summary>
    private void OnPendingTasksChanged(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.Invoke(async () =>
        {
            await RefreshPendingTasksAsync();
            await RefreshActiveUsersAsync();
        });
    }

    private void OnActiveUserStatusChanged(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.Invoke(async () => await RefreshActiveUsersAsync());
    }

    /// <summary>
    /// Buttons follow the flags: idle shows Start, working shows Pause and paused shows Resume. End
    /// and Switch appear when working or paused, but never on a secondary device. Layout is
    /// recomputed at the end because it reads the same flags.
    /// </summary>
    private void UpdateButtonVisibility()
    {
        IsStartVisible = !IsWorking && !IsPaused;
        IsPauseVisible = IsWorking && !IsPaused;
        IsResumeVisible = IsPaused;
        IsEndVisible = (IsWorking || IsPaused) && !IsSecondaryDevice;
        IsSwitchVisible = (IsWorking || IsPaused) && !IsSecondaryDevice;
        UpdateWindowLayout();
    }

    /// <summary>
    /// The window is compact only while actively working with the pointer away, and hovering or
    /// pausing restores the full window with its title bar. Session info shows during a period when
    /// paused or hovered. Active users need at least one other user plus either a pause or hover
    /// while working. IsPendingTasksVisible is set false on every call.
    /// </summary>
    private void UpdateWindowLayout()
    {
        var compact = IsWorking && !IsPaused && !IsMouseOver;
        IsCompactMode = compact;
        IsCustomTitleBarVisible = !compact;
        IsSessionInfoVisible = (IsWorking || IsPaused) && (IsMouseOver || IsPaused);
        IsActiveUsersVisible = _hasActiveUsers && (IsPaused || (IsWorking && IsMouseOver));
        IsPendingTasksVisible = false;
    }

    /// <summary>
    /// Runs each second while started. When working, the clock is the accumulated time plus the
    /// current stretch, and net time is server net plus the same stretch. When paused, the clock
    /// shows time since the pause began and WorkedTime freezes. The state clock always runs. The hh
    /// format holds only the hours component, so spans of a day or more lose their days.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (IsWorking && !IsPaused)
        {
            var workElapsed = _accumulatedWorkTime + (DateTime.Now - _workStartedAt);
            DisplayTime = workElapsed.ToString(@"hh\:mm\:ss");
            WorkedTime = DisplayTime;

            var netWorkElapsed = _serverNetWorkTime + (DateTime.Now - _workStartedAt);
            NetWorkTime = netWorkElapsed.ToString(@"hh\:mm\:ss");
        }
        else if (IsPaused)
        {
            var pauseElapsed = DateTime.Now - _pauseStartedAt;
            DisplayTime = pauseElapsed.ToString(@"hh\:mm\:ss");
            PauseElapsed = DisplayTime;
        }

        var stateElapsed = DateTime.Now - _stateChangedAt;
        StateElapsed = stateElapsed.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Sets brushes by state: one background while working, another while paused, and a white
    /// background with dark text when idle, matching the field defaults.
    /// </summary>
    private void UpdateVisuals()
    {
        if (IsWorking && !IsPaused)
        {
            WindowBackground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            ContentForeground = Brushes.White;
            StatusColor = Brushes.Green;
        }
        else if (IsPaused)
        {
            WindowBackground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            ContentForeground = Brushes.White;
            StatusColor = Brushes.Orange;
        }
        else
        {
            WindowBackground = Brushes.White;
            ContentForeground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            StatusColor = Brushes.Gray;
        }
    }

    /// <summary>
    /// Reconciles local state with the server. During an active stretch, the accumulated time
    /// becomes the period's completed work and the stretch start becomes the server's, so a window
    /// opened mid-stretch shows the right clock. Otherwise the period's net work is held with a
    /// stretch starting now. A failed result changes nothing, and exceptions are swallowed.
    /// </summary>
    private async Task FetchSessionStatusAsync()
    {
        try
        {
            var result = await _apiService.GetSessionStatusAsync();
            if (!result.IsSuccess) return;
            var status = result.Data!;

            // The first work start of the session is shown as a 12-hour local clock time.
            if (status.FirstWorkStartUtc is { } firstStart)
                SessionStartTime = firstStart.ToLocalTime().ToString("hh:mm tt");

            if (status.IsWorking && !status.IsPaused && status.CurrentStretchStartUtc is not null)
            {
                _accumulatedWorkTime = status.CurrentPeriodCompletedWork;
                _workStartedAt = status.CurrentStretchStartUtc.Value.ToLocalTime();
                _serverNetWorkTime = status.SessionCompletedNetWork;
            }
            else
            {
                _accumulatedWorkTime = status.CurrentWorkPeriodNetWork;
                _workStartedAt = DateTime.Now;
                _serverNetWorkTime = status.NetWorkTime;
            }

            NetWorkTime = _serverNetWorkTime.ToString(@"hh\:mm\:ss");
            if (status.IsPaused && status.CurrentPauseStartUtc is not null)
                _pauseStartedAt = status.CurrentPauseStartUtc.Value.ToLocalTime();

            // Server working but local idle: the server's ids and feature are adopted. The state
            // clock starts at the pause start or stretch start, so StateElapsed matches the time
            // already passed on the server.
            if (status.IsWorking && !IsWorking)
            {
                _currentWorkPeriodId = status.CurrentWorkPeriodId;
                _currentWorkTaskId = status.CurrentWorkTaskId;
                _currentPauseId = status.CurrentPauseId;
                _userSessionService.WorkPeriodId = _currentWorkPeriodId;
                CurrentFeature = status.Feature ?? "";
                if (status.IsPaused)
                {
                    _stateChangedAt = _pauseStartedAt;
                    IsWorking = true;
                    IsPaused = true;
                    WorkedTime = _accumulatedWorkTime.ToString(@"hh\:mm\:ss");
                    DisplayTime = (DateTime.Now - _pauseStartedAt).ToString(@"hh\:mm\:ss");
                    PauseElapsed = DisplayTime;
                    Status = "Paused";
                }
                else
                {
                    _stateChangedAt = status.CurrentStretchStartUtc?.ToLocalTime() ?? DateTime.Now;
                    IsWorking = true;
                    IsPaused = false;
                    DisplayTime = _accumulatedWorkTime.ToString(@"hh\:mm\:ss");
                    WorkedTime = DisplayTime;
                    Status = $"Working — {CurrentFeature}";
                }
                UpdateVisuals();
                UpdateButtonVisibility();
                _timer.Start();
                // Idle warnings restart only when working unpaused and a period id exists.
                if (_currentWorkPeriodId is not null && !status.IsPaused)
                {
                    _idleDetection.ResetKeyboardIdle();
                    _idleWarningService.Start();
                }
            }
            else if (status.IsWorking && IsWorking)
            {
                _currentWorkPeriodId = status.CurrentWorkPeriodId;
                _currentWorkTaskId = status.CurrentWorkTaskId;
                _currentPauseId = status.CurrentPauseId;
                _userSessionService.WorkPeriodId = _currentWorkPeriodId;
                CurrentFeature = status.Feature ?? "";
                if (status.IsPaused && !IsPaused)
                {
                    _stateChangedAt = _pauseStartedAt;
                    IsPaused = true;
                    _idleWarningService.Stop();
                    WorkedTime = _accumulatedWorkTime.ToString(@"hh\:mm\:ss");
                    DisplayTime = (DateTime.Now - _pauseStartedAt).ToString(@"hh\:mm\:ss");
                    PauseElapsed = DisplayTime;
                    Status = "Paused";
                    UpdateVisuals();
                    UpdateButtonVisibility();
                }
                else if (!status.IsPaused && IsPaused)
                {
                    _stateChangedAt = status.CurrentStretchStartUtc?.ToLocalTime() ?? DateTime.Now;
                    IsPaused = false;
                    DisplayTime = _accumulatedWorkTime.ToString(@"hh\:mm\:ss");
                    WorkedTime = DisplayTime;
                    Status = $"Working — {CurrentFeature}";
                    UpdateVisuals();
                    UpdateButtonVisibility();
                    if (_currentWorkPeriodId is not null)
                    {
                        _idleDetection.ResetKeyboardIdle();
                        _idleWarningService.Start();
                    }
                }
                else
                {
                    Status = IsPaused ? "Paused" : $"Working — {CurrentFeature}";
                }
            }
            else if (!status.IsWorking && (IsWorking || IsPaused))
            {
                _timer.Stop();
                _idleWarningService.Stop();
                IsWorking = false;
                IsPaused = false;
                _currentWorkPeriodId = null;
                _currentPauseId = null;
                _userSessionService.WorkPeriodId = null;
                _accumulatedWorkTime = TimeSpan.Zero;
                _serverNetWorkTime = TimeSpan.Zero;
                Status = "Idle";
                DisplayTime = "00:00:00";
                WorkedTime = "00:00:00";
                PauseElapsed = "00:00:00";
                StateElapsed = "00:00:00";
                IsSessionInfoVisible = false;
                CurrentFeature = "";
                UpdateVisuals();
                UpdateButtonVisibility();
            }
        }
        catch { /* Non-critical */ }
    }

    /// <summary>
    /// Resolves the window and its view model from the host's service provider and shows it modally
    /// over the main window.
    /// </summary>
    private void ShowTodaySessionWindow()
    {
        var window = App.AppHost!.Services.GetRequiredService<TodaySessionWindow>();
        window.DataContext = App.AppHost.Services.GetRequiredService<TodaySessionViewsModel>();
        window.Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        window.ShowDialog();
    }

    /// <summary>
    /// Hides the main window while the shell's task picker runs, then applies the result. A resume
    /// id wins; otherwise a feature starts a new period only if CanStart holds. The main window is
    /// shown again on both paths.
    /// </summary>
    private async Task ShowTaskManagementWindowAsync()
    {
        var shellVm = Application.Current.Windows.OfType<ShellWindow>().FirstOrDefault()?.DataContext as ShellViewModel;
        if (shellVm is null) return;

        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        mainWindow?.Hide();

        var (feature, pendingTaskId, resumeWorkTaskId) = await shellVm.OpenTasksForSwitchAsync();

        if (resumeWorkTaskId is not null)
        {
            await ResumeTaskAsync(resumeWorkTaskId.Value);
            mainWindow?.Show();
            return;
        }

        if (feature is not null && CanStart())
        {
            _activeTaskItemId = pendingTaskId;
            await StartWorkOnTaskAsync(feature);
        }

        mainWindow?.Show();
    }

    /// <summary>
    /// Works like StartWorkAsync without the dialog: the given name becomes the feature. Callers
    /// set _activeTaskItemId beforehand so ending the period can mark that task Completed.
    /// </summary>
    private async Task StartWorkOnTaskAsync(string taskName)
    {
        if (_currentSessionId is null) return;

        CurrentFeature = taskName;
        var result = await _apiService.StartWorkAsync(_currentSessionId.Value, CurrentFeature);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }

        _currentWorkPeriodId = result.Data;
        _userSessionService.WorkPeriodId = _currentWorkPeriodId;
        IsWorking = true;
        IsPaused = false;
        _accumulatedWorkTime = TimeSpan.Zero;
        _workStartedAt = DateTime.Now;
        _stateChangedAt = DateTime.Now;
        Status = $"Working — {CurrentFeature}";
        UpdateVisuals();
        _timer.Start();
        _idleWarningService.Start();
        await FetchSessionStatusAsync();
        UpdateButtonVisibility();
    }

    /// <summary>
    /// Ends the period with a note supplied by the caller instead of a dialog. It resets the flags,
    /// ids and accumulated time. It leaves the display strings, the server net time and
    /// CurrentFeature untouched and raises no WorkEnded.
    /// </summary>
    public async Task PerformEndWorkAsync(string note)
    {
        if (_currentWorkPeriodId is null) return;
        var result = await _apiService.EndWorkAsync(_currentWorkPeriodId.Value, note);
        if (!result.IsSuccess) { Status = $"⚠ {result.Error}"; return; }
        _timer.Stop();
        _idleWarningService.Stop();
        if (_activeTaskItemId is not null)
        {
            await _apiService.UpdateTaskStatusAsync(_activeTaskItemId.Value, "Completed");
            _activeTaskItemId = null;
        }
        IsWorking = false;
        IsPaused = false;
        _currentWorkPeriodId = null;
        _currentPauseId = null;
        _userSessionService.WorkPeriodId = null;
        _accumulatedWorkTime = TimeSpan.Zero;
        UpdateButtonVisibility();
        UpdateVisuals();
    }

    /// <summary>
    /// Logs out on the server if a session exists. The local id is cleared even when that call
    /// fails, and the error only shows in Status. Then the user session is cleared and cleanup
    /// runs.
    /// </summary>
    public async Task PerformLogoutAsync()
    {
        if (_currentSessionId is not null)
        {
            var result = await _apiService.LogoutAsync(_currentSessionId.Value);
            if (!result.IsSuccess) Status = $"⚠ {result.Error}";
            _currentSessionId = null;
        }
        _userSessionService.Clear();
        await CleanupAsync();
    }

    /// <summary>
    /// Stops the timer and idle warning and detaches each handler subscribed in the constructor
    /// before awaiting the disconnect. Nothing here subscribes them again, so afterwards this
    /// instance no longer reacts to hub events.
    /// </summary>
    public async Task CleanupAsync()
    {
        _timer.Stop();
        _idleWarningService.Stop();
        _signalRService.WorkStarted -= OnWorkStarted;
        _signalRService.WorkPaused -= OnWorkPaused;
        _signalRService.WorkResumed -= OnWorkResumed;
        _signalRService.WorkEnded -= OnWorkEnded;
        _signalRService.SessionEnded -= OnSessionEnded;
        _signalRService.Reconnected -= OnSignalRReconnected;
        _signalRService.ConnectionStateChanged -= OnConnectionStateChanged;
        _signalRService.PendingTasksChanged -= OnPendingTasksChanged;
        _signalRService.ActiveUserStatusChanged -= OnActiveUserStatusChanged;
        await _signalRService.DisconnectAsync();
    }
}
