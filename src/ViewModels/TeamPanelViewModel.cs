using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

/// <summary>
/// The Team page: the members with their online state, one chat panel and the call panel. The
/// shell creates it once, after the chat hub is connected, so calls ring on every page.
/// </summary>
public partial class TeamPanelViewModel : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly UserSessionService _userSession;
    private readonly SignalRService _signalR;

    public ChatPanelViewModel Chat { get; }
    public CallViewModel Call { get; }
    public ObservableCollection<TeamMemberItem> Members { get; } = new();

    [ObservableProperty] private bool _isChatOpen;
    [ObservableProperty] private string _errorMessage = "";

    public TeamPanelViewModel(ApiService apiService, UserSessionService userSession, SignalRService signalR,
        ChatPanelViewModel chat, CallViewModel call)
    {
        _apiService = apiService;
        _userSession = userSession;
        _signalR = signalR;
        Chat = chat;
        Call = call;
        // The call panel's invite popup offers the members who are online now.
        Call.GetOnlineUsers = () => Members.Where(m => m.IsOnline).ToList();
        Chat.CloseRequested += (_, _) => IsChatOpen = false;
        _signalR.ActiveUserStatusChanged += OnActiveUserStatusChanged;
        LoadCommand.Execute(null);
    }

    /// <summary>Called when the shell closes: the hubs outlive this panel.</summary>
    public void Detach()
    {
        _signalR.ActiveUserStatusChanged -= OnActiveUserStatusChanged;
        Chat.Detach();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        var users = await _apiService.GetChatUsersAsync();
        if (!users.IsSuccess) { ErrorMessage = users.Error ?? ""; return; }
        ErrorMessage = "";

        Members.Clear();
        foreach (var user in users.Data!.Where(u => u.Id != _userSession.CurrentUserId))
            Members.Add(new TeamMemberItem { UserId = user.Id, UserName = user.UserName });
        await RefreshOnlineAsync();

        await Call.InitializeSidebarAsync();
    }

    /// <summary>A failed fetch keeps the online state shown.</summary>
    private async Task RefreshOnlineAsync()
    {
        var active = await _apiService.GetActiveUsersAsync();
        if (!active.IsSuccess) return;
        var online = active.Data!.Select(u => u.UserId).ToHashSet();
        foreach (var member in Members) member.IsOnline = online.Contains(member.UserId);
    }

    /// <summary>The hub raises it on its own thread; the members are read and set on the UI thread.</summary>
    private void OnActiveUserStatusChanged(object? sender, EventArgs e) =>
        System.Windows.Application.Current.Dispatcher.Invoke(async () => await RefreshOnlineAsync());

    /// <summary>
    /// A member's direct chat; the member is also who the next call goes to, but a ringing or
    /// running call keeps its peer.
    /// </summary>
    [RelayCommand]
    private async Task OpenMemberAsync(TeamMemberItem? member)
    {
        if (member is null) return;
        var room = await _apiService.GetOrCreateDirectRoomAsync(member.UserId);
        if (!room.IsSuccess) { ErrorMessage = room.Error ?? ""; return; }
        IsChatOpen = true;
        if (Call.IsIdle) Call.SetPeer(member.UserId, member.UserName);
        await Chat.OpenRoomAsync(room.Data!.RoomId, member.UserName);
    }

    /// <summary>The broadcast room of every member and me.</summary>
    [RelayCommand]
    private async Task OpenAllTeamAsync()
    {
        var memberIds = Members.Select(m => m.UserId).ToList();
        if (_userSession.CurrentUserId is { } me) memberIds.Add(me);
        var room = await _apiService.GetOrCreateAllTeamRoomAsync(memberIds);
        if (!room.IsSuccess) { ErrorMessage = room.Error ?? ""; return; }
        IsChatOpen = true;
        await Chat.OpenRoomAsync(room.Data!.RoomId, room.Data.Name, isBroadcast: true);
    }
}
