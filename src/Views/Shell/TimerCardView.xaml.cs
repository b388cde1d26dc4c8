using System.Windows;
using System.Windows.Controls;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Views.Shell;

/// <summary>
/// The remote timer card, shown on the dashboard or in the shell's floating window.
/// </summary>
public partial class TimerCardView : UserControl
{
    public TimerCardView()
    {
        InitializeComponent();
    }

    private void PopOut_Click(object sender, RoutedEventArgs e) => (DataContext as DashboardViewModel)?.RequestPopOut();

    private void Dock_Click(object sender, RoutedEventArgs e) => (DataContext as DashboardViewModel)?.RequestDock();
}
