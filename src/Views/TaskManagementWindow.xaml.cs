using System.Windows;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Views;

public partial class TaskManagementWindow : Window
{
    public TaskManagementWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is TaskManagementViewModel oldVm) oldVm.Picked -= OnPicked;
            if (e.NewValue is TaskManagementViewModel newVm) newVm.Picked += OnPicked;
        };
        Loaded += (_, _) => (DataContext as TaskManagementViewModel)?.LoadCommand.Execute(null);
    }

    // A pick ends the dialog; the shell reads the pick from the view model.
    private void OnPicked(object? sender, EventArgs e) => DialogResult = true;
}
