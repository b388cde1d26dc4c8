using System.Windows;

namespace WorkSessionTracker.Desktop.Views;

/// <summary>
/// The idle warning with its countdown; IdleWarningService opens, updates and closes it.
/// </summary>
public partial class IdleWarningWindow : Window
{
    public IdleWarningWindow()
    {
        InitializeComponent();
    }

    public void SetSecondsLeft(int seconds) =>
        CountdownText.Text = $"Your work will be paused in {seconds} s.";

    private void StillWorking_Click(object sender, RoutedEventArgs e) => Close();
}
