using System.ComponentModel;
using System.Windows;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.ViewModels;
using WorkSessionTracker.Desktop.Views.Shell;

namespace WorkSessionTracker.Desktop.Views;

public partial class ShellWindow : Window
{
    private Window? _floatingTimer;

    public ShellWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is ShellViewModel oldVm)
            {
                oldVm.Dashboard.PopOutRequested -= OnPopOutRequested;
                oldVm.Dashboard.DockRequested -= OnDockRequested;
            }
            if (e.NewValue is ShellViewModel newVm)
            {
                newVm.Dashboard.PopOutRequested += OnPopOutRequested;
                newVm.Dashboard.DockRequested += OnDockRequested;
            }
        };
    }

    /// <summary>The dashboard's timer card in a small topmost window of its own.</summary>
    private void OnPopOutRequested(object? sender, EventArgs e)
    {
        if (_floatingTimer is not null || sender is not DashboardViewModel dashboard) return;
        var window = new Window
        {
            Title = "Timer",
            Content = new TimerCardView { DataContext = dashboard },
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Topmost = true,
        };
        // Closing it by hand docks the card again.
        window.Closed += (_, _) =>
        {
            if (_floatingTimer != window) return;
            _floatingTimer = null;
            dashboard.RequestDock();
        };
        _floatingTimer = window;
        window.Show();
    }

    private void OnDockRequested(object? sender, EventArgs e)
    {
        var window = _floatingTimer;
        _floatingTimer = null;
        window?.Close();
    }

    /// <summary>
    /// Closing the shell by hand while a timer window is open only hides it: the timer window's
    /// own close ends the app. On logout the login window is already up and the shell closes.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (NavigationService.OpenMainWindow() is not null && !Application.Current.Windows.OfType<LoginWindow>().Any())
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Closing the shell by hand ends the app; on logout the login window is already up and the
    /// app stays.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        OnDockRequested(this, e);
        _ = (DataContext as ShellViewModel)?.OnClosedAsync();
        base.OnClosed(e);
        if (!Application.Current.Windows.OfType<LoginWindow>().Any())
            Application.Current.Shutdown();
    }
}
