using System.Windows;

namespace WorkSessionTracker.Desktop.Views;

public partial class AnnouncementsWindow : Window
{
    public AnnouncementsWindow()
    {
        // InitializeComponent builds the XAML tree and must run before anything uses it.
        InitializeComponent();
    }
}
