using System.Windows;

namespace WorkSessionTracker.Desktop.Views;

public partial class TodaySessionWindow : Window
{
    public TodaySessionWindow()
    {
        InitializeComponent();
    }
}
