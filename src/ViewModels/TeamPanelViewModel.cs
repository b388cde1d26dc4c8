using CommunityToolkit.Mvvm.ComponentModel;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class TeamPanelViewModel : ObservableObject
{
}
