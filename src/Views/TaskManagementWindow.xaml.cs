using System.Windows;

namespace WorkSessionTracker.Desktop.Views;

public partial class TaskManagementWindow : Window
{
    public TaskManagementWindow()
    {
        InitializeComponent();
    }
}
