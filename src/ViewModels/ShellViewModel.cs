using CommunityToolkit.Mvvm.ComponentModel;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    public Task<(string? Feature, int? TaskId, int? ResumeWorkTaskId)> OpenTasksForSwitchAsync() =>
        Task.FromResult<(string?, int?, int?)>((null, null, null));

    public Task OpenTasksAfterSwitchAsync() => Task.CompletedTask;
}
