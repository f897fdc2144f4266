/*
 * Runs the login screen for a WPF app. Sign-in goes through the auth service, may stop at a
 * mandatory password-change hook, saves the last user name and then passes the user to the success
 * callback. The admin recovery flow asks the license service for a code, which is throttled by the
 * cooldown service and a one-second timer. It then applies the code and resets the local password.
 * Active users are loaded from the database at construction and again on each culture change.
 * Resource keys are kept so that messages can be translated again, and IsBusy is shared by sign-in
 * and recovery.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using Wellalia.Licensing;

namespace PribeVo.App.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly ILanguageService _languageService;
    private readonly IAppDbContextFactory _dbFactory;
    private readonly WellaliaLocalLicenseService _licenseService;
    /// <summary>
    /// Awaited only after a successful sign-in, and only after the last user name has been saved.
    /// </summary>
    private readonly Func<User, Task> _onLoginSucceeded;
    /// <summary>
    /// Runs only while a cooldown is active; ApplyCooldown starts and stops it, and each tick
    /// re-reads the status until sending is allowed again.
    /// </summary>
    private readonly DispatcherTimer _cooldownTimer;
    private readonly AdminRecoveryCooldownService _cooldown = new();
    /// <summary>
    /// Resource keys rather than text, so the culture handler can re-translate whatever error or
    /// notice is currently shown.
    /// </summary>
    private string? _lastSignInErrorKey;
    private string? _noticeMessageKey;

    /// <summary>
    /// The argument is true when the user wants a new code (ForgotPassword) and false when they
    /// already have one (HaveRecoveryCode).
    /// </summary>
    public event Action<bool>? RecoveryWindowRequested;
    public event Action? SignInFailed;

    /// <summary>
    /// Optional hook that runs the change-password dialog before the user is
    /// logged in. When set, the login view model calls it whenever the
    /// authenticated user has <c>MustChangePassword == true</c>; if the dialog
    /// returns true, login continues, otherwise the session is cancelled.
    /// </summary>
    public Func<User, Task<bool>>? MandatoryPasswordChangeHost { get; set; }

    public ObservableCollection<LocalLoginUserOption> Users { get; } = new();
    public ObservableCollection<LocalAdminOption> Admins { get; } = new();

    /// <summary>
    /// SignInCommand's CanExecute only checks IsBusy, so this notification just makes the command
    /// re-query.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string userName = string.Empty;

    /// <summary>
    /// Choosing a non-null option copies its user name into UserName through OnSelectedUserChanged.
    /// </summary>
    [ObservableProperty]
    private LocalLoginUserOption? selectedUser;

    [ObservableProperty]
    private bool hasUsers;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string password = string.Empty;

    [ObservableProperty]
    private bool isPasswordVisible;

    [ObservableProperty]
    private bool showCapsLockWarning;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private string noticeMessage = string.Empty;

    /// <summary>
    /// Set by both sign-in and recovery, so either flow in progress disables SignInCommand.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool isBusy;

    [ObservableProperty]
    private LocalAdminOption? selectedAdminForRecovery;

    [ObservableProperty]
    private bool canSendRecoveryCode = true;

    [ObservableProperty]
    private string recoveryCooldownLabel = string.Empty;

    [ObservableProperty]
    private string recoveryStatusMessage = string.Empty;

    /// <summary>
    /// Set when the server's recovery message contains "reconnect"; cleared by
    /// AccountReconnectedForRecoveryAsync.
    /// </summary>
    [ObservableProperty]
    private bool isRecoveryReconnectRequired;

    public LoginViewModel(
        IAuthService authService,
        ILanguageService languageService,
        IAppDbContextFactory dbFactory,
        WellaliaLocalLicenseService licenseService,
        Func<User, Task> onLoginSucceeded)
    {
        _authService = authService;
        _languageService = languageService;
        _dbFactory = dbFactory;
        _licenseService = licenseService;
        _onLoginSucceeded = onLoginSucceeded;
        _cooldownTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each tick re-reads the cooldown status; ApplyCooldown stops the timer once CanSend is
        // true.
        _cooldownTimer.Tick += async (_, _) => await RefreshCooldownAsync();

        _languageService.PropertyChanged += (_, args) =>
        {
            // Only culture changes matter here; every other language-service property change is
            // ignored.
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
            {
                return;
            }

            // SignInText is computed, so its change must be raised by hand.
            OnPropertyChanged(nameof(SignInText));
            if (!string.IsNullOrWhiteSpace(_lastSignInErrorKey))
            {
                ErrorMessage = _languageService[_lastSignInErrorKey];
            }
            if (!string.IsNullOrWhiteSpace(_noticeMessageKey))
            {
                NoticeMessage = _languageService[_noticeMessageKey];
            }
            // Reloads users so that placeholder display names pick up the new language.
            _ = RefreshLocalUsersAsync();
        };

        // Both loads are started without awaiting, so the constructor returns before the lists and
        // cooldown label are filled.
        _ = RefreshLocalUsersAsync();
        _ = RefreshCooldownAsync();
    }

    public ILanguageService Language => _languageService;
    public WellaliaLocalLicenseService LicenseService => _licenseService;

    /// <summary>
    /// Re-raised by hand whenever IsBusy or the culture changes, because nothing notifies it
    /// automatically.
    /// </summary>
    public string SignInText => IsBusy ? _languageService["SigningIn"] : _languageService["SignIn"];

    public void SetLocalizedNotice(string resourceKey)
    {
        _noticeMessageKey = resourceKey;
        NoticeMessage = _languageService[resourceKey];
    }

    public void ClearNotice()
    {
        _noticeMessageKey = null;
        NoticeMessage = string.Empty;
    }

    /// <summary>
    /// A null selection leaves whatever user name was typed.
    /// </summary>
    partial void OnSelectedUserChanged(LocalLoginUserOption? value)
    {
        if (value is not null)
        {
            UserName = value.UserName;
        }
    }

    [RelayCommand]
    private void ForgotPassword()
    {
        RecoveryWindowRequested?.Invoke(true);
    }

    [RelayCommand]
    private void HaveRecoveryCode()
    {
        RecoveryWindowRequested?.Invoke(false);
    }

    private bool CanSignIn() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        // Clears the previous error and notice before the call, so a stale message never sits
        // beside a new result.
        IsBusy = true;
        _lastSignInErrorKey = null;
        ErrorMessage = string.Empty;
        ClearNotice();
        OnPropertyChanged(nameof(SignInText));

        try
        {
            var result = await _authService.SignInAsync(UserName, Password);
            if (!result.Succeeded || result.User is null)
            {
                // Falls back to InvalidCredentials when the service gives no key, including when
                // it reports success with no user.
                _lastSignInErrorKey = result.ErrorKey ?? "InvalidCredentials";
                ErrorMessage = _languageService[_lastSignInErrorKey];
                SignInFailed?.Invoke();
                return;
            }

            // When the user must change their password, login is blocked if no host is set or if
            // the host returns false. The password is cleared and the callback is not reached.
            if (result.User.MustChangePassword && (MandatoryPasswordChangeHost is null || !await MandatoryPasswordChangeHost(result.User)))
            {
                SetLocalizedNotice("PasswordChangeRequiredBeforeLogin");
                Password = string.Empty;
                return;
            }

            // Saved before the callback so the next RefreshLocalUsersAsync preselects this user.
            await LocalLoginPreferences.SaveLastUserNameAsync(result.User.UserName);
            await _onLoginSucceeded(result.User);
        }
        finally
        {
            // There is no catch, so auth exceptions propagate, but busy state and the button text
            // are still restored.
            IsBusy = false;
            OnPropertyChanged(nameof(SignInText));
        }
    }

    public async Task RequestRecoveryCodeAsync()
    {
        var admin = SelectedAdminForRecovery;
        if (admin is null)
        {
            RecoveryStatusMessage = _languageService["LocalRecoverySelectAdmin"];
            return;
        }
        // The cooldown is checked before IsBusy is set, so a blocked request only refreshes the
        // label.
        var cooldown = await _cooldown.GetStatusAsync();
        if (!cooldown.CanSend)
        {
            ApplyCooldown(cooldown);
            return;
        }

        IsBusy = true;
        RecoveryStatusMessage = _languageService["LocalRecoverySending"];
        try
        {
            var result = await _licenseService.RequestAppAdminRecoveryAsync(
                admin.UserName,
                admin.DisplayName,
                _languageService["LocalRecoveryReason"],
                _languageService.CurrentCulture);
            IsRecoveryReconnectRequired = result.Message.Contains("reconnect", StringComparison.OrdinalIgnoreCase);
            // An attempt is recorded when the request was accepted or the server sent a
            // retry-after value. Any other refusal only re-reads the current status.
            if (result.IsAccepted || result.RetryAfterSeconds is not null)
            {
                ApplyCooldown(await _cooldown.RecordAttemptAsync(result.RetryAfterSeconds));
            }
            else
            {
                ApplyCooldown(await _cooldown.GetStatusAsync());
            }
            RecoveryStatusMessage = result.IsAccepted
                ? _languageService["LocalRecoverySent"]
                : LocalizeRecoveryFailure(result.Message);
        }
        catch
        {
            RecoveryStatusMessage = _languageService["LocalRecoveryServerUnavailable"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task AccountReconnectedForRecoveryAsync()
    {
        // Clears the cooldown so a new code can be requested right away after reconnecting.
        await _cooldown.ResetAsync();
        ApplyCooldown(await _cooldown.GetStatusAsync());
        IsRecoveryReconnectRequired = false;
        RecoveryStatusMessage = _languageService["LocalRecoveryAccountReconnected"];
    }

    /// <summary>
    /// Checks run in order: admin selected, six-digit code, password policy, then confirmation
    /// match. The first failure sets the status and returns false. True is returned only after both
    /// the server step and the local reset succeed.
    /// </summary>
    public async Task<bool> ApplyRecoveryAsync(string code, string newPassword, string confirmation)
    {
        var admin = SelectedAdminForRecovery;
        if (admin is null)
        {
            RecoveryStatusMessage = _languageService["LocalRecoverySelectAdmin"];
            return false;
        }
        // Non-digits are dropped, so "12 34-56" becomes "123456" and passes, while "12345" fails
        // the length check.
        var digitsOnlyCode = new string((code ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digitsOnlyCode.Length != 6)
        {
            RecoveryStatusMessage = _languageService["LocalRecoveryCodeRequired"];
            return false;
        }
        if (!PribeVo.Core.Security.PasswordPolicy.IsAcceptable(newPassword))
        {
            RecoveryStatusMessage = _languageService["LocalRecoveryPasswordShort"];
            return false;
        }
        if (!string.Equals(newPassword, confirmation, StringComparison.Ordinal))
        {
            RecoveryStatusMessage = _languageService["LocalRecoveryPasswordMismatch"];
            return false;
        }

        IsBusy = true;
        RecoveryStatusMessage = _languageService["LocalRecoveryApplying"];
        try
        {
            var response = await _licenseService.ApplyAppAdminRecoveryAsync(admin.UserName, digitsOnlyCode);
            if (!response.IsApplied)
            {
                RecoveryStatusMessage = LocalizeRecoveryFailure(response.Message);
                return false;
            }

            // The server has already applied the code by this point. A failed local reset still
            // returns false with a generic failure message.
            var resetOk = await _authService.ResetPasswordByUserNameAsync(admin.UserName, newPassword);
            if (!resetOk)
            {
                RecoveryStatusMessage = _languageService["LocalRecoveryFailed"];
                return false;
            }

            // On success the cooldown is cleared and the admin's name is put in the sign-in box
            // with an empty password.
            await _cooldown.ResetAsync();
            ApplyCooldown(await _cooldown.GetStatusAsync());
            UserName = admin.UserName;
            Password = string.Empty;
            SetLocalizedNotice("LocalRecoveryApplied");
            return true;
        }
        catch
        {
            RecoveryStatusMessage = _languageService["LocalRecoveryServerUnavailable"];
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task RefreshLocalUsersAsync()
    {
        // The query runs on the calling thread; only the collection updates below are marshalled
        // to the UI dispatcher.
        await using var db = _dbFactory.CreateDbContext();
        // Ordered by role, then full name, then user name, so the list order is stable across
        // reloads.
        var users = await db.Users
            .AsNoTracking()
            .Where(u => u.IsActive)
            .OrderBy(u => u.Role)
            .ThenBy(u => u.FullName)
            .ThenBy(u => u.UserName)
            .ToListAsync();
        var lastUserName = await LocalLoginPreferences.ReadLastUserNameAsync();

        await InvokeOnDispatcherAsync(System.Windows.Application.Current?.Dispatcher, () =>
        {
            // Preference order: current selection, then the saved last user name, then the typed
            // UserName.
            var preferredUserName = SelectedUser?.UserName;
            if (string.IsNullOrWhiteSpace(preferredUserName))
            {
                preferredUserName = lastUserName;
            }
            if (string.IsNullOrWhiteSpace(preferredUserName))
            {
                preferredUserName = UserName;
            }

            Users.Clear();
            Admins.Clear();
            foreach (var user in users)
            {
                var displayName = GetLocalizedDisplayName(user);
                Users.Add(new LocalLoginUserOption(user.UserName, displayName, user.Role));
                if (user.Role == Role.Admin)
                {
                    Admins.Add(new LocalAdminOption(user.UserName, displayName));
                }
            }

            HasUsers = Users.Count > 0;
            // Falls back to the first user. With no active users the selection is null and
            // HasUsers is false.
            SelectedUser = Users.FirstOrDefault(user => user.UserName.Equals(preferredUserName, StringComparison.OrdinalIgnoreCase))
                ?? Users.FirstOrDefault();
            // Setting SelectedUser just above updates UserName, so the recovery admin defaults to
            // the selected user when that user is an admin, otherwise to the first admin.
            SelectedAdminForRecovery = Admins.FirstOrDefault(a => a.UserName.Equals(UserName, StringComparison.OrdinalIgnoreCase))
                ?? Admins.FirstOrDefault();
        });
    }

    /// <summary>
    /// Runs the action inline when there is no dispatcher or when already on its thread, returning
    /// a completed task. Otherwise it queues the action at DataBind priority and returns a task
    /// that finishes after it runs.
    /// </summary>
    internal static Task InvokeOnDispatcherAsync(Dispatcher? dispatcher, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action, DispatcherPriority.DataBind).Task;
    }

    /// <summary>
    /// A blank full name falls back to the user name. Two fixed placeholder names are replaced by
    /// the localized NewEmployee text, so they follow the current culture.
    /// </summary>
    private string GetLocalizedDisplayName(User user)
    {
        if (string.IsNullOrWhiteSpace(user.FullName))
        {
            return user.UserName;
        }

        var fullName = user.FullName.Trim();
        return fullName is "Nouvel employe" or "موظف جديد"
            ? _languageService["NewEmployee"]
            : fullName;
    }

    private async Task RefreshCooldownAsync() => ApplyCooldown(await _cooldown.GetStatusAsync());

    /// <summary>
    /// Sets the send flag and the countdown label together, and keeps the timer running only while
    /// sending is blocked. IsEnabled is checked first so repeated calls do not restart the timer.
    /// </summary>
    private void ApplyCooldown(AdminRecoveryCooldownStatus status)
    {
        CanSendRecoveryCode = status.CanSend;
        RecoveryCooldownLabel = status.CanSend ? string.Empty : string.Format(_languageService["LocalRecoveryCooldown"], FormatDuration(status.SecondsRemaining));
        if (status.CanSend)
        {
            _cooldownTimer.Stop();
        }
        else if (!_cooldownTimer.IsEnabled)
        {
            _cooldownTimer.Start();
        }
    }

    /// <summary>
    /// Under a minute gives "45s". Otherwise it gives zero-padded minutes and seconds, for example
    /// 125 gives "02:05" and 3725 gives "62:05", with no hours part.
    /// </summary>
    private static string FormatDuration(int seconds) => seconds < 60
        ? $"{seconds}s"
        : $"{seconds / 60:D2}:{seconds % 60:D2}";

    /// <summary>
    /// The first matching substring wins, in the order listed. "Invalid or expired code" maps to
    /// LocalRecoveryExpired because "expired" is checked first. Unmatched messages are shown as
    /// server unavailable.
    /// </summary>
    private string LocalizeRecoveryFailure(string message)
    {
        if (message.Contains("expired", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryExpired"];
        if (message.Contains("invalid", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryInvalidCode"];
        if (message.Contains("different", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryDifferentAdmin"];
        if (message.Contains("email", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryEmailFailed"];
        if (message.Contains("license", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryLicenseRequired"];
        if (message.Contains("reconnect", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryReconnectRequired"];
        if (message.Contains("too many", StringComparison.OrdinalIgnoreCase)) return _languageService["LocalRecoveryTooMany"];
        return _languageService["LocalRecoveryServerUnavailable"];
    }
}
