/*
 * Drives the shell's module navigation, its license and update panel, and its About and support
 * tools. When a module is opened, its load task is cached in _moduleLoadTasks, so repeated
 * requests share one load; a failed load is evicted so the next request retries. A license refresh
 * runs through _licenseRefreshGate, one refresh at a time. It turns the service's validation
 * result into read-only state, status texts and cloud-backup entitlement flags, and the update
 * check and the support commands read those values afterwards. Commands that touch files or
 * external processes check permissions before acting, and again after each modal dialog or
 * download.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PribeVo.App.Services;
using PribeVo.Core.Licensing;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using Microsoft.Extensions.Logging.Abstractions;
using System.Windows;
using Wellalia.Licensing;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// Runs the "new" command that fits CurrentModuleKey. The dashboard, action center, students
    /// and dossiers modules all map to creating a student. Returns false when the module has no
    /// such command or the command can't run now, and true only after the command has completed.
    /// </summary>
    public async Task<bool> ExecuteContextNewAsync()
    {
        switch (CurrentModuleKey)
        {
            case "dashboard":
            case "actioncenter":
            case "students":
            case "dossiers":
                if (!NewStudentCommand.CanExecute(null))
                {
                    return false;
                }

                await NewStudentCommand.ExecuteAsync(null);
                return true;

            case "instructors":
                if (!Instructors.NewCommand.CanExecute(null))
                {
                    return false;
                }

                await Instructors.NewCommand.ExecuteAsync(null);
                return true;

            case "lessons":
                if (!NewLessonCommand.CanExecute(null))
                {
                    return false;
                }

                await NewLessonCommand.ExecuteAsync(null);
                return true;

            case "payments":
                if (!NewPaymentCommand.CanExecute(null))
                {
                    return false;
                }

                await NewPaymentCommand.ExecuteAsync(null);
                return true;

            case "expenses":
                if (!NewExpenseCommand.CanExecute(null))
                {
                    return false;
                }

                await NewExpenseCommand.ExecuteAsync(null);
                return true;

            case "exams":
                if (!NewExamCommand.CanExecute(null))
                {
                    return false;
                }

                await NewExamCommand.ExecuteAsync(null);
                return true;

            case "vehicles":
                if (!Vehicles.NewCommand.CanExecute(null))
                {
                    return false;
                }

                await Vehicles.NewCommand.ExecuteAsync(null);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// License, paid extensions and backups have their own refresh methods and don't use the load
    /// cache. Any other module has its cached task removed first, so EnsureModuleLoadedAsync starts
    /// a new load instead of returning the finished one.
    /// </summary>
    public async Task RefreshCurrentModuleAsync()
    {
        var moduleKey = CurrentModuleKey;
        switch (moduleKey)
        {
            case "license":
                await RefreshLicenseAsync();
                return;
            case "paidextensions":
                await RefreshPaidExtensionsAsync();
                return;
            case "backups":
                await RefreshBackupWorkspaceAsync();
                return;
        }

        _moduleLoadTasks.Remove(moduleKey);
        await EnsureModuleLoadedAsync(moduleKey);
    }

    [RelayCommand]
    private void SelectModule(ModuleItemViewModel module)
    {
        NavigateTo(module.Key);
    }

    /// <summary>
    /// Returns the same task to every caller while a load for that key is cached, so concurrent
    /// navigations share one load. Modules the user may not see resolve at once and are not cached.
    /// </summary>
    private Task EnsureModuleLoadedAsync(string moduleKey)
    {
        if (!CanViewModule(moduleKey))
        {
            return Task.CompletedTask;
        }

        if (_moduleLoadTasks.TryGetValue(moduleKey, out var existingLoad))
        {
            return existingLoad;
        }

        var load = LoadModuleSafelyAsync(moduleKey);
        _moduleLoadTasks[moduleKey] = load;
        return load;
    }

    /// <summary>
    /// Matches the key against _allModules without regard to case; an unknown key counts as not
    /// viewable.
    /// </summary>
    private bool CanViewModule(string moduleKey)
    {
        var module = _allModules.FirstOrDefault(candidate =>
            string.Equals(candidate.Key, moduleKey, StringComparison.OrdinalIgnoreCase));

        return module is not null && IsModuleVisible(module);
    }

    /// <summary>
    /// Task.Yield hands control back before any loading work runs, so EnsureModuleLoadedAsync
    /// stores this task in the dictionary first. A failure then removes that stored entry, and the
    /// next request retries; without the yield, a synchronous failure could remove the entry before
    /// it was added and leave the failed task cached.
    /// </summary>
    private async Task LoadModuleSafelyAsync(string moduleKey)
    {
        await Task.Yield();
        try
        {
            await LoadModuleCoreAsync(moduleKey);
        }
        catch
        {
            _moduleLoadTasks.Remove(moduleKey);
        }
    }

    /// <summary>
    /// Keys without a case here (license, backups and others) complete at once, with nothing to
    /// load.
    /// </summary>
    private Task LoadModuleCoreAsync(string moduleKey)
    {
        return moduleKey switch
        {
            "dashboard" => Dashboard.LoadAsync(),
            "actioncenter" => ActionCenter.LoadAsync(),
            "students" => LoadStudentsWorkspaceAsync(),
            "archives" => Archives.LoadAsync(),
            "dossiers" => Dossiers.LoadAsync(),
            "smartimport" => SmartImport.LoadAsync(),
            "instructors" => Instructors.LoadAsync(),
            "lessons" => Lessons.LoadAsync(),
            "payments" => Payments.LoadAsync(),
            "expenses" => Expenses.LoadAsync(),
            "reports" => Reports.LoadAsync(),
            "exams" => Exams.LoadAsync(),
            "practice" => Practice.LoadAsync(),
            "vehicles" => Vehicles.LoadAsync(),
            "permits" => PermitTypes.LoadAsync(),
            "contactrecords" => ContactRecords.LoadAsync(),
            "auditlogs" => AuditLogs.EnsureLoadedAsync(),
            "permissions" => LoadUserAccountsAsync(),
            "phones" => RefreshPhoneManagementAsync(),
            _ => Task.CompletedTask
        };
    }

    /// <summary>
    /// Runs in sequence: the permit types finish loading before the student load starts.
    /// </summary>
    private async Task LoadStudentsWorkspaceAsync()
    {
        await PermitTypes.LoadAsync();
        await Students.LoadAsync();
    }

    /// <summary>
    /// Permit types load first, and the five dependent workspaces then reload in parallel; WhenAll
    /// surfaces the first failure once all of them have finished.
    /// </summary>
    private async Task RefreshAfterSmartImportAsync()
    {
        await PermitTypes.LoadAsync();
        await Task.WhenAll(
            Students.LoadAsync(),
            Dossiers.LoadAsync(),
            Payments.LoadAsync(),
            Dashboard.LoadAsync(),
            ActionCenter.LoadAsync());
    }

    /// <summary>
    /// When called off the UI thread, the reload is marshalled to the dispatcher. InvokeAsync
    /// yields a task of a task, and Unwrap waits for the reload itself, not just for its dispatch.
    /// Without an application, or when already on the UI thread, it reloads directly.
    /// </summary>
    private async Task RefreshContactRecordsAfterMobileImportAsync()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            await dispatcher.InvokeAsync(() => ContactRecords.ReloadFromDatabaseAsync()).Task.Unwrap();
            return;
        }

        await ContactRecords.ReloadFromDatabaseAsync();
    }

    /// <summary>
    /// Only modules already in the cache are reloaded. The reload task replaces the cached entry,
    /// so a later EnsureModuleLoadedAsync awaits the reload instead of the older load.
    /// </summary>
    private void ReloadModuleIfLoaded(string moduleKey, Func<Task> reload)
    {
        if (!_moduleLoadTasks.ContainsKey(moduleKey))
        {
            return;
        }

        var reloadTask = ReloadModuleAsync(moduleKey, reload);
        _moduleLoadTasks[moduleKey] = reloadTask;
    }

    /// <summary>
    /// A failed reload evicts the module's entry, the same way LoadModuleSafelyAsync does, so the
    /// next navigation performs a full load.
    /// </summary>
    private async Task ReloadModuleAsync(string moduleKey, Func<Task> reload)
    {
        try
        {
            await reload();
        }
        catch
        {
            _moduleLoadTasks.Remove(moduleKey);
        }
    }

    [RelayCommand]
    private Task RefreshLicenseAsync() => RefreshLicenseCoreAsync(forceOnlineCheck: true);

    /// <summary>
    /// With waitForTurn false, WaitAsync(0) fails at once if another refresh holds the gate, and
    /// this call is dropped. With waitForTurn true, the call queues for the gate. The gate is
    /// released in finally only on the paths that acquired it.
    /// </summary>
    private async Task RefreshLicenseCoreAsync(bool forceOnlineCheck, bool waitForTurn = false)
    {
        var acquired = waitForTurn
            ? await WaitForLicenseRefreshTurnAsync()
            : await _licenseRefreshGate.WaitAsync(0);

        if (!acquired)
        {
            return;
        }

        IsLicenseBusy = true;
        try
        {
            // Captured before Apply changes the state, so a change from read-only to valid can be
            // detected further down.
            var wasReadOnly = _licenseAccessState.IsReadOnly;
            var result = forceOnlineCheck
                ? await _licenseService.RefreshCurrentLicenseStatusAsync()
                : await _licenseService.ValidateCurrentLicenseAsync();
            // Counts as expired only when validation failed but a license is still present, and
            // either the message mentions "expired" or the expiry time has passed. A missing
            // license or any other failure counts as inactive instead, and that selects the
            // activation-required reason and the inactive texts.
            var isExpired = !result.IsValid
                && result.License is not null
                && (result.Message.Contains("expired", StringComparison.OrdinalIgnoreCase)
                    || result.License.ExpiresOnUtc is { } expiresOnUtc
                    && expiresOnUtc.ToUniversalTime() <= DateTime.UtcNow);
            if (result.IsValid)
            {
                _licenseAccessState.Apply(false, Language["LicenseReadOnlyReason"], result.License?.ExpiresOnUtc, result.License?.Edition ?? string.Empty);
            }
            else
            {
                _licenseAccessState.Apply(true, isExpired ? Language["LicenseReadOnlyReason"] : Language["LicenseActivationRequired"], result.License?.ExpiresOnUtc, result.License?.Edition ?? string.Empty);
            }

            LicenseStatusText = result.IsValid ? Language["LicenseActive"] : isExpired ? Language["LicenseReadOnly"] : Language["LicenseInactive"];
            LicenseStatusBadge = result.IsValid ? Language["Active"] : isExpired ? Language["ReadOnly"] : Language["Inactive"];
            // Each of the three states (valid, expired and inactive) gets its own accent color.
            LicenseStatusAccent = result.IsValid ? "#2D6A4F" : isExpired ? "#C28A2E" : "#B42318";
            // A non-empty service message is used as a key into Language; a blank message falls
            // back to a generic ok or problem text.
            LicenseStatusDetail = string.IsNullOrWhiteSpace(result.Message)
                ? result.IsValid ? Language["LicenseStatusOk"] : Language["LicenseStatusProblem"]
                : Language[result.Message];
            // An update notice already on display is kept, not overwritten by license text.
            if (!IsLicenseUpdateAvailable)
            {
                LicenseUpdateStatus = result.IsValid ? Language["ApplicationUpToDate"] : LicenseStatusDetail;
            }

            // An invalid license clears every cloud-backup entitlement and listing, so no backup
            // action stays enabled from an earlier valid state.
            if (!result.IsValid)
            {
                CloudBackupEntitlementResolved = false;
                PremiumCommunicationEntitlementResolved = false;
                MayCreateCloudBackup = false;
                _canRestoreCloudBackup = false;
                HasCloudBackupAccess = false;
                CloudBackups = [];
                SelectedCloudBackup = null;
                CloudBackupStatus = LicenseStatusDetail;
                CloudBackupEntitlementText = Language["CloudBackupVerificationUnavailable"];
                CloudBackupUsageText = Language["CloudBackupUnavailable"];
            }
            else if (wasReadOnly)
            {
                // The license has just left read-only mode, so cloud-backup initialization is
                // started again, without waiting for it.
                _ = InitializeCloudBackupAsync();
            }

            var license = result.License;
            LicenseCustomerName = license?.CustomerName ?? "-";
            // Throughout these fields, "-" stands for a missing value; the copy commands check for
            // it and skip it.
            LicenseCustomerEmail = string.IsNullOrWhiteSpace(license?.CustomerEmail) ? "-" : license.CustomerEmail;
            LicenseEdition = FormatLicenseEdition(license?.Edition, license?.ExpiresOnUtc);
            var activationKey = await _licenseService.ReadInstalledActivationKeyAsync();
            LicenseKeyText = activationKey;
            LicenseProductCode = string.IsNullOrWhiteSpace(license?.ProductCode) ? "PRIBEVO" : license.ProductCode;
            LicensePortalUser = LicenseCustomerEmail != "-" ? LicenseCustomerEmail : LicenseCustomerName;
            LicensePortalLink = BuildLicensePortalLink();
            LicenseIssuedText = license is null ? "-" : AlgeriaBusinessTime.FromUtc(license.IssuedOnUtc).ToString("dd/MM/yyyy HH:mm");
            LicenseExpiresText = license?.ExpiresOnUtc is { } expiresOn
                ? AlgeriaBusinessTime.FromUtc(expiresOn).ToString("dd/MM/yyyy HH:mm")
                : Language["LicenseNeverExpires"];
            // The policy counts as local only when the license is not OnlineManaged and
            // RequireOnlineCheck isn't true; a null flag counts as not required.
            var isOnlineManaged = string.Equals(license?.ManagementMode, "OnlineManaged", StringComparison.OrdinalIgnoreCase);
            LicenseOnlinePolicyText = !isOnlineManaged && license?.RequireOnlineCheck != true
                ? Language["LicenseOnlinePolicyLocal"]
                : Language["LicenseOnlinePolicyStrict"];
            LicenseLastCheckedText = AlgeriaBusinessTime.LocalNow.ToString("dd/MM/yyyy HH:mm");
            IsTrialLicense = license?.Edition?.Contains("trial", StringComparison.OrdinalIgnoreCase) == true;
            TrialRemainingText = BuildTrialRemainingText(license?.ExpiresOnUtc);
            // These About properties are computed from license state, so their change events are
            // raised by hand.
            OnPropertyChanged(nameof(AboutLicenseStatusTitle));
            OnPropertyChanged(nameof(AboutLicenseStatusIcon));
        }
        finally
        {
            IsLicenseBusy = false;
            _licenseRefreshGate.Release();
        }
    }

    private async Task<bool> WaitForLicenseRefreshTurnAsync()
    {
        await _licenseRefreshGate.WaitAsync();
        return true;
    }

    /// <summary>
    /// Rounds the remaining time up to whole days and clamps it at zero. For example, 1.2 days left
    /// shows 2 days, and any time after expiry shows 0, which selects the expired text. Non-trial
    /// licenses and licenses with no expiry produce an empty string.
    /// </summary>
    private string BuildTrialRemainingText(DateTime? expiresOnUtc)
    {
        if (!IsTrialLicense || expiresOnUtc is not { } expiresOn)
        {
            return string.Empty;
        }

        var remainingDays = Math.Max(0, (int)Math.Ceiling((AlgeriaBusinessTime.EnsureUtc(expiresOn) - DateTime.UtcNow).TotalDays));

        return remainingDays == 0
            ? Language["TrialExpired"]
            : string.Format(Language["TrialDaysRemaining"], remainingDays);
    }

    [RelayCommand]
    private async Task CheckLicenseUpdateAsync()
    {
        if (!TryDemandAdministratorReadAccess())
        {
            return;
        }

        await RefreshLicenseCoreAsync(forceOnlineCheck: true, waitForTurn: true);
        IsLicenseBusy = true;
        try
        {
            LicenseUpdateStatus = Language["CheckingForUpdates"];
            var result = await _licenseService.CheckForUpdateAsync("Stable");
            // A release is kept only when the service reports an update, so OpenLicenseUpdateAsync
            // has nothing to install otherwise.
            _availableLicenseUpdate = result.UpdateAvailable ? result.Release : null;
            IsLicenseUpdateAvailable = _availableLicenseUpdate is not null;
            LicenseUpdateVersion = _availableLicenseUpdate?.Version ?? string.Empty;
            LicenseUpdateStatus = result.UpdateAvailable && _availableLicenseUpdate is not null
                ? string.Format(Language["UpdateAvailableVersion"], _availableLicenseUpdate.Version)
                : Language["ApplicationUpToDate"];
            // A service message other than an "up to date" notice replaces the generic up-to-date
            // text, so problems with the check reach the user.
            if (!result.UpdateAvailable
                && !string.IsNullOrWhiteSpace(result.Message)
                && !result.Message.Contains("up to date", StringComparison.OrdinalIgnoreCase))
            {
                LicenseUpdateStatus = result.Message;
            }
        }
        finally
        {
            IsLicenseBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenLicenseUpdateAsync()
    {
        if (_availableLicenseUpdate is null || !TryDemandOperation(AppOperation.Export))
        {
            return;
        }

        if (PribeVoMessageBox.Show(
                Application.Current.MainWindow,
                string.Format(Language["InstallUpdateConfirm"], _availableLicenseUpdate.Version),
                Language["SoftwareUpdates"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }

        if (!TryDemandOperation(AppOperation.Export))
        {
            LicenseUpdateStatus = Language["PermissionDenied"];
            return;
        }

        IsLicenseBusy = true;
        try
        {
            var updateRoot = Path.Combine(SettingsDirectory, "Updates");
            Directory.CreateDirectory(updateRoot);
            // Path.GetFileName drops any directory part of the release's file name, so the
            // download stays inside the Updates folder. Without a name, one is built from the
            // version.
            var fileName = string.IsNullOrWhiteSpace(_availableLicenseUpdate.FileName)
                ? $"PribeVo-{_availableLicenseUpdate.Version}.exe"
                : Path.GetFileName(_availableLicenseUpdate.FileName);
            var destinationPath = Path.Combine(updateRoot, fileName);
            // Percentage is received times 100 divided by total, clamped to 0 to 100; for example,
            // 512 of 2048 bytes shows 25. An unknown or zero total shows the plain downloading
            // text.
            var progress = new Progress<WellaliaReleaseDownloadProgress>(value =>
                LicenseUpdateStatus = value.TotalBytes is > 0
                    ? string.Format(Language["DownloadingUpdateProgress"], Math.Clamp(value.BytesReceived * 100 / value.TotalBytes.Value, 0, 100))
                    : Language["DownloadingUpdate"]);
            // The release public key is passed in along with the target path, so the service gets
            // what it needs to check the downloaded file.
            var result = await _licenseService.DownloadUpdateAsync(
                _availableLicenseUpdate,
                destinationPath,
                progress,
                publicKeyPem: PribeVoLicenseServiceFactory.ReleasePublicKeyPem);
            LicenseUpdateStatus = result.Message;
            if (!result.IsDownloaded)
            {
                return;
            }

            if (!TryDemandOperation(AppOperation.Export))
            {
                LicenseUpdateStatus = Language["PermissionDenied"];
                return;
            }

            // The downloaded installer is started through the shell, and the application then
            // shuts down.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = result.FilePath,
                UseShellExecute = true
            });
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            LicenseUpdateStatus = exception.Message;
        }
        finally
        {
            IsLicenseBusy = false;
        }
    }

    private string BuildLicensePortalLink()
    {
        return "https://wellalia.com/user/portal";
    }

    /// <summary>
    /// Reads the camelCase "activationKey" first and falls back to the PascalCase name. A missing
    /// file, unreadable JSON, a blank value or any other failure all return "-".
    /// </summary>
    private async Task<string> ReadInstalledLicenseKeyAsync()
    {
        try
        {
            if (!File.Exists(LicensePath))
            {
                return "-";
            }

            await using var stream = File.OpenRead(LicensePath);
            using var document = await JsonDocument.ParseAsync(stream);
            if (document.RootElement.TryGetProperty("activationKey", out var activationKey)
                && !string.IsNullOrWhiteSpace(activationKey.GetString()))
            {
                return activationKey.GetString()!.Trim();
            }

            if (document.RootElement.TryGetProperty("ActivationKey", out var legacyActivationKey)
                && !string.IsNullOrWhiteSpace(legacyActivationKey.GetString()))
            {
                return legacyActivationKey.GetString()!.Trim();
            }

            return "-";
        }
        catch
        {
            return "-";
        }
    }

    [RelayCommand]
    private void CopyLicenseKey()
    {
        if (!TryDemandAdministratorReadAccess() || string.IsNullOrWhiteSpace(LicenseKeyText) || LicenseKeyText == "-")
        {
            return;
        }

        LicenseStatusDetail = ClipboardService.TrySetText(LicenseKeyText)
            ? Language["LicenseKeyCopied"]
            : Language["MachineCodeCopyFailed"];
    }

    [RelayCommand]
    private void CopyLicensePortalLink()
    {
        if (!TryDemandAdministratorReadAccess())
        {
            return;
        }

        CopyLicenseText(LicensePortalLink, Language["LicensePortalLinkCopied"]);
    }

    [RelayCommand]
    private void OpenLicensePortal()
    {
        if (!TryDemandAdministratorReadAccess() || string.IsNullOrWhiteSpace(LicensePortalLink) || LicensePortalLink == "-")
        {
            return;
        }

        OpenExternalPath(LicensePortalLink);
    }

    [RelayCommand]
    private void OpenPaidExtensionsPortal()
    {
        OpenExternalPath("https://wellalia.com/user/licences");
    }

    [RelayCommand]
    private void OpenProductWebsite()
    {
        OpenExternalPath(AboutProductWebsiteUrl);
    }

    [RelayCommand]
    private void OpenAboutSocialLink(AboutSocialLinkViewModel? socialLink)
    {
        // The link is validated again through the service before opening, and only the validated
        // URL is passed to the shell.
        if (socialLink is null
            || !PribeVoPublicSocialLinksService.TryValidateLink(
                socialLink.Platform,
                socialLink.Url,
                socialLink.DisplayOrder,
                out var validatedLink))
        {
            return;
        }

        OpenExternalPath(validatedLink.Url);
    }

    /// <summary>
    /// The preview flag is checked both before and after the fetch, so links applied for preview
    /// during the await are not overwritten. Fetch errors are swallowed, and the current links stay
    /// in place.
    /// </summary>
    private async Task RefreshPublicSocialLinksAsync()
    {
        if (_usePublicSocialLinksPreview)
        {
            return;
        }

        try
        {
            var links = await _publicSocialLinksService.RefreshAsync();
            if (_usePublicSocialLinksPreview)
            {
                return;
            }

            ApplyPublicSocialLinks(links);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the whole collection; HasAboutSocialLinks is derived from it, so its change is
    /// raised after the refill.
    /// </summary>
    private void ApplyPublicSocialLinks(IReadOnlyList<PribeVoPublicSocialLink> links)
    {
        AboutSocialLinks.Clear();
        foreach (var link in links)
        {
            AboutSocialLinks.Add(AboutSocialLinkViewModel.From(link));
        }

        OnPropertyChanged(nameof(HasAboutSocialLinks));
    }

    /// <summary>
    /// Setting the flag first makes every later network refresh a no-op, so the preview links stay
    /// in place.
    /// </summary>
    internal void ApplyPublicSocialLinksForPreview(IReadOnlyList<PribeVoPublicSocialLink> links)
    {
        _usePublicSocialLinksPreview = true;
        ApplyPublicSocialLinks(links);
    }

    [RelayCommand]
    private void OpenAboutDataFolder()
    {
        DemandOperation(AppOperation.Export);
        Directory.CreateDirectory(AboutDataFolder);
        OpenExternalPath(AboutDataFolder);
    }

    [RelayCommand]
    private void OpenAboutLogsFolder()
    {
        DemandOperation(AppOperation.Export);
        Directory.CreateDirectory(AboutLogsFolder);
        OpenExternalPath(AboutLogsFolder);
    }

    [RelayCommand]
    private async Task ExportSupportPackageAsync()
    {
        DemandOperation(AppOperation.Export);
        // The default file name carries a local timestamp, so repeated exports don't collide by
        // default.
        var dialog = new SaveFileDialog
        {
            Title = Language["AboutExportSupportPackage"],
            Filter = "Support package (*.zip)|*.zip|All files (*.*)|*.*",
            FileName = $"PribeVo-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            InitialDirectory = SettingsDirectory,
            AddExtension = true,
            DefaultExt = ".zip",
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!TryDemandOperation(AppOperation.Export))
        {
            AboutSupportStatus = Language["PermissionDenied"];
            return;
        }

        IsAboutBusy = true;
        try
        {
            // The archive is built on a thread-pool thread, so the UI stays responsive during
            // compression; failures come back through the await and are reported below.
            await Task.Run(() => CreateSupportPackage(dialog.FileName));
            AboutSupportStatus = string.Format(Language["AboutSupportPackageSaved"], dialog.FileName);
            PribeVoMessageBox.Show(AboutSupportStatus, Language["AboutExportSupportPackage"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AboutSupportStatus = Language["AboutSupportPackageFailed"];
            PribeVoMessageBox.Show(AboutSupportStatus + "\n" + exception.Message, Language["AboutExportSupportPackage"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsAboutBusy = false;
        }
    }

    [RelayCommand]
    private void CopyLicensePortalUser()
    {
        if (!TryDemandAdministratorReadAccess())
        {
            return;
        }

        CopyLicenseText(LicensePortalUser, Language["LicensePortalUserCopied"]);
    }

    [RelayCommand]
    private void CopyLicenseProductCode()
    {
        CopyLicenseText(LicenseProductCode, Language["LicenseProductCodeCopied"]);
    }

    /// <summary>
    /// Blank paths are ignored. Any failure to start the shell target is reported through
    /// LicenseStatusDetail, whatever kind of path was given.
    /// </summary>
    private void OpenExternalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch
        {
            LicenseStatusDetail = Language["LicensePortalOpenFailed"];
        }
    }

    private void CreateSupportPackage(string destinationPath)
    {
        // ZipFile.Open in Create mode fails if the file already exists, so a file the user chose
        // to overwrite is deleted first.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        using var archive = System.IO.Compression.ZipFile.Open(destinationPath, System.IO.Compression.ZipArchiveMode.Create);
        var creationTime = DateTime.Now;
        var supportInfo = new System.Text.StringBuilder()
            .AppendLine("PribeVo support package")
            .AppendLine($"Generated: {creationTime:O}")
            .AppendLine($"Product: {LicenseProductCode}")
            .AppendLine($"Version: {AppVersion}")
            .AppendLine($"Build: {AboutBuildDateText}")
            .AppendLine($"License status: {AboutLicenseStatusTitle}")
            .AppendLine($"Edition: {LicenseEdition}")
            .AppendLine($"Expires: {LicenseExpiresText}")
            .AppendLine($"Machine code: {LicenseMachineCode}")
            .AppendLine($"Runtime: {AboutRuntimeText}")
            .AppendLine($"Architecture: {AboutArchitectureText}")
            .AppendLine($"OS: {AboutOperatingSystemText}")
            .AppendLine($"Installation: {AboutInstallationPath}")
            .AppendLine($"Data folder: {AboutDataFolder}")
            .AppendLine($"Database: {DatabasePath}")
            .ToString();

        // The entry stream is closed at the end of this block. A ZipArchive in Create mode allows
        // only one open entry at a time, so the file entries added after it need this.
        using (var supportInfoStream = archive.CreateEntry("support-info.txt", System.IO.Compression.CompressionLevel.Optimal).Open())
        using (var writer = new StreamWriter(supportInfoStream, System.Text.Encoding.UTF8))
        {
            writer.Write(supportInfo);
        }

        // Optional files are included only if they exist, so a package always contains at least
        // support-info.txt.
        AddFileIfExists(archive, CrashLogPath, "logs/crash.log");
        AddFileIfExists(archive, SchoolInfoSettingPath, "settings/school-info.json");
    }

    private static void AddFileIfExists(System.IO.Compression.ZipArchive archive, string sourcePath, string entryName)
    {
        if (File.Exists(sourcePath))
        {
            archive.CreateEntryFromFile(sourcePath, entryName, System.IO.Compression.CompressionLevel.Optimal);
        }
    }

    /// <summary>
    /// Uses the assembly file's last write time as the build date. An empty or missing location
    /// returns "-".
    /// </summary>
    private static string GetAssemblyBuildDateText()
    {
        var assemblyPath = typeof(ShellViewModel).Assembly.Location;
        if (!File.Exists(assemblyPath))
        {
            return "-";
        }

        return File.GetLastWriteTime(assemblyPath).ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Strips every trailing separator of both kinds; for example, "C:\Data\\" becomes "C:\Data".
    /// </summary>
    private static string TrimTrailingSeparator(string path)
    {
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Shared by the copy commands; blank values and "-" are skipped without changing the status
    /// text.
    /// </summary>
    private void CopyLicenseText(string value, string successMessage)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "-")
        {
            return;
        }

        LicenseStatusDetail = ClipboardService.TrySetText(value)
            ? successMessage
            : Language["MachineCodeCopyFailed"];
    }

    [RelayCommand]
    private void CopyLicenseMachineCode()
    {
        if (!TryDemandAdministratorReadAccess())
        {
            return;
        }

        LicenseStatusDetail = ClipboardService.TrySetText(LicenseMachineCode)
            ? Language["MachineCodeCopied"]
            : Language["MachineCodeCopyFailed"];
    }

    [RelayCommand]
    private void Logout()
    {
        // The session is signed out before the logout callback runs.
        _authService.SignOut();
        _onLogout();
    }

    /// <summary>
    /// Disabled while a maintenance job runs, so two jobs can't overlap, and also when the user
    /// can't manage backups.
    /// </summary>
    private bool CanRunDatabaseMaintenance()
    {
        return !IsDatabaseMaintenanceBusy && CanManageBackups;
    }

    private bool CanCheckDatabaseHealth()
    {
        return !IsDatabaseMaintenanceBusy && IsAdmin;
    }

    /// <summary>
    /// Needs all three conditions, including MayCreateCloudBackup, which an invalid license resets
    /// to false.
    /// </summary>
    private bool CanCreateCloudBackup()
    {
        return !IsCloudBackupBusy && CanManageBackups && MayCreateCloudBackup;
    }
}
