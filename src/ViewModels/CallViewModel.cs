/*
 * Runs the calling side of the desktop client: one-to-one calls, guest meeting links, joining a
 * meeting from a pasted link, incoming invites, the sidebar list of active rooms and lobby join
 * requests. Commands bound from the view call ApiService to create meetings and fetch room tokens,
 * and call ChatSignalRService to send signals. Hub events subscribed in the constructor are
 * marshalled onto the WPF dispatcher before they touch observable state. Every successful join
 * ends by setting CurrentRoomName, IsInCall and CallUrl, and ResetCallState undoes all three. An
 * outgoing call must go StartCallAsync, then the 45 s ring timer, then accept, reject, cancel or
 * timeout.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class CallViewModel : ObservableObject
{
    private readonly ApiService              _api;
    private readonly ChatSignalRService      _chatSignalR;
    private readonly UserSessionService      _userSession;
    private readonly RingtoneService         _ringtone;
    private readonly ILogger<CallViewModel>  _log;
    /// <summary>
    /// Computed once in the constructor from three admin roles and copied onto every sidebar room
    /// entry to show kick controls, so a role change after construction is not reflected here.
    /// </summary>
    private readonly bool                    _isAdmin;

    // ── Observable state ──────────────────────────────────────────
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isInCall;

    /// <summary>
    /// Both this and IsInCall name IsIdle in NotifyPropertyChangedFor because IsIdle is computed,
    /// and a binding to it would not refresh otherwise.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isCallingPeer;

    /// <summary>
    /// Raised around awaited API work in the start, create-meeting, join-by-link and caller-accept
    /// paths so the view can show a busy state.
    /// </summary>
    [ObservableProperty] private bool _isCallLoading;

    [ObservableProperty] private string _callStatusText = "";
    /// <summary>
    /// An empty value means no call page is loaded. Every join path fills it through
    /// BuildCallPageUrl.
    /// </summary>
    [ObservableProperty] private string _callUrl        = "";
    [ObservableProperty] private string _meetingLink    = "";
    [ObservableProperty] private bool   _hasMeetingLink;
    /// <summary>
    /// Handlers compare incoming hub room names against this value, so an empty value makes them
    /// ignore room-scoped events. CreateMeetingAsync sets it without joining.
    /// </summary>
    [ObservableProperty] private string _currentRoomName = "";

    [ObservableProperty] private bool _isJoinMeetingVisible;
    /// <summary>
    /// Holds the text of the join-by-link box. ToggleJoinMeeting clears it on close, and a
    /// successful join clears it too.
    /// </summary>
    [ObservableProperty] private string _joinMeetingLinkInput = "";

    [ObservableProperty] private bool _isScreenShareMaximized;

    // Incoming call card
    [ObservableProperty] private bool   _incomingCallVisible;
    [ObservableProperty] private string _incomingCallerName = "";
    [ObservableProperty] private string _incomingRoomName   = "";
    /// <summary>
    /// Kept apart from the display name because it is the target of the accept and reject signals.
    /// A second invite overwrites it along with the card.
    /// </summary>
    private string _incomingCallerUserId = "";

    // Pending call state (while waiting for callee)
    private string _pendingRoomName  = "";
    /// <summary>
    /// Filled from the created meeting in StartCallAsync and cleared by ResetCallState. An empty
    /// _pendingRoomName tells OnCallAccepted that no outgoing call is waiting.
    /// </summary>
    private string _pendingHostToken = "";
    private string _pendingLkUrl     = "";

    // Timer: cancels an unanswered outgoing call after 45 seconds
    private readonly System.Windows.Threading.DispatcherTimer _ringTimer =
        new() { Interval = TimeSpan.FromSeconds(45) };

    // ── Sidebar state ─────────────────────────────────────────────
    [ObservableProperty] private bool _hasPeer;
    /// <summary>
    /// Recomputed after each rebuild of ActiveRooms.
    /// </summary>
    [ObservableProperty] private bool _hasSidebarRooms;
    /// <summary>
    /// True while any entry in the screen-share cache is true. ResetCallState forces it false.
    /// </summary>
    [ObservableProperty] private bool _isScreenSharePanelVisible;

    /// <summary>
    /// True only when the user is neither in a room nor ringing a peer.
    /// </summary>
    public bool IsIdle => !IsInCall && !IsCallingPeer;

    // Set when a user is selected from the team list
    public string?  PeerUserId   { get; private set; }
    /// <summary>
    /// Set only through SetPeer, which raises change notifications by hand because these are plain
    /// properties rather than generated ones.
    /// </summary>
    public string?  PeerUserName { get; private set; }

    /// <summary>
    /// Rebuilt wholesale on each rooms update, so entry objects and their commands are replaced
    /// every time.
    /// </summary>
    public ObservableCollection<ActiveCallRoomEntry> ActiveRooms    { get; } = new();
    /// <summary>
    /// Holds requests for the current room only, deduplicated by RequestId.
    /// </summary>
    public ObservableCollection<LobbyRequestItem>   LobbyRequests   { get; } = new();

    // Delegate injected by the view to supply the online-users list for the add-user popup
    public Func<IEnumerable<TeamMemberItem>>? GetOnlineUsers { get; set; }

    // Mic status cache: display name → IsMicOn (persists across room refreshes)
    private readonly Dictionary<string, bool> _micStatusCache = new();

    // Screen share cache: display name → IsScreenSharing
    private readonly Dictionary<string, bool> _screenShareStatusCache = new();

    // Union of all participants in rooms the current user has joined (for inline video panel)
    public ObservableCollection<CallParticipantItem> VideoParticipants { get; } = new();

    /// <summary>
    /// Built by hand in the constructor because they take a parameter and run private methods. They
    /// are non-null once construction finishes.
    /// </summary>
    public IAsyncRelayCommand<ActiveCallRoomEntry>? RequestJoinRoomCommand { get; private set; }
    public IAsyncRelayCommand<LobbyRequestItem>?    AllowJoinCommand        { get; private set; }
    public IAsyncRelayCommand<LobbyRequestItem>?    RejectJoinCommand       { get; private set; }

    public CallViewModel(
        ApiService             api,
        ChatSignalRService     chatSignalR,
        UserSessionService     userSession,
        RingtoneService        ringtone,
        ILogger<CallViewModel> log)
    {
        _api         = api;
        _chatSignalR = chatSignalR;
        _userSession = userSession;
        _ringtone    = ringtone;
        _log         = log;
        // The same three-role test is repeated in OnCallInviteReceived, where it lets admins see
        // invites regardless of the Team permission.
        _isAdmin     = _userSession.IsInRole("Admin") || _userSession.IsInRole("SuperAdmin") || _userSession.IsInRole("RustDeskAdmin");

        // These events can arrive off the UI thread, so each handler below dispatches before it
        // changes bound properties or collections.
        _chatSignalR.CallInviteReceived         += OnCallInviteReceived;
        _chatSignalR.CallAccepted               += OnCallAccepted;
        _chatSignalR.CallRejected               += OnCallRejected;
        _chatSignalR.CallLeft                   += OnCallLeft;
        _chatSignalR.CallCancelled              += OnCallCancelled;
        _chatSignalR.CallEnded                  += OnCallEnded;
        _chatSignalR.ParticipantKicked          += OnParticipantKicked;
        _chatSignalR.ActiveRoomsUpdated         += OnActiveRoomsUpdated;
        _chatSignalR.LobbyJoinRequestReceived   += OnLobbyJoinRequestReceived;
        _chatSignalR.JoinRequestAllowed         += OnJoinRequestAllowed;
        _chatSignalR.JoinRequestRejected        += OnJoinRequestRejected;
        _chatSignalR.LobbyRequestResolved       += OnLobbyRequestResolved;

        RequestJoinRoomCommand = new AsyncRelayCommand<ActiveCallRoomEntry>(RequestJoinRoomAsync);
        AllowJoinCommand       = new AsyncRelayCommand<LobbyRequestItem>(AllowJoinAsync);
        RejectJoinCommand      = new AsyncRelayCommand<LobbyRequestItem>(RejectJoinAsync);

        // The timer is started only in StartCallAsync. Cancel, accept, reject, end and the tick
        // itself stop it.
        _ringTimer.Tick += OnRingTimeout;
    }

    /// <summary>
    /// Selecting a peer does not touch call state, so it can change during a call. It does drop any
    /// meeting link made for the previous peer.
    /// </summary>
    public void SetPeer(string userId, string userName)
    {
        PeerUserId     = userId;
        PeerUserName   = userName;
        HasPeer        = true;
        OnPropertyChanged(nameof(PeerUserName));
        OnPropertyChanged(nameof(PeerUserId));
        OnPropertyChanged(nameof(HasPeer));
        // Overwrites whatever status the last call left behind.
        CallStatusText = $"Ready to call {userName}";
        MeetingLink    = "";
        HasMeetingLink = false;
    }

    /// <summary>
    /// Pulls the current room list once and feeds it to the same handler used for pushed updates,
    /// so the first list and later lists are filtered the same way.
    /// </summary>
    public async Task InitializeSidebarAsync()
    {
        var rooms = await _chatSignalR.GetActiveRoomsAsync();
        OnActiveRoomsUpdated(this, new ActiveRoomsUpdatedEvent(rooms));
    }

    [RelayCommand]
    private async Task StartCallAsync()
    {
        // With no peer selected the command does nothing and shows no message.
        if (string.IsNullOrEmpty(PeerUserId)) return;

        IsCallLoading  = true;
        CallStatusText = $"Calling {PeerUserName}…";

        try
        {
            // 1. Create a meeting room
            var createResult = await _api.CreateMeetingAsync($"Call with {PeerUserName}", 2);
            // A failed or empty result stops the call before any signal is sent, so the callee
            // never sees an invite.
            if (!createResult.IsSuccess || createResult.Data is null)
            {
                CallStatusText = "Failed to start call.";
                IsCallLoading  = false;
                return;
            }
            var meeting = createResult.Data;
            _log.LogInformation(
                "[CALL-STEP-3-DESKTOP] Meeting created: room={Room}, lkUrl={LkUrl}, hostTokenLen={TLen}",
                meeting.RoomName, meeting.LivekitUrl, meeting.HostToken?.Length ?? 0);

            // 2. Store pending call state
            _pendingRoomName  = meeting.RoomName;
            _pendingHostToken = meeting.HostToken;
            _pendingLkUrl     = meeting.LivekitUrl;
            CurrentRoomName   = meeting.RoomName;

            // 3. Send "call invite" via SignalR and start the ring timer
            await _chatSignalR.InviteToCallAsync(PeerUserId, meeting.RoomName, _userSession.UserName ?? "Someone");
            _log.LogInformation(
                "[CALL-STEP-1-DESKTOP] InviteToCall sent: caller={Caller}, callee={Callee}, room={Room}",
                _userSession.UserName, PeerUserId, meeting.RoomName);
            // Set only after the invite send returns. If InviteToCallAsync throws, the catch
            // resets state and clears the pending room again.
            IsCallingPeer  = true;
            CallStatusText = $"Calling {PeerUserName}… waiting for answer";
            // If nothing stops it first, OnRingTimeout fires 45 s from here.
            _ringTimer.Start();
            _log.LogInformation("[CALL-STEP-1-DESKTOP] Ring timer started (45 s timeout)");

            // The call page is opened when CallAccepted is received
        }
        catch (Exception ex)
        {
            // The status is set before the reset because ResetCallState never touches
            // CallStatusText, so the error text stays visible.
            CallStatusText = $"Error: {ex.Message}";
            ResetCallState();
        }
        finally
        {
            // Also runs after the early return above, so the busy flag always clears on these
            // paths.
            IsCallLoading = false;
        }
    }

    [RelayCommand]
    private async Task CancelCallAsync()
    {
        // Stopped first so the timeout cannot fire after a manual cancel and send a second cancel.
        _ringTimer.Stop();

        if (!string.IsNullOrEmpty(PeerUserId))
            await _chatSignalR.CancelCallAsync(PeerUserId);

        // Clears the pending room, so a late accept from the peer finds nothing to join.
        ResetCallState();
        CallStatusText = "Call cancelled.";
    }

    // Called by _ringTimer.Tick — ends the call if peer doesn't answer within 45 s
    private void OnRingTimeout(object? sender, EventArgs e)
    {
        // A DispatcherTimer repeats, so it is stopped on the first tick to keep it from cancelling
        // again every 45 s.
        _ringTimer.Stop();
        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            _ringtone.Stop();
            try
            {
                if (!string.IsNullOrEmpty(PeerUserId))
                    await _chatSignalR.CancelCallAsync(PeerUserId);
            }
            catch (Exception ex)
            {
                // A failed cancel must not escape the dispatcher; the call is reset either way.
                _log.LogWarning(ex, "[CALL] CancelCall after ring timeout failed for {Peer}", PeerUserId);
            }
            ResetCallState();
            // PeerUserName survives ResetCallState, so this still names the callee. For example,
            // it reads "Ana didn't answer." when Ana was the selected peer.
            CallStatusText = $"{PeerUserName} didn't answer.";
        });
    }

    [RelayCommand]
    private async Task CreateMeetingAsync()
    {
        IsCallLoading  = true;
        CallStatusText = "Creating meeting…";

        try
        {
            var result = await _api.CreateMeetingAsync(
                string.IsNullOrEmpty(PeerUserName) ? "Team Meeting" : $"Meeting with {PeerUserName}", 24);

            if (!result.IsSuccess || result.Data is null)
            {
                CallStatusText = "Failed to create meeting.";
                return;
            }

            var meeting    = result.Data;
            // IsInCall stays false here. The room name is still recorded, so lobby requests for
            // this room are accepted into LobbyRequests.
            CurrentRoomName = meeting.RoomName;
            MeetingLink    = meeting.GuestJoinUrl;
            HasMeetingLink = true;

            CallStatusText = "Meeting link ready — share it with guests.";
        }
        catch (Exception ex)
        {
            CallStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsCallLoading = false;
        }
    }

    [RelayCommand]
    private void CopyMeetingLink()
    {
        // An empty link is ignored instead of clearing the clipboard.
        if (!string.IsNullOrEmpty(MeetingLink))
            System.Windows.Clipboard.SetText(MeetingLink);
    }

    [RelayCommand]
    private void ToggleJoinMeeting()
    {
        IsJoinMeetingVisible = !IsJoinMeetingVisible;
        // Closing the panel discards the half-typed link, and reopening starts blank.
        if (!IsJoinMeetingVisible) JoinMeetingLinkInput = "";
    }

    [RelayCommand]
    private async Task JoinMeetingFromLinkAsync()
    {
        var raw = JoinMeetingLinkInput.Trim();
        if (string.IsNullOrEmpty(raw)) return;

        // Extract the meeting code: everything after the last '/'
        var code = raw.TrimEnd('/').Split('/').LastOrDefault();
        if (string.IsNullOrEmpty(code))
        {
            CallStatusText = "Invalid meeting link.";
            return;
        }

        IsCallLoading  = true;
        CallStatusText = "Joining meeting…";

        try
        {
            // The code only identifies the meeting. The room name it returns is what the token
            // request and all later room-scoped handling use.
            var infoResult = await _api.GetMeetingAsync(code);
            if (!infoResult.IsSuccess || infoResult.Data is null)
            {
                CallStatusText = "Meeting not found or has expired.";
                return;
            }

            var tokenResult = await _api.GetLiveKitTokenAsync(infoResult.Data.RoomName);
            if (!tokenResult.IsSuccess || tokenResult.Data is null)
            {
                CallStatusText = "Failed to obtain a room token.";
                return;
            }

            // State changes only after both lookups succeed, so a failure leaves any current call
            // untouched.
            CurrentRoomName      = infoResult.Data.RoomName;
            IsJoinMeetingVisible = false;
            JoinMeetingLinkInput = "";
            IsInCall             = true;
            CallUrl              = BuildCallPageUrl(
                infoResult.Data.RoomName,
                tokenResult.Data.Token,
                tokenResult.Data.LivekitUrl);
            CallStatusText       = "In meeting";

            // Tells the hub this client is now in the room. The leave paths send the matching
            // NotifyLeftLiveKitRoomAsync.
            _chatSignalR.NotifyJoinedLiveKitRoomAsync(CurrentRoomName);
            _log.LogInformation("[CALL-JOIN] Joined meeting via link: code={Code}, room={Room}",
                code, CurrentRoomName);
        }
        catch (Exception ex)
        {
            CallStatusText = $"Error: {ex.Message}";
        }
        finally
        {
            IsCallLoading = false;
        }
    }

    [RelayCommand]
    private async Task EndCallAsync()
    {
        _ringTimer.Stop();

        // With no room recorded there is nothing to leave, and the command just resets.
        if (!string.IsNullOrEmpty(CurrentRoomName))
        {
            // Leaves the call first, then reports leaving the room, in the same order as
            // HandleCallEnded and LeaveRoomOnExitAsync.
            await _chatSignalR.LeaveCallAsync(CurrentRoomName);
            await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName);
        }

        CallUrl = "";
        ResetCallState();
    }

    // ── Incoming call flow ────────────────────────────────────────

    private void OnCallInviteReceived(object? sender, CallInviteEvent e)
    {
        // Ignore call invites if Team is not active on this device
        bool canShowCall = _userSession.IsInRole("Admin")
            || _userSession.IsInRole("SuperAdmin")
            || _userSession.IsInRole("RustDeskAdmin")
            || _userSession.HasPermission("Team", Configuration.DeviceConfig.IsOfficeComputer);
        // The check runs on the event's thread before dispatching. Non-admins need the Team
        // permission, evaluated for whether this device is configured as an office computer.
        if (!canShowCall)
        {
            _log.LogInformation("[CALL-STEP-2-DESKTOP] CallInvite ignored — Team not active on this device (isOffice={IsOffice})",
                Configuration.DeviceConfig.IsOfficeComputer);
            return;
        }

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _log.LogInformation(
                "[CALL-STEP-2-DESKTOP] CallInvite received: from={Caller} ({CallerName}), room={Room}",
                e.CallerUserId, e.CallerName, e.LivekitRoomName);
            // A new invite replaces any card already showing, and the earlier caller gets no
            // reply.
            _incomingCallerUserId = e.CallerUserId;
            IncomingCallerName    = e.CallerName;
            IncomingRoomName      = e.LivekitRoomName;
            IncomingCallVisible   = true;
            // The ringtone plays until the user accepts or declines, or the caller cancels.
            _ringtone.Start();
        });
    }

    [RelayCommand]
    private async Task AcceptIncomingCallAsync()
    {
        // The card is hidden and the ringtone silenced before any network call, so the UI responds
        // at once even if the token fetch is slow.
        _ringtone.Stop();
        IncomingCallVisible = false;

        _log.LogInformation(
            "[CALL-STEP-4-DESKTOP] Callee accepting call: caller={Caller}, room={Room}",
            _incomingCallerUserId, IncomingRoomName);

        // Fetch LiveKit token for the existing room
        var tokenResult = await _api.GetLiveKitTokenAsync(IncomingRoomName);
        // On failure no accept is sent, so the caller never gets the CallAccepted signal that
        // would start its join.
        if (!tokenResult.IsSuccess || tokenResult.Data is null)
        {
            _log.LogError("[CALL-STEP-4-FAIL] GetLiveKitToken failed for room={Room}: {Error}",
                IncomingRoomName, tokenResult.Error);
            CallStatusText = "Failed to join call.";
            return;
        }
        _log.LogInformation(
            "[CALL-STEP-4-DESKTOP] Callee token obtained: room={Room}, lkUrl={LkUrl}, tokenLen={TLen}",
            tokenResult.Data.RoomName, tokenResult.Data.LivekitUrl, tokenResult.Data.Token?.Length ?? 0);

        // A call already joined in another room is left first, with the same notices as End call.
        if (IsInCall && !string.IsNullOrEmpty(CurrentRoomName) && CurrentRoomName != IncomingRoomName)
        {
            await _chatSignalR.LeaveCallAsync(CurrentRoomName);
            await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName);
            // Clearing CallUrl here unloads the old room's page before the new URL is assigned
            // below.
            ResetCallState();
        }

        // Notify the caller via SignalR
        await _chatSignalR.AcceptCallAsync(_incomingCallerUserId, IncomingRoomName);
        _log.LogInformation(
            "[CALL-STEP-4-DESKTOP] AcceptCall signal sent to caller={Caller}, now joining room={Room}, lkUrl={LkUrl}",
            _incomingCallerUserId, tokenResult.Data.RoomName, tokenResult.Data.LivekitUrl);

        // The room name comes from the invite, while the page URL uses the room name returned with
        // the token.
        CurrentRoomName = IncomingRoomName;
        IsInCall        = true;
        CallUrl         = BuildCallPageUrl(tokenResult.Data.RoomName, tokenResult.Data.Token, tokenResult.Data.LivekitUrl);
        CallStatusText  = $"In call with {IncomingCallerName}";

        // Tells the hub that this client has joined the room.
        _chatSignalR.NotifyJoinedLiveKitRoomAsync(CurrentRoomName);
    }

    [RelayCommand]
    private async Task DeclineIncomingCallAsync()
    {
        _ringtone.Stop();
        IncomingCallVisible = false;
        // Only the caller is told. No room state changes on this side.
        await _chatSignalR.RejectCallAsync(_incomingCallerUserId);
    }

    // ── Caller side: peer accepted ────────────────────────────────

    private void OnCallAccepted(object? sender, CallResponseEvent e)
    {
        // InvokeAsync returns at once, and the async body finishes later on the UI thread.
        _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            _ringTimer.Stop();

            // Covers a user who accepts an invite into a room this client already holds, for
            // example one sent from the sidebar add-user popup. Room names are compared ignoring
            // case, and only the calling flag is cleared.
            if (IsInCall && !string.IsNullOrEmpty(CurrentRoomName)
                && string.Equals(e.LivekitRoomName, CurrentRoomName, StringComparison.OrdinalIgnoreCase))
            {
                IsCallingPeer  = false;
                CallStatusText = "User joined the room.";
                return;
            }

            // An accept that arrives after the ring timeout or a cancel cleared the pending room
            // has no room to join.
            if (string.IsNullOrEmpty(_pendingRoomName)) return;

            // Past this point a pending outgoing call exists, so its room is joined with a token
            // fetched for this client.
            IsCallingPeer = false;
            IsCallLoading = true;
            CallStatusText = "Connecting…";

            // Fetch a fresh token for the new participant (2nd+ joiner)
            _log.LogInformation(
                "[CALL-STEP-5-DESKTOP] CallAccepted received from callee={Callee}: fetching fresh token for room={Room}",
                e.UserId, _pendingRoomName);
            var tokenResult = await _api.GetLiveKitTokenAsync(_pendingRoomName);
            if (!tokenResult.IsSuccess || tokenResult.Data is null)
            {
                _log.LogError("[CALL-STEP-5-FAIL] GetLiveKitToken failed for room={Room}: {Error}",
                    _pendingRoomName, tokenResult.Error);
                CallStatusText = "Failed to join call.";
                // Busy is cleared by hand on both outcomes because this body has no finally.
                IsCallLoading  = false;
                return;
            }
            _log.LogInformation(
                "[CALL-STEP-5-DESKTOP] Caller token obtained: room={Room}, lkUrl={LkUrl}, tokenLen={TLen}",
                tokenResult.Data.RoomName, tokenResult.Data.LivekitUrl, tokenResult.Data.Token?.Length ?? 0);
            IsCallLoading = false;

            // _pendingRoomName is not cleared on success. A second accept for the same room then
            // matches the first branch, because IsInCall is true and CurrentRoomName equals it.
            CurrentRoomName = _pendingRoomName;
            IsInCall        = true;
            CallUrl         = BuildCallPageUrl(tokenResult.Data.RoomName, tokenResult.Data.Token, tokenResult.Data.LivekitUrl);
            CallStatusText  = $"In call with {PeerUserName ?? "User"}";

            _chatSignalR.NotifyJoinedLiveKitRoomAsync(_pendingRoomName);
        });
    }

    private void OnCallRejected(object? sender, CallResponseEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            _ringTimer.Stop();
            // Without a selected peer the text reads "User declined the call.".
            CallStatusText = $"{PeerUserName ?? "User"} declined the call.";
            // Someone invited into a room already joined declined: the call goes on.
            if (!IsInCall) ResetCallState();
        });
    }

    private void OnCallLeft(object? sender, CallResponseEvent e)
    {
        // Remote peer hung up — just update status; the room disconnect event will handle UI
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Compares exactly, case included, unlike the accept and kick handlers.
            if (e.LivekitRoomName == CurrentRoomName)
                CallStatusText = $"{PeerUserName ?? "User"} left the call.";
        });
    }

    private void OnCallEnded(object? sender, CallResponseEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            // Events for any room other than the current one are ignored.
            if (e.LivekitRoomName != CurrentRoomName) return;
            _log.LogInformation("[CALL-ENDED] Server terminated 2-person room={Room}", e.LivekitRoomName);
            CallUrl = "";
            if (!string.IsNullOrEmpty(CurrentRoomName))
                await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName);
            // The status is written after the reset because ResetCallState leaves CallStatusText
            // alone.
            ResetCallState();
            CallStatusText = "Call ended — the other party left.";
        });
    }

    private void OnCallCancelled(object? sender, CallResponseEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Affects only the incoming-call card. A call already in progress on this client keeps
            // going.
            _ringtone.Stop();
            IncomingCallVisible = false;
            CallStatusText      = $"{IncomingCallerName} cancelled the call.";
        });
    }

    // Handles disconnect events from the WebView (LiveKit room events forwarded from JS)
    public void HandleCallEnded()
    {
        // Logs the room as it was when the page reported the disconnect, before the dispatched
        // work resets it.
        _log.LogInformation("[CALL-STEP-END-DESKTOP] HandleCallEnded: room={Room}", CurrentRoomName);
        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            // Uses the same two leave signals as EndCallAsync, then clears all call state.
            if (!string.IsNullOrEmpty(CurrentRoomName))
            {
                await _chatSignalR.LeaveCallAsync(CurrentRoomName);
                await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName);
            }
            ResetCallState();
        });
    }

    public async Task LeaveRoomOnExitAsync()
    {
        // Nothing to do when no room is recorded.
        if (string.IsNullOrEmpty(CurrentRoomName)) return;
        // Captured into a local so the log, both signals and the warning all name the same room.
        var room = CurrentRoomName;
        _log.LogInformation("[EXIT] LeaveRoomOnExitAsync: leaving room={Room}", room);
        // Failures are logged and swallowed so shutdown can continue. The finally always resets
        // state.
        try
        {
            await _chatSignalR.LeaveCallAsync(room);
            await _chatSignalR.NotifyLeftLiveKitRoomAsync(room);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[EXIT] LeaveRoomOnExitAsync failed for room={Room}", room);
        }
        finally
        {
            ResetCallState();
        }
    }

    public void HandleCallLog(string message)
    {
        // Forwards log lines from the embedded call page into this logger under a fixed tag.
        _log.LogInformation("[CALL-PAGE] {Message}", message);
    }

    private void OnActiveRoomsUpdated(object? sender, ActiveRoomsUpdatedEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // A missing user id becomes "", so no participant matches unless the hub reports an
            // empty id.
            var myId = _userSession.CurrentUserId ?? "";
            // The list is rebuilt from scratch on every update rather than patched in place.
            ActiveRooms.Clear();

            foreach (var room in e.Rooms)
            {
                // Only show rooms with at least two participants
                if (room.Participants.Count < 2) continue;

                // Marks the room the user is in, which selects the one whose participants feed the
                // inline video panel.
                var isCurrentUser = room.Participants.Any(p => p.UserId == myId);
                var entry = new ActiveCallRoomEntry
                {
                    RoomName              = room.RoomName,
                    DisplayName           = ActiveCallRoomEntry.ToDisplayName(room.RoomName),
                    IsCurrentUserInRoom   = isCurrentUser
                };
                foreach (var p in room.Participants)
                {
                    var participant = new CallParticipantItem { UserId = p.UserId, Name = p.UserName };
                    // Statuses are looked up by display name, so a mic or share state reported
                    // before this room list arrived still shows. Two participants with the same
                    // display name share one status.
                    if (_micStatusCache.TryGetValue(p.UserName, out var mic))
                        participant.IsMicOn = mic;
                    if (_screenShareStatusCache.TryGetValue(p.UserName, out var share))
                        participant.IsScreenSharing = share;
                    entry.Participants.Add(participant);
                }

                // The lambdas capture this entry, so an invite or kick always targets the room it
                // was built for. A null argument does nothing.
                entry.InviteUserCommand = new AsyncRelayCommand<TeamMemberItem>(
                    user => user is not null ? InviteUserAsync(entry, user) : Task.CompletedTask);
                entry.IsAdmin = _isAdmin;
                entry.KickParticipantCommand = new AsyncRelayCommand<CallParticipantItem>(
                    p => p is not null ? KickParticipantAsync(entry, p) : Task.CompletedTask);

                ActiveRooms.Add(entry);
            }
            HasSidebarRooms = ActiveRooms.Count > 0;

            // VideoParticipants holds the same item objects as the room entry, so a later status
            // change on one shows in both. Only the first room that contains the user is used.
            VideoParticipants.Clear();
            var myRoom = ActiveRooms.FirstOrDefault(r => r.IsCurrentUserInRoom);
            if (myRoom is not null)
                foreach (var p in myRoom.Participants)
                    VideoParticipants.Add(p);
        });
    }

    public void UpdateParticipantMicStatus(string displayName, bool isMicOn)
    {
        // The cache is written even when the name is in no room yet, so the next rebuild applies
        // it.
        _micStatusCache[displayName] = isMicOn;
        foreach (var room in ActiveRooms)
        {
            // Only the first participant with that display name in each room is updated.
            var p = room.Participants.FirstOrDefault(x => x.Name == displayName);
            if (p is not null) p.IsMicOn = isMicOn;
        }
        var vp = VideoParticipants.FirstOrDefault(x => x.Name == displayName);
        if (vp is not null) vp.IsMicOn = isMicOn;
    }

    [RelayCommand]
    private void ToggleAddUsersPopup(ActiveCallRoomEntry? entry)
    {
        if (entry is null) return;
        // Read before closing every popup, so a second click on the same room closes it rather
        // than reopening it.
        var wasOpen = entry.IsAddUsersPopupOpen;
        // Closing all popups first keeps at most one open across the sidebar.
        foreach (var r in ActiveRooms) { r.IsAddUsersPopupOpen = false; r.AddableUsers.Clear(); }
        if (!wasOpen)
        {
            // Names are compared ignoring case, and users already in the room are left out. With
            // no GetOnlineUsers delegate the popup still opens, but empty.
            var current = entry.Participants.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var user in GetOnlineUsers?.Invoke() ?? Enumerable.Empty<TeamMemberItem>())
                if (!current.Contains(user.UserName)) entry.AddableUsers.Add(user);
            entry.IsAddUsersPopupOpen = true;
        }
    }

    /// <summary>
    /// Sends the same invite signal StartCallAsync uses, but for an existing room and without the
    /// ring timer or a pending room.
    /// </summary>
    private async Task InviteUserAsync(ActiveCallRoomEntry entry, TeamMemberItem user)
    {
        entry.IsAddUsersPopupOpen = false;
        entry.AddableUsers.Clear();
        CallStatusText = $"Inviting {user.UserName} to the room…";
        // The invitee's accept therefore reaches the first branch of OnCallAccepted when this
        // client is in that room.
        await _chatSignalR.InviteToCallAsync(user.UserId, entry.RoomName, _userSession.UserName ?? "Someone");
    }

    private async Task KickParticipantAsync(ActiveCallRoomEntry entry, CallParticipantItem participant)
    {
        _log.LogInformation("[KICK] Admin kicking {Target} from room {Room}", participant.Name, entry.RoomName);
        // Targets the participant by user id and the room by its name.
        await _chatSignalR.KickParticipantAsync(entry.RoomName, participant.UserId);
    }

    private void OnParticipantKicked(object? sender, ParticipantKickedEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            // Only a kick from the room this client currently holds is acted on. Case is ignored.
            if (!string.Equals(e.RoomName, CurrentRoomName, StringComparison.OrdinalIgnoreCase)) return;
            _log.LogInformation("[KICK] This client was kicked from room={Room} by {Admin}", e.RoomName, e.KickedByName);
            CallUrl = "";
            // The equality check above means CurrentRoomName matches the event's room here. Only
            // the left-room notice is sent, with no LeaveCallAsync.
            await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName!);
            ResetCallState();
            CallStatusText = $"You were removed from the room by {e.KickedByName}.";
        });
    }

    public void UpdateParticipantScreenShareStatus(string displayName, bool isSharing)
    {
        _screenShareStatusCache[displayName] = isSharing;
        foreach (var room in ActiveRooms)
        {
            var p = room.Participants.FirstOrDefault(x => x.Name == displayName);
            if (p is not null) p.IsScreenSharing = isSharing;
        }
        var vp = VideoParticipants.FirstOrDefault(x => x.Name == displayName);
        if (vp is not null) vp.IsScreenSharing = isSharing;

        // Worked trace: A sharing and B not makes the panel visible. Setting A false then leaves
        // no true value, so it hides.
        IsScreenSharePanelVisible = _screenShareStatusCache.Values.Any(v => v);
    }

    private void OnLobbyJoinRequestReceived(object? sender, LobbyJoinRequestEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Requests for rooms other than the current one are dropped.
            if (CurrentRoomName != e.RoomName) return;
            // A repeated RequestId is ignored, so a resent event does not add a second row.
            if (LobbyRequests.Any(r => r.RequestId == e.RequestId)) return;
            LobbyRequests.Add(new LobbyRequestItem
            {
                RequestId     = e.RequestId,
                RoomName      = e.RoomName,
                RequesterId   = e.RequesterId,
                RequesterName = e.RequesterName
            });
        });
    }

    private void OnJoinRequestAllowed(object? sender, LobbyResponseEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(async () =>
        {
            // Runs when another member lets this client in after RequestJoinRoomAsync sent a lobby
            // request.
            CallStatusText = $"Joining room (allowed by {e.AllowedBy})…";

            var entry = ActiveRooms.FirstOrDefault(r => r.RoomName == e.RoomName);
            // Clears the waiting marker on the sidebar entry, if that room is still listed.
            if (entry is not null) entry.IsRequestPending = false;

            var tokenResult = await _api.GetLiveKitTokenAsync(e.RoomName);
            if (!tokenResult.IsSuccess || tokenResult.Data is null)
            {
                CallStatusText = "Failed to join room after being allowed.";
                return;
            }

            // Only a different room gets a left notice. Rejoining the same room skips it.
            if (!string.IsNullOrEmpty(CurrentRoomName) && CurrentRoomName != e.RoomName)
                await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName);

            // From here the switch matches the direct admin join in RequestJoinRoomAsync.
            CurrentRoomName = e.RoomName;
            IsInCall        = true;
            CallUrl         = BuildCallPageUrl(e.RoomName, tokenResult.Data.Token, tokenResult.Data.LivekitUrl);
            CallStatusText  = "In call";
            _chatSignalR.NotifyJoinedLiveKitRoomAsync(CurrentRoomName);
        });
    }

    private void OnJoinRequestRejected(object? sender, LobbyResponseEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var entry = ActiveRooms.FirstOrDefault(r => r.RoomName == e.RoomName);
            // The waiting marker is cleared so the user can ask again. The reason is shown as the
            // server sent it.
            if (entry is not null) entry.IsRequestPending = false;
            CallStatusText = $"Join request rejected: {e.Reason}";
        });
    }

    private void OnLobbyRequestResolved(object? sender, LobbyRequestResolvedEvent e)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            // Fires after any member resolves the request. When this client allowed or rejected
            // it, the item is already gone and nothing happens.
            var item = LobbyRequests.FirstOrDefault(r => r.RequestId == e.RequestId);
            if (item is not null) LobbyRequests.Remove(item);
        });
    }

    private async Task RequestJoinRoomAsync(ActiveCallRoomEntry? entry)
    {
        if (entry is null) return;

        // Users in the Admin role join directly with their own token. Everyone else sends a lobby
        // request and waits for OnJoinRequestAllowed or OnJoinRequestRejected.
        if (_userSession.IsInRole("Admin"))
        {
            CallStatusText = $"Joining {entry.DisplayName}…";
            var tokenResult = await _api.GetLiveKitTokenAsync(entry.RoomName);
            if (!tokenResult.IsSuccess || tokenResult.Data is null)
            {
                CallStatusText = "Failed to join room.";
                return;
            }
            if (!string.IsNullOrEmpty(CurrentRoomName) && CurrentRoomName != entry.RoomName)
                await _chatSignalR.NotifyLeftLiveKitRoomAsync(CurrentRoomName);

            CurrentRoomName = entry.RoomName;
            IsInCall        = true;
            CallUrl         = BuildCallPageUrl(entry.RoomName, tokenResult.Data.Token, tokenResult.Data.LivekitUrl);
            CallStatusText  = $"In call ({entry.DisplayName})";
            _chatSignalR.NotifyJoinedLiveKitRoomAsync(CurrentRoomName);
        }
        else
        {
            // Set before the request is sent so the entry shows as waiting at once. The allowed
            // and rejected handlers clear it.
            entry.IsRequestPending = true;
            await _chatSignalR.RequestJoinRoomAsync(entry.RoomName);
            CallStatusText = $"Waiting for someone to let you into {entry.DisplayName}…";
        }
    }

    private async Task AllowJoinAsync(LobbyRequestItem? item)
    {
        if (item is null) return;
        // Removed locally before signalling so the same row cannot be acted on twice. The later
        // resolved event then finds nothing to remove.
        LobbyRequests.Remove(item);
        await _chatSignalR.AllowJoinRoomAsync(item.RequestId);
    }

    private async Task RejectJoinAsync(LobbyRequestItem? item)
    {
        if (item is null) return;
        // Handled the same way as allowing, with the reject signal instead.
        LobbyRequests.Remove(item);
        await _chatSignalR.RejectJoinRoomAsync(item.RequestId);
    }

    /// <summary>
    /// Leaves CallStatusText, the incoming card, the selected peer, LobbyRequests, ActiveRooms and
    /// IsCallLoading as they are, which is why callers set the status after calling it.
    /// </summary>
    private void ResetCallState()
    {
        IsInCall             = false;
        IsCallingPeer        = false;
        CallUrl              = "";
        CurrentRoomName      = "";
        HasMeetingLink       = false;
        MeetingLink          = "";
        IsJoinMeetingVisible = false;
        JoinMeetingLinkInput = "";
        _pendingRoomName     = "";
        _pendingHostToken    = "";
        _pendingLkUrl        = "";
        // Mic and share states from the room just left are dropped, so they do not carry into the
        // next room.
        _micStatusCache.Clear();
        _screenShareStatusCache.Clear();
        VideoParticipants.Clear();
        IsScreenSharePanelVisible = false;
    }

    // Embeds the call directly in the app window (from the in-app meeting overlay)
    private static string BuildCallPageUrl(string roomName, string token, string livekitUrl)
    {
        // Each value is escaped with EscapeDataString so reserved characters cannot split the
        // query. For example, "a&b" becomes "a%26b" and "x=y" becomes "x%3Dy".
        var encodedToken   = Uri.EscapeDataString(token);
        var encodedLkUrl   = Uri.EscapeDataString(livekitUrl);
        return "https://meet.local/embedded.html"
             + $"?token={encodedToken}&lkurl={encodedLkUrl}&room={Uri.EscapeDataString(roomName)}";
    }
}
