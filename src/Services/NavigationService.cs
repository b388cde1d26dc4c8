using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.ViewModels;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// Opens the app's top-level windows, each with its view model from the container.
/// </summary>
public class NavigationService
{
    private static IServiceProvider Services => App.AppHost!.Services;

    private ShellWindow? _shell;

    public void ShowLoginWindow()
    {
        OpenLoginWindow();
        // The shell belongs to the session that is over; the next sign-in builds a fresh one.
        _shell?.Close();
    }

    /// <summary>
    /// There is one shell; it stays up beside the timer window, so team chat, calls and
    /// announcements stay in reach while work runs. With openTasks (work ended on the office
    /// computer) the task picker opens over it.
    /// </summary>
    public void ShowShellWindow(bool openTasks)
    {
        if (_shell is null)
        {
            var shell = Services.GetRequiredService<ShellWindow>();
            shell.DataContext = Services.GetRequiredService<ShellViewModel>();
            shell.Closed += (_, _) => { if (_shell == shell) _shell = null; };
            _shell = shell;
        }
        _shell.Show();
        _shell.Activate();
        if (openTasks && _shell.DataContext is ShellViewModel shellVm)
            _ = shellVm.OpenTasksAfterSwitchAsync();
    }

    /// <summary>
    /// The pending values are set right after construction; MainViewModel reads them once its
    /// session start has fetched the server state. There is one timer window at a time: an open
    /// one is brought forward instead.
    /// </summary>
    public void ShowMainWindow(string? feature, int? taskId, int? resumeWorkTaskId)
    {
        if (OpenMainWindow() is { } open)
        {
            open.Activate();
            return;
        }
        var vm = Services.GetRequiredService<MainViewModel>();
        vm.PendingFeatureFromTaskPicker = feature;
        vm.PendingTaskIdFromTaskPicker = taskId;
        vm.PendingResumeWorkTaskId = resumeWorkTaskId;
        var window = Services.GetRequiredService<MainWindow>();
        window.DataContext = vm;
        window.Show();
    }

    /// <summary>The timer window, while one is open.</summary>
    public static MainWindow? OpenMainWindow() => Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

    /// <summary>
    /// Used when the session ended elsewhere: the timer window is tagged so it closes without
    /// asking.
    /// </summary>
    public void ShowLoginWindowAndCloseOthers()
    {
        var login = OpenLoginWindow();
        foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w != login).ToList())
        {
            if (window is MainWindow) window.Tag = "AutoLogout";
            window.Close();
        }
    }

    private static LoginWindow OpenLoginWindow()
    {
        var window = Services.GetRequiredService<LoginWindow>();
        window.DataContext = Services.GetRequiredService<LoginViewModel>();
        window.Show();
        return window;
    }
}
