/*
 * Mirrors a remote work session on screen by polling the server every five seconds and copying the
 * returned ids, feature name and timing baselines into private fields. ApplyServerState then sets
 * the observable properties and runs a one-second tick timer that redraws the elapsed time locally
 * between polls. Start must be called before anything is shown, and Stop halts both timers. The
 * pause/resume and end commands send the ids from the last successful poll to the API and then
 * poll again, so the displayed state always comes back from the server.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.ViewModels
{
    /// <summary>
    /// Plain row data for a paused task; ResumeCommand starts as null!, so whoever builds an item
    /// must assign it before it is bound or invoked.
    /// </summary>
    public class PendingTaskItem
    {
        public int     WorkTaskId           { get; set; }
        public string  Feature              { get; set; } = "";
        public string  AccumulatedTimeDisplay { get; set; } = "00:00:00";
        public TimeSpan AccumulatedTime     { get; set; }
        public IAsyncRelayCommand ResumeCommand { get; set; } = null!;
    }

    public partial class RemoteTaskStatusViewModel : ObservableObject
    {
        private readonly ApiService         _apiService;
        private readonly UserSessionService _userSession;

        [ObservableProperty] private bool _isWorking;
        [ObservableProperty] private bool _isPaused;

        /// <summary>
        /// Computed from IsPaused and not raised automatically, so ApplyServerState raises its
        /// change notification by hand.
        /// </summary>
        public string PauseResumeLabel => IsPaused ? "Resume" : "Pause";
        public IAsyncRelayCommand PauseResumeCommand { get; }
        public IAsyncRelayCommand EndTaskCommand     { get; }

        [ObservableProperty] private string _currentFeature = "";
        [ObservableProperty] private string _displayTime    = "00:00:00";
        [ObservableProperty] private string _stateLabel     = "No active task";
        [ObservableProperty] private bool   _hasActiveTask;

        /// <summary>
        /// Work timing baseline: _workStartedAt marks the start of the current unpaused stretch in
        /// local time, and _accumulatedWork holds the work finished before that stretch.
        /// </summary>
        private DateTime _workStartedAt;
        private DateTime _pauseStartedAt;
        private TimeSpan _accumulatedWork;
        /// <summary>
        /// These stay null until a poll supplies them; while null, the commands return without
        /// calling the API.
        /// </summary>
        private int?     _currentWorkPeriodId;
        private int?     _currentPauseId;

        private readonly System.Windows.Threading.DispatcherTimer _tickTimer;
        private readonly System.Windows.Threading.DispatcherTimer _pollTimer;

        public RemoteTaskStatusViewModel(ApiService apiService, UserSessionService userSession)
        {
            _apiService  = apiService;
            _userSession = userSession;

            PauseResumeCommand = new AsyncRelayCommand(PauseResumeAsync, CanPauseResume);
            EndTaskCommand     = new AsyncRelayCommand(EndTaskAsync,     CanEnd);

            _tickTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _tickTimer.Tick += OnTick;

            _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // The async handler does not leak exceptions, because PollStatusAsync catches
            // everything it throws.
            _pollTimer.Tick += async (_, _) => await PollStatusAsync();
        }

        public void Start()
        {
            _pollTimer.Start();
            // Polls once right away so the view fills in without waiting the first five-second
            // interval.
            _ = PollStatusAsync();
        }

        public void Stop()
        {
            _pollTimer.Stop();
            _tickTimer.Stop();
        }

        private async Task PollStatusAsync()
        {
            try
            {
                var result = await _apiService.GetSessionStatusAsync();
                // A failed call keeps the previous state untouched until a later poll succeeds.
                if (!result.IsSuccess) return;

                var status = result.Data!;
                _currentWorkPeriodId = status.CurrentWorkPeriodId;
                _currentPauseId      = status.CurrentPauseId;
                CurrentFeature       = status.Feature ?? "";

                // The baselines change only when the matching start timestamp is present;
                // otherwise the last known values stay in use.
                if (status.IsWorking && !status.IsPaused)
                {
                    if (status.CurrentStretchStartUtc.HasValue)
                    {
                        _accumulatedWork = status.CurrentPeriodCompletedWork;
                        _workStartedAt   = status.CurrentStretchStartUtc.Value.ToLocalTime();
                    }
                }
                else if (status.IsWorking && status.IsPaused)
                {
                    if (status.CurrentPauseStartUtc.HasValue)
                    {
                        _accumulatedWork = status.CurrentWorkPeriodNetWork;
                        _pauseStartedAt  = status.CurrentPauseStartUtc.Value.ToLocalTime();
                    }
                }

                ApplyServerState(status.IsWorking, status.IsPaused);
            }
            catch { }
        }

        private void ApplyServerState(bool working, bool paused)
        {
            IsWorking     = working;
            IsPaused      = paused;
            // Feeds the view and both CanExecute checks below.
            HasActiveTask = working || paused;

            if (working && !paused)
            {
                StateLabel = $"Working — {CurrentFeature}";
                _tickTimer.Start();
            }
            else if (paused)
            {
                StateLabel = $"Paused — {CurrentFeature}";
                // The tick timer also runs while paused, so the pause duration keeps counting up.
                _tickTimer.Start();
            }
            else
            {
                StateLabel = "No active task";
                DisplayTime = "00:00:00";
                _tickTimer.Stop();
            }

            // These notifications must follow the state change so button labels and enabled states
            // match the new IsWorking and IsPaused values.
            OnPropertyChanged(nameof(PauseResumeLabel));
            PauseResumeCommand.NotifyCanExecuteChanged();
            EndTaskCommand.NotifyCanExecuteChanged();
        }

        private void OnTick(object? sender, EventArgs e)
        {
            if (IsWorking && !IsPaused)
            {
                // Example: with 01:30:00 accumulated and a stretch that began 10 minutes ago, this
                // shows 01:40:00.
                var elapsed = _accumulatedWork + (DateTime.Now - _workStartedAt);
                // Whole hours are counted past 24, so 25 hours of work show as 25:00:00.
                DisplayTime = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
            }
            else if (IsPaused)
            {
                var elapsed = DateTime.Now - _pauseStartedAt;
                // The hh custom format shows only the hours component, so whole days of a pause
                // are not shown.
                DisplayTime = elapsed.ToString(@"hh\:mm\:ss");
            }
        }

        private bool CanPauseResume() => IsWorking || IsPaused;
        private bool CanEnd()         => IsWorking || IsPaused;

        private async Task PauseResumeAsync()
        {
            if (IsPaused)
            {
                if (!_currentPauseId.HasValue) return;
                var r = await _apiService.ResumeWorkAsync(_currentPauseId.Value);
                // Resets the local baseline right away, then the poll replaces it with the
                // server's values when a stretch start is returned.
                if (r.IsSuccess) { _workStartedAt = DateTime.Now; _accumulatedWork = TimeSpan.Zero; await PollStatusAsync(); }
            }
            else
            {
                if (!_currentWorkPeriodId.HasValue) return;
                var r = await _apiService.PauseWorkAsync(_currentWorkPeriodId.Value, null, null);
                // The pause clock starts locally at once and is then corrected by the poll.
                if (r.IsSuccess) { _pauseStartedAt = DateTime.Now; await PollStatusAsync(); }
            }
        }

        private async Task EndTaskAsync()
        {
            if (!_currentWorkPeriodId.HasValue) return;
            // The call succeeds or fails as a whole, and only success triggers a poll; on success
            // the server should report no work, which clears the display.
            var r = await _apiService.EndWorkAsync(_currentWorkPeriodId.Value, null);
            if (r.IsSuccess) await PollStatusAsync();
        }
    }
}
