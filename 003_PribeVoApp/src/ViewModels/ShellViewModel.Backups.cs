/*
 * Runs the backups page, which has two catalogues: local database copies found in the backup
 * folder and the cloud backups that the entitlement allows. Local copies are listed newest first.
 * Each one is labelled by its filename prefix and by whether the manifest beside it still
 * verifies, and creating, restoring or deleting a copy reloads the list with the selection kept by
 * path. Cloud actions go through RunCloudBackupOperationAsync, which checks the operation right,
 * marks the section busy, reports the result and refreshes the list while keeping that report.
 * RefreshCloudBackupsAsync sets the entitlement flags that the cloud commands' CanExecute checks
 * read, then re-evaluates those commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PribeVo.App.Services;
using PribeVo.Core.Security;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

/// <summary>
/// The backups page: the catalogue of local backups in the backup folder, and the cloud backups
/// the licence allows.
/// </summary>
public sealed partial class ShellViewModel
{
    private async Task RefreshBackupWorkspaceAsync()
    {
        // The two catalogues load one after the other. Both methods catch their own errors, so a
        // local failure still lets the cloud list refresh.
        await LoadLocalBackupsAsync();
        await RefreshCloudBackupsAsync();
    }

    /// <summary>
    /// Lists every pribevo-*.db in the backup folder, newest first, with its integrity read from
    /// the manifest written beside it.
    /// </summary>
    private async Task LoadLocalBackupsAsync()
    {
        LocalBackupCatalogStatus = Language["LocalBackupCatalogLoading"];
        // The folder is read once on the UI thread, so the scan below uses the setting as it was
        // when the call began.
        var folder = AutoBackupFolder;
        // The selection is remembered by full path, because the rebuilt list holds new item
        // objects.
        var selected = SelectedLocalBackup?.FullPath;
        try
        {
            // The directory scan and the manifest checks run off the UI thread. A missing folder
            // gives an empty list rather than an error.
            var items = await Task.Run(() => Directory.Exists(folder)
                ? Directory.GetFiles(folder, "pribevo-*.db")
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Select(DescribeLocalBackup)
                    .ToList()
                : []);
            LocalBackups = new ObservableCollection<LocalBackupItemViewModel>(items);
            // If the selected copy is gone, the selection becomes null.
            SelectedLocalBackup = LocalBackups.FirstOrDefault(item => item.FullPath == selected);
            // For example, three copies give LocalBackupCatalogLoaded formatted with 3.
            LocalBackupCatalogStatus = LocalBackups.Count == 0
                ? Language["LocalBackupEmpty"]
                : string.Format(Language["LocalBackupCatalogLoaded"], LocalBackups.Count);
        }
        catch
        {
            // Any failure here leaves the previous LocalBackups untouched, because they are
            // replaced only after the scan succeeds.
            LocalBackupCatalogStatus = Language["LocalBackupCatalogFailed"];
        }
    }

    private LocalBackupItemViewModel DescribeLocalBackup(FileInfo file)
    {
        // The prefix is matched ordinally and ignoring case. Any other name, including the
        // pribevo-backup- files that CreateLocalBackupAsync writes, counts as manual.
        var source = file.Name.StartsWith("pribevo-startup-", StringComparison.OrdinalIgnoreCase) ? "BackupSourceStartup"
            : file.Name.StartsWith("pribevo-exit-", StringComparison.OrdinalIgnoreCase) ? "BackupSourceExit"
            : file.Name.StartsWith("pribevo-auto-", StringComparison.OrdinalIgnoreCase) ? "BackupSourceAutomatic"
            : "BackupSourceManual";
        string integrity;
        // Without a manifest, no verification is attempted and the copy is shown as legacy.
        if (!File.Exists(LocalBackupIntegrity.ManifestPath(file.FullName)))
        {
            integrity = "BackupIntegrityLegacy";
        }
        else
        {
            try
            {
                // Any exception from the check, whether a mismatch or a read error, marks the copy
                // as damaged.
                LocalBackupIntegrity.VerifyIfPresent(file.FullName);
                integrity = "BackupIntegrityProtected";
            }
            catch
            {
                integrity = "BackupIntegrityDamaged";
            }
        }

        // The size is converted in binary steps: 5,242,880 bytes gives "5.00 MB". The last
        // argument records whether a settings archive sits beside the copy.
        return new LocalBackupItemViewModel(
            file.FullName,
            file.Name,
            file.LastWriteTime,
            $"{file.Length / 1024d / 1024d:0.00} MB",
            Language[source],
            Language[integrity],
            File.Exists(file.FullName + ".settings.zip"));
    }

    /// <summary>
    /// Restore and delete need the maintenance rights and a selected copy.
    /// </summary>
    private bool CanUseSelectedLocalBackup() => CanRunDatabaseMaintenance() && SelectedLocalBackup is not null;

    [RelayCommand(CanExecute = nameof(CanRunDatabaseMaintenance))]
    private async Task CreateLocalBackupAsync()
    {
        // The refusal goes to the maintenance status before any path is built or any work starts.
        if (!TryDemandOperation(AppOperation.Backup))
        {
            DatabaseMaintenanceStatus = Language["PermissionDenied"];
            return;
        }

        // The local timestamp goes down to the second, and the pribevo-backup- prefix makes the
        // copy list as manual.
        var backupPath = Path.Combine(AutoBackupFolder, $"pribevo-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        try
        {
            IsDatabaseMaintenanceBusy = true;
            DatabaseMaintenanceStatus = Language["BackupRunning"];
            // The copy itself runs on the thread pool.
            await Task.Run(() => BackupDatabaseTo(backupPath));
            DatabaseMaintenanceStatus = Language["BackupDone"] + ": " + backupPath;
            // The audit entry is written only after the copy has completed, and it names the file
            // without its folder.
            await AuditLogService.RecordAsync(_dbContextFactory, "backup_created", "backup", Path.GetFileName(backupPath), null, Language["BackupDone"]);
        }
        catch (Exception)
        {
            // The exception's details are not shown; only the friendly message appears.
            DatabaseMaintenanceStatus = Language["BackupFailedFriendly"];
        }
        finally
        {
            IsDatabaseMaintenanceBusy = false;
        }

        // The list is reloaded whatever the outcome, since it sits outside the try block.
        await LoadLocalBackupsAsync();
    }

    [RelayCommand(CanExecute = nameof(CanUseSelectedLocalBackup))]
    private async Task RestoreSelectedLocalBackupAsync()
    {
        // The selection is captured once, so the dialog and the restore act on the same item.
        var backup = SelectedLocalBackup;
        // The path check comes first, so a rejected path sets its own status and no confirmation
        // is asked for.
        if (!IsInBackupFolder(backup)
            || PribeVoMessageBox.Show(Language["LocalBackupRestoreConfirm"], Language["RestoreDatabase"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        await RestoreDatabaseFromFileAsync(backup.FullPath);
    }

    [RelayCommand(CanExecute = nameof(CanUseSelectedLocalBackup))]
    private async Task DeleteSelectedLocalBackupAsync()
    {
        var backup = SelectedLocalBackup;
        if (!IsInBackupFolder(backup)
            || PribeVoMessageBox.Show(Language["LocalBackupDeleteConfirm"], Language["Delete"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // This sits outside the try block, so a refusal throws out of the command instead of
        // setting the status, and no file is touched.
        DemandOperation(AppOperation.Backup);
        try
        {
            // The settings archive and the manifest go with the database copy they describe.
            foreach (var path in new[] { backup.FullPath, backup.FullPath + ".settings.zip", LocalBackupIntegrity.ManifestPath(backup.FullPath) })
            {
                // Missing companion files are skipped. If a delete fails partway, the files
                // already removed stay removed and the status reports failure.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            DatabaseMaintenanceStatus = Language["LocalBackupDeleted"];
        }
        catch
        {
            DatabaseMaintenanceStatus = Language["LocalBackupDeleteFailed"];
        }

        await LoadLocalBackupsAsync();
    }

    /// <summary>
    /// A listed copy is restored or deleted only while it still sits in the backup folder, so a
    /// changed folder setting cannot aim either at another file.
    /// </summary>
    private bool IsInBackupFolder([NotNullWhen(true)] LocalBackupItemViewModel? backup)
    {
        // A null selection is refused without any status message.
        if (backup is null)
        {
            return false;
        }

        // GetFullPath keeps a trailing separator on the folder, but GetDirectoryName never returns
        // one, so the folder is trimmed before comparing. For example, "D:\Backups\" becomes
        // "D:\Backups", which matches the copy "D:\Backups\pribevo-x.db". A file in a subfolder
        // does not match.
        if (string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(backup.FullPath)),
                Path.GetFullPath(AutoBackupFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)
            && File.Exists(backup.FullPath))
        {
            return true;
        }

        // This also covers a file that was deleted after the list was built.
        DatabaseMaintenanceStatus = Language["LocalBackupPathRejected"];
        return false;
    }

    /// <summary>
    /// Checks the device connection, then the cloud entitlement and list, then makes the daily
    /// automatic cloud backup when one is due and allowed.
    /// </summary>
    private async Task InitializeCloudBackupAsync()
    {
        try
        {
            // MayCreateCloudBackup is read only after this refresh has run.
            await RefreshPaidExtensionsAsync();
            // HasAccess checks the right quietly, so an automatic backup that is not allowed is
            // skipped without a message.
            if (MayCreateCloudBackup && HasAccess(AppOperation.Backup))
            {
                await _cloudBackupService.CreateAutomaticIfDueAsync();
                // The list is reloaded so that a newly made automatic backup appears.
                await RefreshCloudBackupsAsync();
            }
        }
        catch
        {
            CloudBackupStatus = Language["CloudBackupUnavailable"];
        }
    }

    private async Task RefreshCloudBackupsAsync()
    {
        try
        {
            var entitlement = await _cloudBackupService.GetEntitlementAsync();
            // The entitlement counts as resolved only when the service answered and did not flag
            // the entitlement as unavailable.
            CloudBackupEntitlementResolved = entitlement.IsAvailable && !entitlement.IsEntitlementUnavailable;
            HasCloudBackupAccess = entitlement.IsKnownEnabled;
            MayCreateCloudBackup = entitlement.IsAvailable && entitlement.CanCreate;
            // Restore is allowed by CanRestore alone, and CanRestoreCloudBackup reads it. Delete
            // does not need it.
            _canRestoreCloudBackup = entitlement.CanRestore;
            // If the entitlement is unresolved, the text says verification is unavailable.
            // Otherwise it shows the expiry in business time, or the server's message when there
            // is no expiry.
            CloudBackupEntitlementText = !CloudBackupEntitlementResolved
                ? Language["CloudBackupVerificationUnavailable"]
                : entitlement.ExpiresOnUtc is { } expires
                    ? $"{Language["PaidExtensionActiveUntil"]} {AlgeriaBusinessTime.FromUtc(expires):dd/MM/yyyy}"
                    : entitlement.Message;
            // Bytes are divided by 2^30. For example, 536,870,912 used of 5,368,709,120 gives "0.5
            // / 5.0 Go".
            CloudBackupUsageText = $"{entitlement.StorageUsedBytes / 1073741824d:0.0} / {entitlement.StorageQuotaBytes / 1073741824d:0.0} Go";
            // Without access, the list and the selection are cleared so that restore and delete
            // cannot target a stale entry.
            if (!HasCloudBackupAccess)
            {
                CloudBackups = [];
                SelectedCloudBackup = null;
                CloudBackupStatus = entitlement.Message;
                return;
            }

            var list = await _cloudBackupService.ListAsync();
            // The selection is kept by BackupId across the rebuild.
            var selected = SelectedCloudBackup?.BackupId;
            CloudBackups = new ObservableCollection<PribeVoCloudBackupItem>(list.Backups.OrderByDescending(item => item.CreatedOnUtc));
            SelectedCloudBackup = CloudBackups.FirstOrDefault(item => item.BackupId == selected);
            // When the list is unavailable, its message is shown, while whatever Backups it
            // returned are still listed.
            CloudBackupStatus = list.IsAvailable ? string.Format(Language["CloudBackupsCount"], CloudBackups.Count) : list.Message;
        }
        catch
        {
            // Only the resolved flag is reset here; the other flags keep any values set before the
            // failure.
            CloudBackupEntitlementResolved = false;
            CloudBackupStatus = Language["CloudBackupUnavailable"];
        }
        finally
        {
            // This runs after the early return and after errors too, so the commands always see
            // the new flags.
            NotifyCloudBackupCommands();
        }
    }

    private void NotifyCloudBackupCommands()
    {
        RestoreCloudBackupCommand.NotifyCanExecuteChanged();
        DeleteCloudBackupCommand.NotifyCanExecuteChanged();
        ImportCloudRecoveryPackageCommand.NotifyCanExecuteChanged();
    }

    private bool CanRestoreCloudBackup() =>
        !IsCloudBackupBusy && HasCloudBackupAccess && _canRestoreCloudBackup && SelectedCloudBackup is not null && CanManageBackups;

    private bool CanDeleteCloudBackup() =>
        !IsCloudBackupBusy && HasCloudBackupAccess && SelectedCloudBackup is not null && CanManageBackups;

    /// <summary>
    /// Importing a package needs neither cloud access nor a selection, only the backup rights and
    /// an idle section.
    /// </summary>
    private bool CanImportCloudRecoveryPackage() => !IsCloudBackupBusy && CanManageBackups;

    private bool CanReconnectCloudAccount() => !IsCloudBackupBusy && IsCloudSecureReconnectRequired;

    [RelayCommand(CanExecute = nameof(CanCreateCloudBackup))]
    private Task CreateCloudBackupAsync() => RunCloudBackupOperationAsync(AppOperation.Backup, () => _cloudBackupService.CreateAsync());

    [RelayCommand(CanExecute = nameof(CanRestoreCloudBackup))]
    private Task RestoreCloudBackupAsync()
    {
        var backup = SelectedCloudBackup;
        if (backup is null
            || PribeVoMessageBox.Show(Language["CloudRestoreConfirm"], Language["RestoreDatabase"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return Task.CompletedTask;
        }

        // Restore demands the Restore right, while delete and create demand Backup. The captured
        // ID is used even if the selection changes meanwhile.
        return RunCloudBackupOperationAsync(AppOperation.Restore, () => _cloudBackupService.RestoreAsync(backup.BackupId, CurrentUser));
    }

    [RelayCommand(CanExecute = nameof(CanDeleteCloudBackup))]
    private Task DeleteCloudBackupAsync()
    {
        var backup = SelectedCloudBackup;
        if (backup is null
            || PribeVoMessageBox.Show(string.Format(Language["CloudBackupDeleteConfirm"], backup.BackupId), Language["Delete"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return Task.CompletedTask;
        }

        return RunCloudBackupOperationAsync(AppOperation.Backup, () => _cloudBackupService.DeleteAsync(backup.BackupId));
    }

    /// <summary>
    /// A recovery package (.fkb) from the customer portal is verified with the server, then staged
    /// like a cloud restore.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanImportCloudRecoveryPackage))]
    private Task ImportCloudRecoveryPackageAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = Language["ImportRecoveryPackage"],
            Filter = Language["RecoveryPackageFileFilter"],
            CheckFileExists = true
        };
        // Cancelling either the file dialog or the confirmation leaves everything unchanged.
        if (dialog.ShowDialog() != true
            || PribeVoMessageBox.Show(string.Format(Language["RecoveryPackageImportConfirm"], Path.GetFileName(dialog.FileName)), Language["ImportRecoveryPackage"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return Task.CompletedTask;
        }

        // This is set before the right is checked, and RunCloudBackupOperationAsync overwrites it
        // with PermissionDenied on a refusal.
        CloudBackupStatus = Language["RecoveryPackageVerifying"];
        return RunCloudBackupOperationAsync(AppOperation.Restore, () => _cloudBackupService.ImportRecoveryPackageAsync(dialog.FileName, CurrentUser));
    }

    /// <summary>
    /// Registers this device again with the licence server, then reads the paid extensions anew.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReconnectCloudAccount))]
    private async Task ReconnectCloudAccountAsync()
    {
        // While the flag is set, CanReconnectCloudAccount is false.
        IsCloudBackupBusy = true;
        try
        {
            await _licenseService.GetDeviceSessionTokenAsync(forceRegistration: true);
        }
        catch
        {
            // The refresh below reports whether the connection is still missing.
        }
        finally
        {
            IsCloudBackupBusy = false;
        }

        // This runs whether or not the registration succeeded, and its result shows the connection
        // state.
        await RefreshPaidExtensionsAsync();
    }

    /// <summary>
    /// The right is checked after any confirmation; a restore that needs a restart says so, and the
    /// staged data is applied at the next sign-in.
    /// </summary>
    private async Task RunCloudBackupOperationAsync(AppOperation operation, Func<Task<PribeVoCloudBackupResult>> run)
    {
        // The right is checked only after the user has confirmed.
        if (!TryDemandOperation(operation))
        {
            CloudBackupStatus = Language["PermissionDenied"];
            return;
        }

        IsCloudBackupBusy = true;
        try
        {
            var result = await run();
            // The status is chosen in priority order: a localized MessageKey first, then the
            // generic restart-ready text, then the server's message.
            CloudBackupStatus = result.MessageKey is not null ? Language[result.MessageKey]
                : result.RestartRequired ? Language["RecoveryPackageReady"]
                : result.Message;
            // The staged data is applied by the next sign-in, so a restart now applies it.
            if (result.RestartRequired
                && PribeVoMessageBox.Show(Language["RecoveryPackageRestartPrompt"], Language["Backups"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // A new instance starts only when the executable's path is known, but the
                // application shuts down either way.
                if (Environment.ProcessPath is { Length: > 0 } executable)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = true });
                }

                Application.Current.Shutdown();
                // The refresh below is skipped because the application is closing.
                return;
            }
        }
        catch (Exception exception)
        {
            // The raw exception message is shown as the status.
            CloudBackupStatus = exception.Message;
        }
        finally
        {
            IsCloudBackupBusy = false;
        }

        // The refresh overwrites CloudBackupStatus with the count, so the operation's message is
        // saved here and put back afterwards.
        var status = CloudBackupStatus;
        await RefreshCloudBackupsAsync();
        CloudBackupStatus = status;
    }
}
