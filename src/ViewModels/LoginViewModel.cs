/*
 * Drives the desktop sign-in screen in one of two ways: it signs in with email and password and
 * starts a new work session on this machine, or it attaches this machine as a secondary device to
 * a session already running elsewhere. Both paths check the input, call ApiService, copy the
 * returned identity, token and session id into the shared UserSessionService, save the email, then
 * open the shell window and close the login window. Any failure shows a message through
 * ErrorMessage and ends the attempt.
 */
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using WorkSessionTracker.Desktop.Configuration;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.Views;

namespace WorkSessionTracker.Desktop.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        private readonly UserSessionService      _session;
        private readonly ApiService              _apiService;

        [ObservableProperty] private string email = "";
        [ObservableProperty] private string password = "";
        [ObservableProperty] private string errorMessage = "";
        /// <summary>
        /// IsOfficeMode and IsSecondaryMode are set as opposites in the constructor, and nothing
        /// here changes them afterwards.
        /// </summary>
        [ObservableProperty] private bool isOfficeMode;
        [ObservableProperty] private bool isSecondaryMode;

        public string VersionText { get; }

        public IAsyncRelayCommand LoginCommand { get; }
        public IAsyncRelayCommand JoinCommand { get; }

        public LoginViewModel(ApiService apiService, UserSessionService session)
        {
            // The informational version is tried first, then the assembly version cut to three
            // parts, then "0.0.0".
            var info = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
                ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
                ?? "0.0.0";
            // For example, "1.4.2+abc123" becomes "v1.4.2". A value with no '+' is kept whole,
            // because Split returns it as the only element.
            VersionText = "v" + info.Split('+')[0];
            _apiService = apiService;
            _session = session;
            IsOfficeMode = DeviceConfig.IsOfficeComputer;
            IsSecondaryMode = !DeviceConfig.IsOfficeComputer;

            Email = EmailPersistenceService.LoadEmail() ?? "";
            LoginCommand = new AsyncRelayCommand(LoginAsync);
            JoinCommand = new AsyncRelayCommand(JoinSecondaryAsync);
        }

        private async Task LoginAsync()
        {
            // Clearing the message first means an error from an earlier attempt does not stay on
            // screen.
            ErrorMessage = "";
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Please enter your email and password.";
                return;
            }

            var result = await _apiService.LoginAsync(Email, Password);
            // Nothing has been written to _session yet, so a failed login leaves it untouched.
            if (!result.IsSuccess) { ErrorMessage = result.Error; return; }

            var loginResp = result.Data;
            _session.CurrentUserId = loginResp.User?.Id;
            _session.UserName = loginResp.User?.Name;
            _session.Token = loginResp.Token;
            _session.UserType = loginResp.User?.UserType;
            // When User is null, the identity fields become null, while Roles and Permissions fall
            // back to empty collections.
            _session.Roles = loginResp.User?.Roles ?? new();
            _session.Permissions = loginResp.User?.Permissions ?? new();

            // The session is filled before this user-type check, so Clear is needed to drop the
            // token and identity of a rejected HomeDocumenter.
            if (_session.UserType == "HomeDocumenter")
            {
                ErrorMessage = "This application is for Developers only. Home Documenters must use the Tablet app.";
                _session.Clear();
                return;
            }

            var startResult = await _apiService.StartSessionAsync(Environment.MachineName, Environment.OSVersion.ToString());
            // The token is already stored at this point, so a failed session start also clears the
            // session rather than leaving a half signed-in state.
            if (!startResult.IsSuccess)
            {
                ErrorMessage = startResult.Error;
                _session.Clear();
                return;
            }

            _session.SessionId = startResult.Data.SessionId;

            // Save email only after successful session start — not before
            EmailPersistenceService.SaveEmail(Email);

            var nav = App.AppHost.Services.GetRequiredService<NavigationService>();
            nav.ShowShellWindow(false);

            // The login window is closed only after the shell is shown. If no LoginWindow is open,
            // the null-conditional call does nothing.
            var loginWindow = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
            loginWindow?.Close();
        }

        private async Task JoinSecondaryAsync()
        {
            ErrorMessage = "";
            if (string.IsNullOrWhiteSpace(Email))
            {
                ErrorMessage = "Please enter your email.";
                return;
            }

            // Three checks come before joining: the call must succeed, the primary device must
            // have an active session, and a task must be running. Each failed check sets its own
            // message and writes nothing to _session.
            var checkResult = await _apiService.CheckActiveSessionAsync(Email);
            if (!checkResult.IsSuccess)
            {
                ErrorMessage = checkResult.Error;
                return;
            }

            if (!checkResult.Data.HasActiveSession)
            {
                ErrorMessage = "No active session found on primary device. Please start a session first.";
                return;
            }

            if (!checkResult.Data.IsWorking)
            {
                ErrorMessage = "Session found but no task is currently running. Please start a task on the primary device before joining from this device.";
                return;
            }

            var joinResult = await _apiService.JoinSecondaryDeviceAsync(Email, Environment.MachineName, Environment.OSVersion.ToString());
            if (!joinResult.IsSuccess)
            {
                ErrorMessage = joinResult.Error;
                return;
            }

            var joinResp = joinResult.Data;
            _session.CurrentUserId = joinResp.UserId;
            _session.UserName = joinResp.UserName;
            _session.Token = joinResp.Token;
            _session.SessionId = joinResp.SessionId;
            // UserType is set to "Developer" directly rather than read from the response, so this
            // path has no HomeDocumenter rejection like the one in LoginAsync.
            _session.UserType = "Developer";
            _session.Roles = joinResp.Roles ?? new();
            _session.Permissions = joinResp.Permissions ?? new();

            // Save email only after successful join — not before
            EmailPersistenceService.SaveEmail(Email);

            var nav = App.AppHost.Services.GetRequiredService<NavigationService>();
            nav.ShowShellWindow(false);

            var loginWindow = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
            loginWindow?.Close();
        }
    }
}
