using CommunityToolkit.Mvvm.ComponentModel;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class AnnouncementsViewModel : ObservableObject
{
}
