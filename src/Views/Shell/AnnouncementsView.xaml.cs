/*
 * Code-behind for a user control; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace WorkSessionTracker.Desktop.Views.Shell;

public partial class AnnouncementsView : UserControl
{
    public AnnouncementsView()
    {
        InitializeComponent();
    }
}
