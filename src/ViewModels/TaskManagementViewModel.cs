using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

/// <summary>
/// The task picker: my tasks, unassigned tasks and suspended tasks. Starting or resuming one is a
/// pick, which closes the dialog; the shell hands the pick to the timer window.
/// </summary>
public partial class TaskManagementViewModel : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly UserSessionService _userSession;

    public ObservableCollection<TaskItemModel> MyTasks { get; } = new();
    public ObservableCollection<TaskItemModel> UnassignedTasks { get; } = new();
    public ObservableCollection<PendingTaskItem> PendingTasks { get; } = new();

    /// <summary>"All" sends no status filter.</summary>
    public IReadOnlyList<string> StatusFilters { get; } = ["All", "Pending", "InProgress", "Completed"];
    public IReadOnlyList<string> Priorities { get; } = ["Low", "Medium", "High"];

    [ObservableProperty] private string _statusFilter = "All";
    [ObservableProperty] private string _errorMessage = "";

    // New task form
    [ObservableProperty] private string _newTaskName = "";
    [ObservableProperty] private string _newTaskDescription = "";
    [ObservableProperty] private string _newTaskPriority = "Medium";
    [ObservableProperty] private TaskItemModel? _newTaskParent;
    [ObservableProperty] private string _newTaskAttachmentPath = "";

    public string? PickedFeature { get; private set; }
    public int? PickedTaskId { get; private set; }
    public int? PickedResumeWorkTaskId { get; private set; }

    /// <summary>Raised once a task is picked; the window closes with DialogResult true.</summary>
    public event EventHandler? Picked;

    public TaskManagementViewModel(ApiService apiService, UserSessionService userSession)
    {
        _apiService = apiService;
        _userSession = userSession;
    }

    /// <summary>
    /// Every filter change reloads all three lists, although only the first two take the filter.
    /// </summary>
    partial void OnStatusFilterChanged(string value) => LoadCommand.Execute(null);

    [RelayCommand]
    public async Task LoadAsync()
    {
        ErrorMessage = "";
        var status = StatusFilter == "All" ? null : StatusFilter;

        // Each list loads on its own. A failed list keeps its old items, and a later failure
        // overwrites ErrorMessage, so only the last error shows.
        var mine = await _apiService.GetMyTasksAsync(status);
        if (mine.IsSuccess) Replace(MyTasks, mine.Data!);
        else ErrorMessage = mine.Error ?? "";

        var unassigned = await _apiService.GetUnassignedTasksAsync(status);
        if (unassigned.IsSuccess) Replace(UnassignedTasks, unassigned.Data!);
        else ErrorMessage = unassigned.Error ?? "";

        var pending = await _apiService.GetPendingTasksAsync();
        if (pending.IsSuccess)
        {
            PendingTasks.Clear();
            foreach (var task in pending.Data!)
            {
                PendingTasks.Add(new PendingTaskItem
                {
                    WorkTaskId = task.WorkTaskId,
                    Feature = task.Feature,
                    AccumulatedTime = task.AccumulatedTime,
                    AccumulatedTimeDisplay = task.AccumulatedTime.ToString(@"hh\:mm\:ss"),
                    ResumeCommand = new AsyncRelayCommand(() => ResumePendingAsync(task.WorkTaskId))
                });
            }
        }
        else ErrorMessage = pending.Error ?? "";
    }

    [RelayCommand]
    private async Task AssignToMeAsync(TaskItemModel? task)
    {
        // Without a signed-in user id nothing is requested.
        if (task is null || _userSession.CurrentUserId is null) return;
        var result = await _apiService.AssignTaskToMeAsync(task.Id, _userSession.CurrentUserId);
        if (!result.IsSuccess) { ErrorMessage = result.Error ?? ""; return; }
        await LoadAsync();
    }

    [RelayCommand]
    private void StartTask(TaskItemModel? task)
    {
        if (task is null) return;
        // A new start sets a feature and a task id and leaves the resume id null. A resume sets
        // only the resume id.
        Pick(task.Name, task.Id, null);
    }

    private Task ResumePendingAsync(int workTaskId)
    {
        Pick(null, null, workTaskId);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task CreateTaskAsync()
    {
        if (string.IsNullOrWhiteSpace(NewTaskName))
        {
            ErrorMessage = "Please enter a task name.";
            return;
        }
        ErrorMessage = "";
        // Only the name is trimmed. The attachment path goes as it stands and is empty when no
        // file was browsed.
        var result = await _apiService.CreateTaskAsync(NewTaskName.Trim(), NewTaskDescription, NewTaskPriority,
            NewTaskParent?.Id, NewTaskAttachmentPath);
        if (!result.IsSuccess) { ErrorMessage = result.Error ?? ""; return; }

        // Priority is kept for the next task. Fields are cleared only after success.
        NewTaskName = "";
        NewTaskDescription = "";
        NewTaskParent = null;
        NewTaskAttachmentPath = "";
        await LoadAsync();
    }

    [RelayCommand]
    private void BrowseAttachment()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Documents and images|*.pdf;*.doc;*.docx;*.png;*.jpg;*.jpeg;*.webp|All files|*.*"
        };
        if (dialog.ShowDialog() == true)
            NewTaskAttachmentPath = dialog.FileName;
    }

    [RelayCommand]
    private async Task DownloadAttachmentAsync(TaskItemModel? task)
    {
        if (task?.AttachmentFileName is null) return;
        var dialog = new SaveFileDialog { FileName = task.AttachmentFileName };
        // The save location is chosen first, so a cancelled dialog makes no request.
        if (dialog.ShowDialog() != true) return;

        var result = await _apiService.DownloadAttachmentAsync(task.Id);
        if (!result.IsSuccess) { ErrorMessage = result.Error ?? ""; return; }
        // The file is written only after a successful download; an existing file at that path is
        // overwritten.
        await File.WriteAllBytesAsync(dialog.FileName, result.Data!);
    }

    private void Pick(string? feature, int? taskId, int? resumeWorkTaskId)
    {
        // All three values are set before the event, so the handler that closes the window reads
        // the full pick.
        PickedFeature = feature;
        PickedTaskId = taskId;
        PickedResumeWorkTaskId = resumeWorkTaskId;
        Picked?.Invoke(this, EventArgs.Empty);
    }

    private static void Replace(ObservableCollection<TaskItemModel> target, List<TaskItemModel> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
