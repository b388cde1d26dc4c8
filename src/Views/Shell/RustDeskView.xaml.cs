using System.Windows.Controls;

namespace WorkSessionTracker.Desktop.Views.Shell;

public partial class RustDeskView : UserControl
{
    public RustDeskView()
    {
        // InitializeComponent builds the XAML tree and must run before anything uses it.
        InitializeComponent();
    }
}
