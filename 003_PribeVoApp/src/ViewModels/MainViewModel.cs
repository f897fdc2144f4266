/*
 * Coordinates the switch between the login screen and the signed-in shell. The constructor builds
 * a LoginViewModel whose completion callback is CompleteLogin. That callback applies the user's
 * access state and may restart the app for a pending cloud restore; otherwise it creates a
 * ShellViewModel that receives SignOut as its callback. SignOut and LockSession tear that state
 * down and build a fresh login view model, and IsAuthenticated tells which of Login or Shell is
 * current. Two records at the end shape user names for login pickers.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using Wellalia.Licensing;

namespace PribeVo.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly IAuthService _authService;
    private readonly ILanguageService _languageService;
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly WellaliaLocalLicenseService _licenseService;
    private readonly ILicenseAccessStateUpdater _licenseAccessState;
    private readonly IUserAccessStateUpdater _userAccessState;
    [ObservableProperty]
    private bool isAuthenticated;
    [ObservableProperty]
    private LoginViewModel login = null!;
    [ObservableProperty]
    private ShellViewModel? shell;

    /// <summary>
    /// Each call asks the factory for a context; the factory itself is exposed separately for
    /// callers that create their own.
    /// </summary>
    public AppDbContext CreateDbContext() => _dbContextFactory.CreateDbContext();
    public IAppDbContextFactory CreateDbContextFactory() => _dbContextFactory;

    public MainViewModel(
        IAuthService authService,
        ILanguageService languageService,
        IAppDbContextFactory dbContextFactory,
        WellaliaLocalLicenseService licenseService,
        ILicenseAccessStateUpdater licenseAccessState,
        IUserAccessStateUpdater userAccessState)
    {
        _authService = authService;
        _languageService = languageService;
        _dbContextFactory = dbContextFactory;
        _licenseService = licenseService;
        _licenseAccessState = licenseAccessState;
        _userAccessState = userAccessState;
        Login = new LoginViewModel(authService, languageService, dbContextFactory, licenseService, CompleteLogin);

        // The read-only notice is set here and again in SignOut, because each sign-out replaces
        // Login with a new instance that starts without it.
        if (_licenseAccessState.IsReadOnly)
        {
            Login.SetLocalizedNotice("LicenseReadOnlyReason");
        }

        // FlowDirection is computed, not stored, so it is re-announced on every language property
        // change in case right-to-left was flipped.
        _languageService.PropertyChanged += OnLanguageChanged;
    }

    public ILanguageService Language => _languageService;
    public Task<bool> ChangePasswordAsync(int userId, string password)
        => _authService.ChangePasswordAsync(userId, password);
    public FlowDirection FlowDirection => _languageService.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private async Task CompleteLogin(User user)
    {
        // Access state is applied first, before the restore check and before any shell exists.
        _userAccessState.Apply(user);

        var cloudBackup = new PribeVoCloudBackupService(_licenseService, _dbContextFactory);
        // A true result means a restore was applied. The running instance then starts a new copy
        // of its own executable when the path is known and shuts down without ever showing the
        // shell.
        if (await cloudBackup.ApplyPendingRestoreAfterLoginAsync(user, _licenseAccessState))
        {
            var executable = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executable))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true });
            }

            Application.Current.Shutdown();
            return;
        }

        // SignOut is passed as the shell's callback, which leads back to the login screen.
        Shell = new ShellViewModel(user, _authService, _languageService, _dbContextFactory, _licenseService, _licenseAccessState, _userAccessState, SignOut);
        IsAuthenticated = true;
    }

    [RelayCommand]
    private void SwitchLanguage(string culture) => _languageService.SwitchTo(culture);

    private void SignOut()
    {
        _authService.SignOut();
        AuditLogService.ClearCurrentUser();
        AppPermissionService.ClearCurrentUser();
        _userAccessState.Clear();
        // The old shell is disposed and then dropped, and a new login view model is built so no
        // state from the previous attempt carries over.
        Shell?.Dispose();
        Shell = null;
        Login = new LoginViewModel(_authService, _languageService, _dbContextFactory, _licenseService, CompleteLogin);

        if (_licenseAccessState.IsReadOnly)
        {
            Login.SetLocalizedNotice("LicenseReadOnlyReason");
        }

        IsAuthenticated = false;
    }

    public void LockSession()
    {
        if (!IsAuthenticated)
        {
            return;
        }

        SignOut();
        // This must come after SignOut, since SignOut replaces Login and a notice set on the old
        // instance would not be shown.
        Login.SetLocalizedNotice("SessionLocked");
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => OnPropertyChanged(nameof(FlowDirection));
}

public sealed record LocalAdminOption(string UserName, string DisplayName)
{
    /// <summary>
    /// The comparison ignores case, so ("admin", "Admin") gives "admin", while ("frontdesk", "Front
    /// Desk") gives "Front Desk — frontdesk".
    /// </summary>
    public string Label => DisplayName.Equals(UserName, StringComparison.OrdinalIgnoreCase)
        ? UserName
        : $"{DisplayName} — {UserName}";
}

public sealed record LocalLoginUserOption(string UserName, string DisplayName, Role Role)
{
    public bool IsAdmin => Role == Role.Admin;
    public bool IsUser => Role == Role.User;
    public string Initials => BuildInitials(DisplayName);

    private static string BuildInitials(string value)
    {
        // RemoveEmptyEntries leaves only non-empty parts, so the indexing below cannot fail. For
        // example, "north  wing" gives NW, "front desk team" gives FD, "desk" gives D, and a blank
        // name gives ?.
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => string.Concat(parts.Take(2).Select(static word => word[0])).ToUpperInvariant()
        };
    }
}
