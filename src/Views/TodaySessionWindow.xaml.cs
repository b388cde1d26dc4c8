using System.Windows;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Views;

public partial class TodaySessionWindow : Window
{
    public TodaySessionWindow()
    {
        InitializeComponent();
        // The DataContext must be a TodaySessionViewsModel by Loaded time. Otherwise nothing
        // loads, and it reloads on every Loaded.
        Loaded += async (_, _) =>
        {
            if (DataContext is TodaySessionViewsModel vm) await vm.LoadAsync();
        };
    }
}
