using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using PribeVo.App.Services;
using PribeVo.App.Services.Ocr;
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Data.Mobile;
using Wellalia.Licensing;

namespace PribeVo.App.ViewModels;

/// <summary>
/// The shell's core: what the constructor assigns, the permission flags, navigation, the timers'
/// handlers, the display scale and the backup catalogues the other parts call.
/// </summary>
public sealed partial class ShellViewModel
{
    public const string DashboardModuleKey = "dashboard";

    /// <summary>
    /// The fixed display sizes, smallest first, with their label; "auto" follows the screen.
    /// </summary>
    private static readonly (string Mode, string LabelKey)[] DisplayScaleModes =
    [
        ("85", "DisplayScaleVeryCompact"), ("90", "DisplayScaleCompact"), ("100", "DisplayScaleStandard"),
        ("110", "DisplayScaleComfortable"), ("125", "DisplayScaleLarge")
    ];

    private readonly IAuthService _authService;
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly WellaliaLocalLicenseService _licenseService;
    private readonly ILicenseAccessStateUpdater _licenseAccessState;
    private readonly IUserAccessStateUpdater _userAccessState;
    private readonly Action _onLogout;
    private readonly OperationAuthorizationGate _authorizationGate;
    private readonly CurrentUserAccessRefreshService _currentUserAccessRefreshService;
    private readonly PribeVoCloudBackupService _cloudBackupService;
    private readonly PribeVoOperationalSnapshotPublisher _operationalSnapshotPublisher;
    private readonly PribeVoMobileContactInboxService _mobileContactInbox;
    private readonly DispatcherTimer _licenseExpiryTimer;
    private readonly DispatcherTimer _licenseHeartbeatTimer;
    private readonly DispatcherTimer _accessRefreshTimer;
    private readonly ModuleItemViewModel[] _allModules;
    private WellaliaReleaseManifest? _availableLicenseUpdate;
    private bool _canRestoreCloudBackup;
    private bool _isLoadingAutoBackupSettings;
    private bool _isLoadingDisplayScale;
    private bool _isLoadingMobileReadSyncPreference;
    private bool _isLoadingOcrProcessingMode;
    private bool _isLoadingSchoolInfo;
    private bool _isLoadingWhatsAppTemplates;
    private MobileOperationalSyncState _mobileReadSyncState;
    private PhoneManagementRefreshState _phoneManagementRefreshState;
    private bool _usePublicSocialLinksPreview;
    private bool _disposed;

    public event EventHandler<TemporaryCredentialIssuedEventArgs>? TemporaryCredentialIssued;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private MobileOperationalSyncState mobileTransferSyncState;

    /// <summary>
    /// The UI thread's dispatcher, taken when the shell is built there; background callbacks come
    /// back through it before touching bound state.
    /// </summary>
    private Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

    internal PribeVoMobileDocumentCaptureService MobileDocumentCaptureService { get; }

    internal PribeVoMobileCompanionService MobileCompanionService { get; }

    internal PribeVoMobileTeamAccessService MobileTeamAccessService { get; }

    public PribeVoCommunicationTemplateService CommunicationTemplateService { get; }

    public bool CanManagePayments => EffectivePermissions.CanManagePayments;
    public bool CanManageExpenses => EffectivePermissions.CanManageExpenses;
    public bool CanDeleteRecords => EffectivePermissions.CanDeleteRecords;
    public bool CanManageBackups => EffectivePermissions.CanManageBackups;
    public bool CanViewBackups => EffectivePermissions.CanViewBackups;
    public bool CanViewAuditLog => EffectivePermissions.CanViewAuditLog;
    public bool CanManageAdministration => EffectivePermissions.CanManageAdministration;
    public bool CanExportRecords => EffectivePermissions.CanExportRecords;
    public bool CanSyncMobileReadData => MobileReadSyncEnabled && CanAccessApplication;

    /// <summary>
    /// Settings, preferences and logs sit beside the database in %LOCALAPPDATA%\PribeVo.
    /// </summary>
    private static string SettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo");

