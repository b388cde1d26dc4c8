using System.Windows;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Views;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closing the shell by hand ends the app; on logout the login window is already up and the
    /// app stays.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        (DataContext as ShellViewModel)?.OnClosed();
        base.OnClosed(e);
        if (!Application.Current.Windows.OfType<LoginWindow>().Any())
            Application.Current.Shutdown();
    }
}
