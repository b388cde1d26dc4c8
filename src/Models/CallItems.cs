using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WorkSessionTracker.Desktop.Models;

public partial class TeamMemberItem : ObservableObject
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    [ObservableProperty] private bool _isOnline;
}

/// <summary>
/// Someone asking to be let into a call room; RequestId is what allow and reject send back.
/// </summary>
public class LobbyRequestItem
{
    public string RequestId { get; set; } = "";
    public string RoomName { get; set; } = "";
    public string RequesterId { get; set; } = "";
    public string RequesterName { get; set; } = "";
}

/// <summary>
/// A person in a call room; mic and screen-share state arrive later from the call page.
/// </summary>
public partial class CallParticipantItem : ObservableObject
{
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    [ObservableProperty] private bool _isMicOn;
    [ObservableProperty] private bool _isScreenSharing;
}

/// <summary>
/// A running call room in the call panel's sidebar, with its own invite and kick commands.
/// </summary>
public partial class ActiveCallRoomEntry : ObservableObject
{
    public string RoomName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsCurrentUserInRoom { get; set; }
    public bool IsAdmin { get; set; }
    public ObservableCollection<CallParticipantItem> Participants { get; } = new();
    public ObservableCollection<TeamMemberItem> AddableUsers { get; } = new();
    public IAsyncRelayCommand<TeamMemberItem>? InviteUserCommand { get; set; }
    public IAsyncRelayCommand<CallParticipantItem>? KickParticipantCommand { get; set; }

    [ObservableProperty] private bool _isAddUsersPopupOpen;
    [ObservableProperty] private bool _isRequestPending;

    /// <summary>
    /// "team-sync_room" becomes "Team sync room": separators become spaces and the first letter
    /// is upper-cased; nothing else changes.
    /// </summary>
    public static string ToDisplayName(string roomName)
    {
        if (string.IsNullOrEmpty(roomName)) return roomName;
        var spaced = roomName.Replace('-', ' ').Replace('_', ' ');
        return char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }
}
