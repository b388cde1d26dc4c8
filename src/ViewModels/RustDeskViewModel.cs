/*
 * Admin panel view model that reads and changes RustDesk access through ApiService. LoadAsync
 * makes two separate calls, one for the status summary and one for the rule list, and copies the
 * results into observable properties and the Rules collection. Each change command (open, close,
 * allow IP, revoke IP) checks its input, may ask for confirmation, and then runs through
 * ExecuteAsync. ExecuteAsync sets IsBusy, calls the API and, on success, reloads everything before
 * showing its message. StatusMessage and IsError are shared by all commands and are reset at the
 * start of each run.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.ViewModels;

public partial class RustDeskViewModel(ApiService api) : ObservableObject
{
    // ── State ─────────────────────────────────────────────────────────────
    [ObservableProperty] private string _globalState = "Unknown";
    [ObservableProperty] private int _activeIpRules;
    [ObservableProperty] private int _totalRules;
    /// <summary>
    /// Until the first successful status load, this holds the time the view model was built rather
    /// than a server value.
    /// </summary>
    [ObservableProperty] private DateTime _lastCheckedUtc = DateTime.UtcNow;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _isError;

    /// <summary>
    /// The collection is get-only and is refilled in place, so bindings keep pointing at the same
    /// instance.
    /// </summary>
    public ObservableCollection<RustDeskRuleResult> Rules { get; } = [];

    // ── Allow form ────────────────────────────────────────────────────────
    [ObservableProperty] private string _allowIpAddress = string.Empty;
    [ObservableProperty] private bool _hasExpiry;
    [ObservableProperty] private DateTime _expiryDate = DateTime.Today.AddDays(1);
    [ObservableProperty] private string _expiryTime = "18:00";
    [ObservableProperty] private string _allowNotes = string.Empty;

    // ── Revoke ────────────────────────────────────────────────────────────
    [ObservableProperty] private string _revokeIpAddress = string.Empty;

    private RustDeskRuleResult? _selectedRule;
    public RustDeskRuleResult? SelectedRule
    {
        get => _selectedRule;
        set
        {
            SetProperty(ref _selectedRule, value);
            // Picking an allow-IP rule that has an address fills the revoke box. A null selection,
            // another rule type, or a rule without an IP leaves the box as it was.
            if (value?.AccessType == "AllowIp" && value.IpAddress is not null)
                RevokeIpAddress = value.IpAddress;
        }
    }

    // ── Commands ──────────────────────────────────────────────────────────

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ClearStatus();
        try
        {
            var statusResult = await api.RustDeskGetStatusAsync();
            // A failed status call shows no error and keeps the previous values, and the rules
            // request still runs.
            if (statusResult.IsSuccess && statusResult.Data is not null)
            {
                GlobalState = statusResult.Data.GlobalState;
                ActiveIpRules = statusResult.Data.ActiveIpRules;
                TotalRules = statusResult.Data.TotalRules;
                LastCheckedUtc = statusResult.Data.CheckedAtUtc;
            }

            var rulesResult = await api.RustDeskGetRulesAsync();
            if (rulesResult.IsSuccess && rulesResult.Data is not null)
            {
                // The list is replaced only on success, so a failed call leaves the old rules on
                // screen.
                Rules.Clear();
                foreach (var r in rulesResult.Data) Rules.Add(r);
            }
        }
        catch (Exception ex) { ShowError("Failed to load: " + ex.Message); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task OpenForAll()
    {
        if (!Confirm("Open RustDesk for EVERYONE?\n\nAll clients will be able to connect.")) return;
        await ExecuteAsync(() => api.RustDeskOpenAsync("Opened via Admin Panel"), "RustDesk opened for all clients.");
    }

    [RelayCommand]
    private async Task CloseForAll()
    {
        if (!Confirm("Close RustDesk for EVERYONE?\n\nAll existing IP rules will be revoked.")) return;
        await ExecuteAsync(() => api.RustDeskCloseAsync("Closed via Admin Panel"), "RustDesk closed for all clients.");
    }

    [RelayCommand]
    private async Task AllowIp()
    {
        if (string.IsNullOrWhiteSpace(AllowIpAddress))
        {
            ShowError("Please enter an IP address.");
            return;
        }

        // With HasExpiry off, null is what gets sent as the expiry.
        DateTime? expiry = null;
        if (HasExpiry)
        {
            if (!TimeSpan.TryParse(ExpiryTime, out var time))
            {
                ShowError("Invalid time format — use HH:mm (e.g. 18:00).");
                return;
            }
            // The chosen date at midnight plus the parsed time is treated as local time and
            // converted to UTC. For example, at a local offset of +02:00, 18:00 becomes 16:00 UTC,
            // and that value is compared with UtcNow.
            expiry = DateTime.SpecifyKind(ExpiryDate.Date + time, DateTimeKind.Local).ToUniversalTime();
            if (expiry <= DateTime.UtcNow)
            {
                ShowError("Expiry must be in the future.");
                return;
            }
        }

        // The request uses the trimmed address, but the success message shows it as typed.
        await ExecuteAsync(
            () => api.RustDeskAllowIpAsync(AllowIpAddress.Trim(), null, expiry, AllowNotes),
            $"IP {AllowIpAddress} allowed successfully.");

        // A failure keeps the form, so it can be corrected and sent again.
        if (IsError) return;
        AllowIpAddress = string.Empty;
        AllowNotes = string.Empty;
        // ExpiryDate and ExpiryTime are kept, so the next entry starts from the last values used.
        HasExpiry = false;
    }

    [RelayCommand]
    private async Task RevokeIp()
    {
        // A typed IP takes priority. The selected rule's IP is used only when the box is blank.
        var ip = string.IsNullOrWhiteSpace(RevokeIpAddress) ? SelectedRule?.IpAddress : RevokeIpAddress.Trim();
        if (string.IsNullOrWhiteSpace(ip))
        {
            ShowError("Select a rule or enter an IP to revoke.");
            return;
        }
        if (!Confirm($"Revoke access for {ip}?")) return;
        await ExecuteAsync(() => api.RustDeskRevokeIpAsync(ip), $"IP {ip} revoked.");
        // SelectedRule is left unchanged. Only the typed address is cleared, and only on success.
        if (!IsError) RevokeIpAddress = string.Empty;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private async Task ExecuteAsync(
        Func<Task<ApiResult<RustDeskOperationResult>>> action,
        string successMessage)
    {
        IsBusy = true;
        ClearStatus();
        try
        {
            var result = await action();
            if (result.IsSuccess)
            {
                // A reload runs only after a successful operation, so the state and rules reflect
                // what the server now holds. It clears the status, so the message follows it.
                await LoadAsync();
                ShowSuccess(successMessage);
            }
            else ShowError(result.Error ?? "Operation failed.");
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { IsBusy = false; }
    }

    private void ShowSuccess(string msg) { StatusMessage = msg; IsError = false; }
    /// <summary>
    /// AllowIp and RevokeIp read IsError after ExecuteAsync returns to decide whether to clear
    /// their inputs.
    /// </summary>
    private void ShowError(string msg) { StatusMessage = msg; IsError = true; }
    private void ClearStatus() { StatusMessage = string.Empty; IsError = false; }

    /// <summary>
    /// The modal Yes/No box blocks until answered, and any result other than Yes cancels the
    /// command.
    /// </summary>
    private static bool Confirm(string message) =>
        MessageBox.Show(message, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes;
}
