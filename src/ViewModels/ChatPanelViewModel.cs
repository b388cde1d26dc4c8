/*
 * Drives one chat panel: it loads a room's recent history through the API service, sends messages
 * and typing notices through the SignalR service, and appends live messages for the room it shows.
 * OpenRoomAsync sets RoomId, and every SignalR handler compares incoming events against it to
 * ignore other rooms. The handlers subscribed in the constructor stay attached until Detach is
 * called, so a discarded panel has to call it. Each handler moves onto the WPF dispatcher before
 * it touches Messages or the typing label.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

/// <summary>
/// Manages state for a single chat panel — loads message history, sends messages,
/// handles real-time updates from SignalR, and shows typing indicators.
/// </summary>
public partial class ChatPanelViewModel : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly ChatSignalRService _chatSignalR;
    private readonly UserSessionService _userSession;

    // ── Observable state ──────────────────────────────────────────────────────

    [ObservableProperty] private string _panelTitle = "";
    [ObservableProperty] private string _messageInput = "";
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _typingLabel = "";
    [ObservableProperty] private bool _isTypingVisible;
    [ObservableProperty] private bool _isBroadcast;

    public int RoomId { get; private set; }
    /// <summary>
    /// A RoomId of 0 means no room is open, and SendAsync and OnInputChangedAsync return early in
    /// that case.
    /// </summary>
    public bool IsOpen => RoomId > 0;

    public event EventHandler? CloseRequested;

    public IAsyncRelayCommand SendCommand { get; }
    public IRelayCommand CloseCommand { get; }
    public ObservableCollection<ChatMessageItem> Messages { get; } = new();

    /// <summary>
    /// Created on the first input change and reused after that; Detach disposes it and sets it back
    /// to null.
    /// </summary>
    private System.Timers.Timer? _typingTimer;
    private int _typingRoomId;

    // ── Message actions ───────────────────────────────────────────────────────

    public IRelayCommand<ChatMessageItem> CopyMessageCommand { get; }

    // ── Constructor ───────────────────────────────────────────────────────────

    public ChatPanelViewModel(
        ApiService apiService,
        ChatSignalRService chatSignalR,
        UserSessionService userSession)
    {
        _apiService = apiService;
        _chatSignalR = chatSignalR;
        _userSession = userSession;

        // The command is enabled only while no send is running and the input holds non-whitespace
        // text; OnMessageInputChanged re-evaluates this on every edit.
        SendCommand = new AsyncRelayCommand(SendAsync, () => !IsSending && !string.IsNullOrWhiteSpace(MessageInput));
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
        CopyMessageCommand = new RelayCommand<ChatMessageItem>(msg =>
        {
            if (!string.IsNullOrEmpty(msg?.Content))
            {
                System.Windows.Clipboard.SetText(msg.Content);
                msg.IsCopied = true;
                // The continuation may run off the UI thread, so after 1500 ms the IsCopied flag
                // is reset through the dispatcher.
                _ = Task.Delay(1500).ContinueWith(_ =>
                    System.Windows.Application.Current.Dispatcher.Invoke(() => msg.IsCopied = false));
            }
        });

        // These subscriptions keep this instance reachable from the SignalR service until Detach
        // removes them.
        _chatSignalR.MessageReceived += OnMessageReceived;
        _chatSignalR.UserTyping += OnUserTyping;
        _chatSignalR.UserStoppedTyping += OnUserStoppedTyping;
    }

    // Unsubscribe from SignalR events so this panel can be garbage collected.
    public void Detach()
    {
        _chatSignalR.MessageReceived -= OnMessageReceived;
        _chatSignalR.UserTyping -= OnUserTyping;
        _chatSignalR.UserStoppedTyping -= OnUserStoppedTyping;
        _typingTimer?.Dispose();
        _typingTimer = null;
    }

    partial void OnMessageInputChanged(string value) => SendCommand.NotifyCanExecuteChanged();

    // ── Load ──────────────────────────────────────────────────────────────────

    public async Task OpenRoomAsync(int roomId, string title, bool isBroadcast = false)
    {
        RoomId = roomId;
        PanelTitle = title;
        IsBroadcast = isBroadcast;
        IsLoading = true;
        // The list is cleared before the await, so the previous room's messages do not stay
        // visible while the new history loads.
        Messages.Clear();

        var result = await _apiService.GetRoomMessagesAsync(roomId, 50);
        // Another room was opened while this history loaded; that call fills the list.
        if (RoomId != roomId) return;
        if (result.IsSuccess)
        {
            // The current user's id is used to mark each of their own messages as IsMine.
            var myId = _userSession.CurrentUserId ?? "";
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // A date label goes only on the first message of each local calendar day. For
                // example, messages sent Monday, Monday and Tuesday get a Monday label, an empty
                // label and a Tuesday label.
                DateTime? lastDate = null;
                foreach (var m in result.Data!)
                {
                    var localDate = m.SentAt.ToLocalTime().Date;
                    var item = new ChatMessageItem
                    {
                        MessageId = m.Id,
                        SenderId = m.SenderId,
                        SenderName = m.SenderName,
                        Content = m.Content,
                        SentAt = m.SentAt,
                        IsMine = m.SenderId == myId,
                        DateLabel = localDate != lastDate ? FormatDateLabel(localDate) : "",
                    };
                    lastDate = localDate;
                    Messages.Add(item);
                }
            });
        }

        // This runs whether or not the history request succeeded, so the room is marked read even
        // after a failed load.
        IsLoading = false;
        await _chatSignalR.MarkRoomReadAsync(roomId);
    }

    // ── Send ──────────────────────────────────────────────────────────────────

    private async Task SendAsync()
    {
        var content = MessageInput.Trim();
        if (string.IsNullOrEmpty(content) || RoomId == 0) return;

        IsSending = true;
        // The box is cleared before the hub calls; the catch block puts the text back if a call
        // fails.
        MessageInput = "";
        try
        {
            // The stop-typing notice goes out before the message, so the room's typing indicator
            // clears as the message is sent.
            await _chatSignalR.StopTypingAsync(RoomId);
            await _chatSignalR.SendMessageAsync(RoomId, content);
        }
        catch (Exception)
        {
            // The hub call failed, so the text goes back into the box to be sent again.
            MessageInput = content;
        }
        finally
        {
            IsSending = false;
        }
    }

    // Called by the window when the input text changes (via TextChanged event)
    public async Task OnInputChangedAsync()
    {
        if (RoomId == 0) return;
        _typingRoomId = RoomId;
        // Every input change sends a start-typing notice.
        await _chatSignalR.StartTypingAsync(RoomId);
        // Each keystroke restarts the one-shot 3000 ms countdown. For example, keystrokes at 0 s
        // and 2 s send the stop notice at 5 s.
        _typingTimer?.Stop();
        if (_typingTimer == null)
        {
            _typingTimer = new System.Timers.Timer(3000) { AutoReset = false };
            // The stop notice goes to the room typed in last, even after switching rooms.
            _typingTimer.Elapsed += async (_, _) => await _chatSignalR.StopTypingAsync(_typingRoomId);
        }
        _typingTimer.Start();
    }

    // ── SignalR handlers ──────────────────────────────────────────────────────

    private void OnMessageReceived(object? sender, ChatMessageReceivedEvent e)
    {
        if (e.RoomId != RoomId) return;

        var myId = _userSession.CurrentUserId ?? "";
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var localDate = e.SentAt.ToLocalTime().Date;
            // The day is compared with the last message in the list. A live message on a new local
            // day therefore gets a label, and so does the first message in an empty list.
            var lastDate = Messages.Count > 0
                ? (DateTime?)Messages[^1].SentAt.ToLocalTime().Date
                : null;

            Messages.Add(new ChatMessageItem
            {
                MessageId = e.MessageId,
                SenderId = e.SenderId,
                SenderName = e.SenderName,
                Content = e.Content,
                SentAt = e.SentAt,
                IsMine = e.SenderId == myId,
                DateLabel = localDate != lastDate ? FormatDateLabel(localDate) : "",
            });
        });

        // Auto-mark as read while panel is open
        _ = _chatSignalR.MarkRoomReadAsync(RoomId);
    }

    private void OnUserTyping(object? sender, ChatTypingEvent e)
    {
        // The user's own typing events are skipped, so they never see themselves as typing.
        if (e.RoomId != RoomId || e.UserId == _userSession.CurrentUserId) return;
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // There is only one label, so the latest typer's name replaces any earlier name. Any
            // stop event for the room clears it.
            TypingLabel = $"{e.UserName} is typing…";
            IsTypingVisible = true;
        });
    }

    private void OnUserStoppedTyping(object? sender, ChatTypingEvent e)
    {
        if (e.RoomId != RoomId) return;
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            TypingLabel = "";
            IsTypingVisible = false;
        });
    }

    /// <summary>
    /// Turns a local date into a header: "Today", "Yesterday", the weekday name for dates up to 6
    /// days back, and otherwise the full date. A date 6 days ago shows only its weekday, while 7
    /// days ago uses the full form.
    /// </summary>
    private static string FormatDateLabel(DateTime date)
    {
        var today = DateTime.Today;
        if (date == today) return "Today";
        if (date == today.AddDays(-1)) return "Yesterday";
        if (date >= today.AddDays(-6)) return date.ToString("dddd"); // e.g. "Thursday"
        return date.ToString("dddd, d MMM yyyy"); // e.g. "Thursday, 27 Mar 2026"
    }
}