    private static string DefaultAutoBackupFolder => AutomaticBackupCoordinator.DefaultBackupFolder;
    private static string AutoBackupEnabledSettingPath => Path.Combine(SettingsDirectory, "auto-backup-enabled.txt");
    private static string AutoBackupFolderSettingPath => Path.Combine(SettingsDirectory, "auto-backup-folder.txt");
    private static string AutoBackupRetentionSettingPath => Path.Combine(SettingsDirectory, "auto-backup-retention.txt");
    private static string LastAutoBackupSettingPath => Path.Combine(SettingsDirectory, "last-auto-backup.txt");
    private static string AutoBackupDefaultMigrationPath => Path.Combine(SettingsDirectory, "auto-backup-default.done");
    private static string UrgentAlertPopupSettingPath => Path.Combine(SettingsDirectory, "urgent-alert-popup.txt");
    private static string UrgentAlertIntervalSettingPath => Path.Combine(SettingsDirectory, "urgent-alert-interval-minutes.txt");
    private static string SchoolInfoSettingPath => Path.Combine(SettingsDirectory, "school-info.json");
    private static string SchoolLogoFilePath => Path.Combine(SettingsDirectory, "school-logo.png");
    private static string CrashLogPath => Path.Combine(SettingsDirectory, "logs", "crash.log");

    /// <summary>
    /// The settings a local backup carries in its .settings.zip, the same set a cloud backup keeps.
    /// </summary>
    private static readonly string[] PortableBackupSettingFiles =
        ["school-info.json", "school-logo.png", "whatsapp-templates.json", "language.txt", "urgent-alert-popup.txt", "urgent-alert-interval-minutes.txt"];

    private string DatabasePath => _dbContextFactory.DatabasePath;
    private string LicensePath => _licenseService.LicensePath;

    public string LicenseKey => LicenseKeyText;
    public string LicenseMachineCode => _licenseService.MachineCode;
    public string LicenseStatusTitle => LicenseStatusText;

