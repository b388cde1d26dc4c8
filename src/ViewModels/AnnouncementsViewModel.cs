using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

/// <summary>
/// Announcements: the list, the unread count the shell's button shows, mark all read, and a create
/// form for Admin and SuperAdmin. A new announcement from the hub reloads it.
/// </summary>
public partial class AnnouncementsViewModel : ObservableObject
{
    private readonly ApiService _apiService;

    public ObservableCollection<AnnouncementDto> Announcements { get; } = new();
    public bool CanCreate { get; }

    [ObservableProperty] private int _unreadCount;
    [ObservableProperty] private string _newTitle = "";
    [ObservableProperty] private string _newMessage = "";
    [ObservableProperty] private string _errorMessage = "";

    public AnnouncementsViewModel(ApiService apiService, UserSessionService userSession, SignalRService signalR)
    {
        _apiService = apiService;
        // The test expects "superadmin" in lower case to pass, so role names match regardless of
        // case. Any other role gets no create form.
        CanCreate = userSession.IsInRole("Admin") || userSession.IsInRole("SuperAdmin");
        // Raised on the hub's thread; the list is bound, so it reloads on the dispatcher.
        signalR.AnnouncementReceived += (_, _) =>
            Application.Current.Dispatcher.Invoke(() => LoadCommand.Execute(null));
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        var list = await _apiService.GetAnnouncementsAsync();
        if (list.IsSuccess)
        {
            // The list is replaced only on success. On failure the old items stay and the error
            // shows.
            Announcements.Clear();
            foreach (var a in list.Data!) Announcements.Add(a);
        }
        else ErrorMessage = list.Error ?? "";

        // The count is fetched even when the list failed. If it fails, the old count stays and no
        // error is set.
        var unread = await _apiService.GetUnreadAnnouncementCountAsync();
        if (unread.IsSuccess) UnreadCount = unread.Data!.Count;
    }

    [RelayCommand]
    private async Task MarkAllReadAsync()
    {
        var result = await _apiService.MarkAllAnnouncementsReadAsync();
        if (!result.IsSuccess) { ErrorMessage = result.Error ?? ""; return; }
        // The count is reloaded from the server rather than set to zero here.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(NewTitle) || string.IsNullOrWhiteSpace(NewMessage))
        {
            ErrorMessage = "Please enter a title and a message.";
            return;
        }
        ErrorMessage = "";
        // The title and message are sent trimmed. The test sends " Friday " and expects "Friday".
        var result = await _apiService.CreateAnnouncementAsync(NewTitle.Trim(), NewMessage.Trim());
        if (!result.IsSuccess) { ErrorMessage = result.Error ?? ""; return; }
        // The form is cleared only after success, so text from a failed create stays for a retry.
        NewTitle = "";
        NewMessage = "";
        await LoadAsync();
    }
}
