using CommunityToolkit.Mvvm.ComponentModel;

namespace WorkSessionTracker.Desktop.Models;

/// <summary>
/// A message in the chat panel. DateLabel is empty unless the message starts a new day;
/// IsCopied changes after the item is shown, so it notifies.
/// </summary>
public partial class ChatMessageItem : ObservableObject
{
    public int MessageId { get; set; }
    public string SenderId { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTime SentAt { get; set; }
    /// <summary>SentAt is UTC; the view shows the local time, as the day headings use.</summary>
    public DateTime LocalSentAt => SentAt.ToLocalTime();
    public bool IsMine { get; set; }
    public string DateLabel { get; set; } = "";

    [ObservableProperty] private bool _isCopied;
}
