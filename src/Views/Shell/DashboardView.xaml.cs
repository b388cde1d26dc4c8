using System.Windows.Controls;

namespace WorkSessionTracker.Desktop.Views.Shell;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // InitializeComponent builds the XAML tree and must run before anything uses it.
        InitializeComponent();
    }
}