    /// <summary>
    /// The accent is a hex colour; anything else (a theme name) falls back to the neutral grey.
    /// </summary>
    public Brush LicenseStatusBrush
    {
        get
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(LicenseStatusAccent));
            }
            catch (FormatException)
            {
                return new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
            }
        }
    }

    public string AppVersion => _licenseService.AppVersion;
    public string AboutLicenseStatusTitle => LicenseStatusText;

    /// <summary>
    /// Follows the accent RefreshLicenseCoreAsync sets: green active, amber read-only, red otherwise.
    /// </summary>
    public PackIconKind AboutLicenseStatusIcon => LicenseStatusAccent switch
    {
        "#2D6A4F" => PackIconKind.ShieldCheck,
        "#C28A2E" => PackIconKind.AlertOutline,
        _ => PackIconKind.AlertCircleOutline
    };

    public string AboutProductWebsiteUrl => PribeVoLicenseServiceFactory.ProductionActivationEndpoint.ToString();
    public string AboutBuildDateText => GetAssemblyBuildDateText();
    public string AboutRuntimeText => RuntimeInformation.FrameworkDescription;
    public string AboutArchitectureText => RuntimeInformation.ProcessArchitecture.ToString();
    public string AboutOperatingSystemText => RuntimeInformation.OSDescription;
    public string AboutInstallationPath => TrimTrailingSeparator(AppContext.BaseDirectory);
    public string AboutDataFolder => SettingsDirectory;
    public string AboutLogsFolder => Path.GetDirectoryName(CrashLogPath)!;
    public string DocumentAiDownloadUrl => DocumentAiComponentInstaller.Published.Url.ToString();

    public string LastAutoBackupText => LastAutoBackupAt is { } last
        ? last.ToString("dd/MM/yyyy HH:mm")
        : Language["NoAutoBackupYet"];

    public int ActiveUserAccountCount => UserAccounts.Count(user => user.IsActive);
    public int InactiveUserAccountCount => UserAccounts.Count(user => !user.IsActive);
    public int AdministratorAccountCount => UserAccounts.Count(user => user.Role == Role.Admin);

    /// <summary>
    /// Every device the selected account has had, revoked ones included.
    /// </summary>
    public int SelectedPhoneDisplayCount => SelectedPhoneTotalCount + SelectedPhoneHistoryCount;
    public bool HasSelectedPhoneDevices => SelectedPhoneDisplayCount > 0;

    public void NavigateTo(string moduleKey)
    {
        // Only the modules this account may see are in Modules, so any other key is refused and
        // the current module stays.
        var module = Modules.FirstOrDefault(candidate =>
            string.Equals(candidate.Key, moduleKey, StringComparison.OrdinalIgnoreCase));
        if (module is not null)
        {
            SelectedModule = module;
        }
    }

    public Task OpenAlertItemAsync(DashboardAlertItem item) => OpenDashboardAlertAsync(item);

    partial void OnSelectedModuleChanged(ModuleItemViewModel value)
    {
        ApplySelectedModuleState();
        _ = EnsureModuleLoadedAsync(value.Key);
        // These work areas have no module loader; they refresh each time they are opened.
        if (value.Key == "backups")
        {
            _ = RefreshBackupWorkspaceAsync();
        }
        else if (value.Key == "paidextensions")
        {
            _ = RefreshPaidExtensionsAsync();
        }
    }

    private bool IsModuleVisible(ModuleItemViewModel module) => module.IsVisibleFor(CurrentUser);

    /// <summary>
    /// Brings the side list in line with the rights after a change. A module that is no longer
    /// visible first gives way to the first visible one, so the selection never points outside
    /// the list.
    /// </summary>
    private void RefreshVisibleModules()
    {
        var visible = _allModules.Where(IsModuleVisible).ToList();
        if (!visible.Contains(SelectedModule))
        {
            SelectedModule = visible[0];
        }

        foreach (var module in Modules.Except(visible).ToList())
        {
            Modules.Remove(module);
        }

        for (var index = 0; index < visible.Count; index++)
        {
            if (index >= Modules.Count || Modules[index] != visible[index])
            {
                Modules.Insert(index, visible[index]);
            }
        }
    }

    internal void DemandOperation(AppOperation operation) => _authorizationGate.Demand(operation);

    /// <summary>
    /// Like DemandOperation, but a refusal is shown in the status line (the licence's reason when
    /// only the read-only licence stands in the way) and returned as false.
    /// </summary>
    private bool TryDemandOperation(AppOperation operation)
    {
        try
        {
            _authorizationGate.Demand(operation);
            return true;
        }
        catch (LicenseReadOnlyException exception)
        {
            StatusMessage = exception.Message;
            return false;
        }
        catch (DataPermissionException)
        {
            StatusMessage = Language["PermissionDenied"];
            return false;
        }
    }

    private bool HasAccess(AppOperation operation) => _authorizationGate.Can(operation);

    /// <summary>
    /// Administration pages may be read by an active administrator even under a read-only licence.
    /// </summary>
    private bool TryDemandAdministratorReadAccess() => IsAdmin && CanAccessApplication;

    private void NotifyEffectivePermissionProperties()
    {
        foreach (var name in new[]
                 {
                     nameof(IsAdmin), nameof(CanAccessApplication), nameof(CanEditRecords), nameof(CanViewBackups),
                     nameof(CanExportRecords), nameof(CanDeleteRecords), nameof(CanManageBackups), nameof(CanManagePayments),
                     nameof(CanManageExpenses), nameof(CanManageAdministration), nameof(CanViewAuditLog),
                     nameof(CanSyncMobileReadData), nameof(CanManageSelectedUserMobileAccess)
                 })
        {
            OnPropertyChanged(name);
        }

        Dashboard.SetFinancialAccess(CanManagePayments);
        foreach (var command in new IRelayCommand[]
                 {
                     BackupDatabaseCommand, RestoreDatabaseCommand, CheckDatabaseHealthCommand, CreateLocalBackupCommand,
                     RestoreSelectedLocalBackupCommand, DeleteSelectedLocalBackupCommand, CreateCloudBackupCommand,
                     RestoreCloudBackupCommand, DeleteCloudBackupCommand, ImportCloudRecoveryPackageCommand,
                     AddUserAccountCommand, SaveSelectedUserPermissionsCommand, ResetSelectedUserPasswordCommand,
                     DeleteUserAccountCommand, SyncMobileReadDataCommand
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }

    private void RefreshRoleOptions() => RoleOptions.RefreshLabels(Language);

    private void OnLicenseAccessChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnLicenseAccessChanged(sender, e));
            return;
        }

        NotifyEffectivePermissionProperties();
        RefreshVisibleModules();
    }

    /// <summary>
    /// A licence whose expiry passes while the App runs turns read-only without waiting for a check.
    /// </summary>
    private void OnLicenseExpiryTimerTick(object? sender, EventArgs e) => _licenseAccessState.RefreshExpiration();

    private void OnLicenseHeartbeatTimerTick(object? sender, EventArgs e) => _ = RefreshLicenseCoreAsync(forceOnlineCheck: true);

    private void OnAccessRefreshTimerTick(object? sender, EventArgs e) => _ = RefreshCurrentUserAccessAsync();

    /// <summary>
    /// Coming back to the window re-reads the account's rights at once, unless the timer has just
    /// done so.
    /// </summary>
    private void OnApplicationActivated(object? sender, EventArgs e)
    {
        _licenseAccessState.RefreshExpiration();
        if (DateTime.UtcNow - _lastAccessRefreshUtc >= _accessRefreshTimer.Interval)
        {
            _ = RefreshCurrentUserAccessAsync();
        }
    }

    /// <summary>
    /// Reads the signed-in account back from the database: a changed role or right takes effect in
    /// the open session, and a deleted or deactivated account is signed out.
    /// </summary>
    private async Task RefreshCurrentUserAccessAsync()
    {
        if (_disposed || !await _accessRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var result = await _currentUserAccessRefreshService.RefreshAsync(CurrentUser);
            _lastAccessRefreshUtc = DateTime.UtcNow;
            if (result == CurrentUserAccessRefreshResult.MissingOrInactive)
            {
                Logout();
                return;
            }

            if (result == CurrentUserAccessRefreshResult.Changed)
            {
                AppPermissionService.SetCurrentUser(CurrentUser);
                OnPropertyChanged(nameof(CurrentUser));
                OnPropertyChanged(nameof(RoleLabel));
                NotifyEffectivePermissionProperties();
                RefreshVisibleModules();
                _operationalSnapshotPublisher.Schedule();
            }
        }
        catch
        {
            // The database may be busy (a restore, a backup); the next tick tries again.
        }
        finally
        {
            _accessRefreshGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _licenseExpiryTimer.Stop();
        _licenseHeartbeatTimer.Stop();
        _accessRefreshTimer.Stop();
        _licenseAccessState.Changed -= OnLicenseAccessChanged;
        if (Application.Current is { } application)
        {
            application.Activated -= OnApplicationActivated;
        }

        _operationalSnapshotPublisher.Dispose();
        _mobileContactInbox.Dispose();
        MobileDocumentCaptureService.Dispose();
    }

    private Services.Pdf.SchoolInfo CreateSchoolInfo() => new()
    {
        Name = SchoolName,
        NameAr = SchoolNameAr,
        SubTitle = SchoolSubTitle,
        SubTitleAr = SchoolSubTitleAr,
        AddressLine1 = SchoolAddressLine1,
        AddressLine2 = SchoolAddressLine2,
        AddressAr = SchoolAddressAr,
        Phone = SchoolPhone,
        Mobile = SchoolMobile,
        Email = SchoolEmail,
        AgreementNumber = SchoolAgreementNumber,
        TaxNumber = SchoolTaxNumber,
        Rib = SchoolRib,
        Director = SchoolDirector,
        LogoPath = SchoolLogoPath
    };

    /// <summary>
    /// The phones show the school's name and its town (the second address line).
    /// </summary>
    private MobileSchoolSnapshot CreateMobileSchoolSnapshot() => new(SchoolName, SchoolAddressLine2);

    /// <summary>
    /// Called by the snapshot publisher, possibly from a background thread.
    /// </summary>
    private void UpdateMobileReadSyncState(MobileOperationalSyncState state)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateMobileReadSyncState(state));
            return;
        }

        _mobileReadSyncState = state;
        MobileTransferSyncState = state;
        MobileReadSyncStatus = Language["MobileReadSync" + state];
    }

    private void RefreshOcrStatus()
    {
        var status = DocumentAiLocalOcrEnhancer.GetStatus();
        IsDocumentAiInstalled = status.IsInstalled;
        DocumentAiStatusText = Language[status.IsInstalled ? "DocumentAiInstalled" : "DocumentAiNotInstalled"];
    }

    private string ToOcrProcessingModeDisplay(OcrProcessingMode mode) => Language["OcrMode" + mode];

    private void InitializeDisplayScale()
    {
        _isLoadingDisplayScale = true;
        try
        {
            RebuildDisplayScaleOptions();
            var mode = DisplayScalePreferenceService.Load(CurrentUser.Id);
            SelectedDisplayScaleOption = DisplayScaleOptions.FirstOrDefault(option => option.Value == mode);
            ApplyDisplayScale(mode, showMessage: false);
        }
        finally
        {
            _isLoadingDisplayScale = false;
        }
    }

    /// <summary>
    /// Rebuilt on a language change; the chosen size is kept.
    /// </summary>
    private void RebuildDisplayScaleOptions()
    {
        var selected = SelectedDisplayScaleOption?.Value;
        var wasLoading = _isLoadingDisplayScale;
        _isLoadingDisplayScale = true;
        DisplayScaleOptions.Clear();
        DisplayScaleOptions.Add(new ChoiceOption(DisplayScalePreferenceService.AutomaticMode, Language["DisplayScaleAuto"]));
        foreach (var (mode, labelKey) in DisplayScaleModes)
        {
            DisplayScaleOptions.Add(new ChoiceOption(mode, Language[labelKey]));
        }

        SelectedDisplayScaleOption = DisplayScaleOptions.FirstOrDefault(option => option.Value == selected);
        _isLoadingDisplayScale = wasLoading;
    }

    private void ApplyDisplayScale(string mode, bool showMessage)
    {
        if (!DisplayScalePreferenceService.IsSupported(mode))
        {
            return;
        }

        EffectiveDisplayScale = mode == DisplayScalePreferenceService.AutomaticMode
            ? AutomaticDisplayScale()
            : int.Parse(mode) / 100d;
        if (_isLoadingDisplayScale)
        {
            return;
        }

        DisplayScalePreferenceService.Save(CurrentUser.Id, mode);
        if (showMessage)
        {
            StatusMessage = string.Format(Language["DisplayScaleApplied"], Math.Round(EffectiveDisplayScale * 100));
        }
    }

    /// <summary>
    /// The layout is drawn for a 1366-pixel-wide work area: a narrower screen shrinks it, down to
    /// 85 %; a wider one keeps 100 %.
    /// </summary>
    private static double AutomaticDisplayScale() =>
        Math.Clamp(SystemParameters.WorkArea.Width / 1366d, 0.85, 1.0);

    public void RefreshAutomaticDisplayScale()
    {
        if (SelectedDisplayScaleOption?.Value is null or DisplayScalePreferenceService.AutomaticMode)
        {
            EffectiveDisplayScale = AutomaticDisplayScale();
        }
    }

    public void IncreaseDisplayScale() =>
        SelectDisplayScale(DisplayScaleModes.Select(size => size.Mode).FirstOrDefault(mode => int.Parse(mode) / 100d > EffectiveDisplayScale + 0.001));

    public void DecreaseDisplayScale() =>
        SelectDisplayScale(DisplayScaleModes.Select(size => size.Mode).LastOrDefault(mode => int.Parse(mode) / 100d < EffectiveDisplayScale - 0.001));

    public void ResetDisplayScale() => SelectDisplayScale(DisplayScalePreferenceService.AutomaticMode);

    /// <summary>
    /// Past the largest or smallest size nothing changes.
    /// </summary>
    private void SelectDisplayScale(string? mode)
    {
        if (mode is not null)
        {
            SelectedDisplayScaleOption = DisplayScaleOptions.First(option => option.Value == mode);
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddUserAccount))]
    private Task AddUserAccountAsync()
    {
        DemandOperation(AppOperation.ManageAdministration);
        return CreateStaffAccountAsync();
    }
}
