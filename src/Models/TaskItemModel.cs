namespace WorkSessionTracker.Desktop.Models;

/// <summary>
/// A task of the task board; AttachmentFileName is null when no file is attached.
/// </summary>
public class TaskItemModel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Priority { get; set; }
    public string? Status { get; set; }
    public int? ParentTaskId { get; set; }
    public string? AttachmentFileName { get; set; }
}
