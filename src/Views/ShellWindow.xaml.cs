using System.Windows;

namespace WorkSessionTracker.Desktop.Views;

public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }
}
