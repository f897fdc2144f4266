/*
 * Follows the MainViewModel set as DataContext and, through it, the current login view model and
 * the signed-in shell, moving subscriptions whenever one of them is replaced so only the current
 * objects raise events into the window. Sign-in changes flow from OnMainViewModelPropertyChanged
 * into ObserveSession, which hooks a new shell once, drops the cached shortcut profile, switches
 * the window mode and restarts the idle clock. Input preprocessing stamps the last activity time
 * that the lock timer compares with SessionIdleLimit. The other methods open modal windows owned
 * by this window and, for global search and alerts, move the shell to the chosen record.
 */
using System.ComponentModel;
using System.Media;
using System.Windows;
using System.Windows.Input;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App;

/// <summary>
/// The window's joins to its MainViewModel: sign-in observation, the shell it shows once signed
/// in, the language, the idle lock and the shortcut and search windows.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The objects this window is subscribed to, kept so their handlers can be removed when the
    /// DataContext changes.
    /// </summary>
    private MainViewModel? _observedMain;
    private ILanguageService? _observedLanguage;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model and language are unsubscribed first so a replaced DataContext no
        // longer reaches this window.
        if (_observedMain is not null)
        {
            _observedMain.PropertyChanged -= OnMainViewModelPropertyChanged;
        }

        if (_observedLanguage is not null)
        {
            _observedLanguage.PropertyChanged -= OnLanguageChanged;
        }

        _observedMain = e.NewValue as MainViewModel;
        _observedLanguage = _observedMain?.Language;
        // With no MainViewModel the login and shell observations are ended too, leaving nothing
        // subscribed.
        if (_observedMain is null)
        {
            ObserveLogin(null);
            ObserveShell(null);
            return;
        }

        _observedMain.PropertyChanged += OnMainViewModelPropertyChanged;
        _observedLanguage!.PropertyChanged += OnLanguageChanged;
        ObserveLogin(_observedMain.Login);
        // ObserveSession runs at once so a DataContext that is already signed in shows its shell
        // without waiting for a property change.
        ObserveSession(_observedMain);
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not MainViewModel main)
        {
            return;
        }

        switch (e.PropertyName)
        {
            // A new login view model is rewired; authentication and shell changes both go to
            // ObserveSession, since either can change which shell is shown.
            case nameof(MainViewModel.Login):
                ObserveLogin(main.Login);
                break;
            case nameof(MainViewModel.IsAuthenticated):
            case nameof(MainViewModel.Shell):
                ObserveSession(main);
                break;
        }
    }

    /// <summary>
    /// Signed in: the shell is wired and observed and the window becomes the resizable workspace;
    /// signed out: the observation ends and the borderless sign-in surface comes back.
    /// </summary>
    private void ObserveSession(MainViewModel main)
    {
        // A shell is only shown while authenticated, even when the view model still holds one.
        var shell = main.IsAuthenticated ? main.Shell : null;
        // Hooks are assigned only to a shell not yet observed, so the same shell is not rewired on
        // each property change; the cached shortcut profile is dropped with the old shell.
        if (shell is not null && !ReferenceEquals(shell, _observedShell))
        {
            AssignShellHooks(shell);
            _shortcutProfile = null;
        }

        ObserveShell(shell);
        ApplyWindowMode(shell is not null);
        if (shell is not null)
        {
            SyncNavigationSelection(shell);
            // Restarts the idle clock so a new session is not locked at once for time that passed
            // before sign-in.
            _lastUserActivityUtc = DateTime.UtcNow;
        }
    }

    private void ObserveLogin(LoginViewModel? login)
    {
        // The same object as before needs no rewiring; returning here avoids detaching and
        // reattaching the same handlers.
        if (ReferenceEquals(login, _observedLogin))
        {
            return;
        }

        if (_observedLogin is not null)
        {
            _observedLogin.RecoveryWindowRequested -= OpenAdminRecoveryWindow;
            _observedLogin.SignInFailed -= OnSignInFailed;
            // The host delegate is cleared so the replaced login view model can no longer open
            // dialogs over this window.
            _observedLogin.MandatoryPasswordChangeHost = null;
        }

        _observedLogin = login;
        if (login is null)
        {
            return;
        }

        login.RecoveryWindowRequested += OpenAdminRecoveryWindow;
        login.SignInFailed += OnSignInFailed;
        // A single delegate property rather than an event, so only this window answers; it is
        // cleared when this login is replaced.
        login.MandatoryPasswordChangeHost = ChangePasswordBeforeSignInAsync;
    }

    private void OpenAdminRecoveryWindow(bool requestCodeOnOpen)
    {
        if (_observedLogin is null)
        {
            return;
        }

        // Modal and owned by this window, so the sign-in surface waits until the recovery window
        // closes.
        new AdminRecoveryWindow(_observedLogin, requestCodeOnOpen) { Owner = this }.ShowDialog();
    }

    private void OnSignInFailed() => SystemSounds.Exclamation.Play();

    /// <summary>
    /// The account must choose a new password before its session opens; false keeps it signed out.
    /// </summary>
    private async Task<bool> ChangePasswordBeforeSignInAsync(User user)
    {
        if (DataContext is not MainViewModel main)
        {
            return false;
        }

        var dialog = new PasswordChangeDialog(main.Language) { Owner = this };
        // Cancelling the dialog returns false without calling ChangePasswordAsync; otherwise the
        // result of that call decides.
        return dialog.ShowDialog() == true && await main.ChangePasswordAsync(user.Id, dialog.NewPassword);
    }

    private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        // Only keys, mouse buttons and the wheel count as activity; moving the mouse alone does
        // not keep the session open.
        if (e.StagingItem.Input is not (KeyboardEventArgs or MouseButtonEventArgs or MouseWheelEventArgs))
        {
            return;
        }

        _lastUserActivityUtc = DateTime.UtcNow;
        // The Caps Lock warning is only updated while nobody is signed in.
        if (_observedLogin is not null && DataContext is MainViewModel { IsAuthenticated: false })
        {
            _observedLogin.ShowCapsLockWarning = Keyboard.IsKeyToggled(Key.CapsLock);
        }
    }

    /// <summary>
    /// A session left idle past SessionIdleLimit is locked: signed out, with the lock notice.
    /// </summary>
    private void SessionLockTimer_Tick(object? sender, EventArgs e)
    {
        // Compares the time since the last recorded input with the limit: with a limit of 15
        // minutes and input at 10:00, a tick at 10:15 locks and one at 10:14 does not.
        if (DataContext is MainViewModel { IsAuthenticated: true } main
            && DateTime.UtcNow - _lastUserActivityUtc >= SessionIdleLimit)
        {
            main.LockSession();
        }
    }

    /// <summary>
    /// Loaded once per account and kept until the shortcut editor closes.
    /// </summary>
    private KeyboardShortcutProfile GetShortcutProfile(ShellViewModel shell)
    {
        // Read again when nothing is cached or the cached profile belongs to another account.
        if (_shortcutProfile is null || _shortcutProfileUserId != shell.CurrentUser.Id)
        {
            _shortcutProfile = KeyboardShortcutPreferenceService.Load(shell.CurrentUser.Id);
            _shortcutProfileUserId = shell.CurrentUser.Id;
        }

        return _shortcutProfile;
    }

    private void OpenKeyboardShortcuts()
    {
        if (DataContext is not MainViewModel { Shell: { } shell })
        {
            return;
        }

        new KeyboardShortcutsWindow(shell.Language, shell.CurrentUser.Id) { Owner = this }.ShowDialog();
        // Dropped after the editor closes so the next use reads whatever the editor saved.
        _shortcutProfile = null;
    }

    private void FormDisplayScaleSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Shell: { } shell })
        {
            return;
        }

        new FormDisplayScaleSettingsWindow(shell.Language, shell.CurrentUser.Id) { Owner = this }.ShowDialog();
    }

    private async void OpenGlobalSearch()
    {
        if (DataContext is not MainViewModel { Shell: { } shell })
        {
            return;
        }

        var search = new GlobalSearchWindow(shell.GlobalSearch) { Owner = this };
        // Navigates only when the dialog was confirmed with a result selected.
        if (search.ShowDialog() == true && search.SelectedResult is { } result)
        {
            await NavigateToModuleAndSelectIdAsync(shell, result.ModuleKey, result.NavigationQuery);
        }
    }

    /// <summary>
    /// Opens the module and narrows its list to the query (a registration number or a phone),
    /// selecting the first match; modules without a search only open.
    /// </summary>
    private async Task NavigateToModuleAndSelectIdAsync(ShellViewModel shell, string moduleKey, string query)
    {
        // Navigates first, then sets the module's search text and reloads so its list shows only
        // matches; archives select nothing after loading, and other module keys only navigate.
        shell.NavigateTo(moduleKey);
        switch (moduleKey)
        {
            case "students":
                shell.Students.SearchText = query;
                await shell.Students.LoadAsync();
                shell.Students.SelectedStudent = shell.Students.Students.FirstOrDefault();
                break;
            case "archives":
                shell.Archives.SearchText = query;
                await shell.Archives.LoadAsync();
                break;
            case "instructors":
                shell.Instructors.SearchText = query;
                await shell.Instructors.LoadAsync();
                shell.Instructors.SelectedInstructor = shell.Instructors.Instructors.FirstOrDefault();
                break;
            case "vehicles":
                shell.Vehicles.SearchText = query;
                await shell.Vehicles.LoadAsync();
                shell.Vehicles.SelectedVehicle = shell.Vehicles.Vehicles.FirstOrDefault();
                break;
        }

        // Runs for every module key, including those without a case above.
        SyncNavigationSelection(shell);
        ScrollSelectedAlertTargetIntoView(shell);
    }

    private async Task OpenAlertItemFromPopupAsync(ShellViewModel shell, DashboardAlertItem alert)
    {
        // Brings the window forward first, since the alert was picked from a popup.
        Activate();
        await shell.OpenAlertItemAsync(alert);
        SyncNavigationSelection(shell);
        ScrollSelectedAlertTargetIntoView(shell);
    }
}
