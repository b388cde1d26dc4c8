/*
 * Drives the main timer window's layout and lifetime from its MainViewModel. When the data context
 * changes, the window moves its event subscriptions from the old view model to the new one.
 * Changes to pending tasks or to a few view-model properties then re-run the layout: paused fills
 * the current monitor's work area without a border, and otherwise the window sizes to its content
 * and is pulled back on screen. A plain close request is cancelled and sent through a confirmation
 * flow that may end work, log out and shut the application down.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.Helpers;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaced on every mouse leave, so only the most recent leave can clear the hover state.
    /// </summary>
    private DispatcherTimer? _mouseLeaveTimer;
    /// <summary>
    /// Set just before each deliberate Close or Shutdown so OnClosing lets the close through
    /// instead of cancelling it and asking again.
    /// </summary>
    private bool _closeConfirmed;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Centering reads ActualWidth and ActualHeight, which have real values only once the
        // window has been laid out.
        Loaded += (_, _) => CenterOnScreen();
    }

    /// <summary>
    /// Detaching from the old view model stops a replaced view model from still driving this
    /// window's layout or closing.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from old
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.PendingTasks.CollectionChanged -= OnPendingTasksCollectionChanged;
            oldVm.WorkEnded -= OnWorkEnded;
        }
        if (e.OldValue is INotifyPropertyChanged oldInpc)
        {
            oldInpc.PropertyChanged -= OnViewModelPropertyChanged;
        }

        // Subscribe to new
        if (e.NewValue is MainViewModel newVm)
        {
            newVm.PendingTasks.CollectionChanged += OnPendingTasksCollectionChanged;
            newVm.WorkEnded += OnWorkEnded;
        }
        if (e.NewValue is INotifyPropertyChanged newInpc)
        {
            newInpc.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Applied at once so the window reflects the new view model's paused state without waiting
        // for a change event.
        ApplyWindowLayout();
    }

    private void OnWorkEnded()
    {
        // Invoke runs the navigation and close on the window's own thread, whichever thread raised
        // WorkEnded.
        Dispatcher.Invoke(() =>
        {
            var nav = App.AppHost!.Services.GetRequiredService<Services.NavigationService>();

            if (DataContext is MainViewModel mainVm && mainVm.IsSecondaryDevice)
                nav.ShowLoginWindow();
            else
                nav.ShowShellWindow(true);

            // Without this flag, OnClosing would cancel the close and open the exit confirmation.
            _closeConfirmed = true;
            Close();
        });
    }

    private void OnPendingTasksCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => Dispatcher.Invoke(ApplyWindowLayout);

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three property names start a layout pass. Every other change is ignored.
        if (e.PropertyName is nameof(MainViewModel.IsCompactMode) or nameof(MainViewModel.IsPendingTasksVisible) or nameof(MainViewModel.IsPaused))
            ApplyWindowLayout();
    }

    private void ApplyWindowLayout()
    {
        if (DataContext is not MainViewModel vm)
            return;

        if (vm.IsPaused)
        {
            EnterPausedFullScreen();
        }
        else
        {
            ExitPausedFullScreen();
        }
    }

    private void EnterPausedFullScreen()
    {
        var area = GetCurrentMonitorWorkArea();

        // Manual sizing must come first, or SizeToContent would override the explicit Width and
        // Height set below.
        SizeToContent = SizeToContent.Manual;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Left = area.Left;
        Top = area.Top;
        Width = area.Width;
        Height = area.Height;
    }

    private void ExitPausedFullScreen()
    {
        // EnsureOnScreen is queued at Background priority so it runs after the resize has been
        // laid out and the actual size is current.
        SizeToContent = SizeToContent.WidthAndHeight;

        // Keep the window on screen after content resize settles
        Dispatcher.InvokeAsync(EnsureOnScreen, DispatcherPriority.Background);
    }

    private Rect GetCurrentMonitorWorkArea()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // A window that has not been shown yet has no handle, so the primary work area is used
        // instead.
        if (handle == IntPtr.Zero)
        {
            return SystemParameters.WorkArea;
        }

        // MONITOR_DEFAULTTONEAREST returns the monitor the window overlaps most, or the closest
        // one if it overlaps none.
        var monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new NativeMethods.MONITORINFO();
        // GetMonitorInfo needs cbSize set to the structure's size before it fills the struct.
        info.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(info);
        NativeMethods.GetMonitorInfo(monitor, ref info);

        // The monitor reports device pixels; the window is placed in device-independent units.
        var wa = info.rcWork;
        var area = new Rect(wa.Left, wa.Top, wa.Width, wa.Height);
        // For example, at 150% scaling a work area 2880 pixels wide becomes 1920 units.
        if (PresentationSource.FromVisual(this)?.CompositionTarget is { } target)
            area.Transform(target.TransformFromDevice);
        return area;
    }

    private void CenterOnScreen()
    {
        var area = GetCurrentMonitorWorkArea();
        // For example, a 400-unit window on a work area starting at 0 and 1920 wide gets Left =
        // (1920 - 400) / 2 = 760.
        Left = area.Left + (area.Width - ActualWidth) / 2;
        Top = area.Top + (area.Height - ActualHeight) / 2;
    }

    private void EnsureOnScreen()
    {
        var area = GetCurrentMonitorWorkArea();

        // The right and bottom edges are clamped before the left and top ones, so a window larger
        // than the area ends up aligned to the left and top.
        if (Left + ActualWidth > area.Right)
            Left = area.Right - ActualWidth;
        if (Left < area.Left)
            Left = area.Left;
        if (Top + ActualHeight > area.Bottom)
            Top = area.Bottom - ActualHeight;
        if (Top < area.Top)
            Top = area.Top;
    }

    private void Window_MouseEnter(object sender, MouseEventArgs e)
    {
        // Entering again within the delay cancels a pending leave, so the hover state does not
        // flicker off.
        _mouseLeaveTimer?.Stop();
        if (DataContext is MainViewModel vm)
            vm.IsMouseOver = true;
    }

    private void Window_MouseLeave(object sender, MouseEventArgs e)
    {
        _mouseLeaveTimer?.Stop();
        // The leave is confirmed after 150 ms, and only if the pointer is no longer over the
        // window.
        _mouseLeaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _mouseLeaveTimer.Tick += (s, _) =>
        {
            _mouseLeaveTimer.Stop();
            if (!IsMouseOver && DataContext is MainViewModel vm)
                vm.IsMouseOver = false;
        };
        _mouseLeaveTimer.Start();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, and it lets the window be dragged from any
        // point.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // These Tag values let other code close the window without the exit confirmation.
        if (Tag is "AutoLogout")
        {
            _closeConfirmed = true;
            base.OnClosing(e);
            return;
        }
        if (Tag is "SwitchTask")
        {
            _closeConfirmed = true;
            base.OnClosing(e);
            return;
        }

        if (!_closeConfirmed)
        {
            // The close is cancelled first. If the user confirms, the async flow shuts the
            // application down itself.
            e.Cancel = true;
            _ = HandleCloseRequestAsync();
            return;
        }

        base.OnClosing(e);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _ = HandleCloseRequestAsync();
    }

    private async Task HandleCloseRequestAsync()
    {
        if (DataContext is not MainViewModel vm)
            return;

        // From Active or Paused state, ask to logout
        if (vm.IsWorking || vm.IsPaused)
        {
            // While working or paused, confirming leads to the end-work note dialog and then to
            // logout.
            var result = MessageBox.Show(this,
                "Do you really want to stop session and logout of the app?",
                "Confirm Exit", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // Show End Work dialog for note before ending
            var noteDialog = new WorkNoteDialog(WorkNoteDialog.DialogMode.End, null);
            noteDialog.Owner = this;
            var dialogResult = noteDialog.ShowDialog();
            if (dialogResult != true)
                return; // User cancelled - stay on Timer View

            // Work is ended with the entered note before the logout below.
            await vm.PerformEndWorkAsync(noteDialog.Note);
        }
        else
        {
            // Logged in, timer stopped — just close the app
            var result = MessageBox.Show(this,
                "Do you really want to close the app?",
                "Confirm Exit", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;
        }

        // Perform logout, then close
        await vm.PerformLogoutAsync();
        _closeConfirmed = true;
        // The flag is set before Shutdown so this window's OnClosing does not cancel the shutdown.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Logs out without a confirmation, then returns to the login window and closes this one.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;

        await vm.PerformLogoutAsync();
        var nav = App.AppHost!.Services.GetRequiredService<Services.NavigationService>();
        nav.ShowLoginWindow();
        _closeConfirmed = true;
        Close();
    }
}
