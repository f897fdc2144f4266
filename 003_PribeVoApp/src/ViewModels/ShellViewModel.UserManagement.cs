/*
 * Drives the administration screen's user-account and phone-access panels. It projects a cached
 * snapshot of remote mobile team members onto the selected account, and runs the commands that
 * delete accounts, save permissions, reset passwords and back up the database. Each command
 * demands its operation again before it writes, and sets a busy flag that it clears in a finally
 * block. Changes that affect mobile access are applied remotely first through the mobile team
 * access service. The local row is saved only after that succeeds, and if the save then throws,
 * the remote permissions are synced back. Successful writes are audited, and the account list is
 * reloaded after account changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Refreshes the selected account's phone summary from the cached member snapshot. It clears
    /// every count and the preview when nothing is selected or when no enabled remote member is
    /// linked to the account.
    /// </summary>
    private void RebuildSelectedPhoneProjection()
    {
        var account = SelectedUserAccount;
        var member = account is null ? null : ResolvePhoneManagementMember(account);
        if (account is null || member is null)
        {
            SelectedPhoneDevicesPreview = new ObservableCollection<PhoneDashboardDeviceItem>();
            SelectedPhoneTotalCount = 0;
            SelectedPhoneHistoryCount = 0;
            SelectedPhoneActiveCount = 0;
            SelectedPhoneOverflowCount = 0;
            return;
        }

        // Devices are ordered so that the active device matching the account's preferred session
        // comes first, because OrderByDescending on a bool places true before false. Then come
        // active, expired and any other lifecycle, in that order, and within each group the most
        // recently seen device is first.
        var devices = member.Devices
            .OrderByDescending(device =>
                MobileAccessPresentationPolicy.ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active &&
                string.Equals(device.Id, account.PreferredMobileSessionId, StringComparison.OrdinalIgnoreCase))
            .ThenBy(device => MobileAccessPresentationPolicy.ResolveLifecycle(device) switch
            {
                MobileAccessDeviceLifecycle.Active => 0,
                MobileAccessDeviceLifecycle.Expired => 1,
                _ => 2
            })
            .ThenByDescending(device => device.LastSeenAtUtc)
            .ToArray();

        // Total counts every non-revoked device and history counts only revoked ones, so the two
        // always add up to the number of devices.
        SelectedPhoneTotalCount = devices.Count(device =>
            MobileAccessPresentationPolicy.ResolveLifecycle(device) != MobileAccessDeviceLifecycle.Revoked);
        SelectedPhoneHistoryCount = devices.Count(device =>
            MobileAccessPresentationPolicy.ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Revoked);
        SelectedPhoneActiveCount = devices.Count(device =>
            MobileAccessPresentationPolicy.ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active);
        // Overflow is measured against all devices, revoked ones included, because the preview
        // shows only two. Five devices give 5 - 2 = 3, and one device gives Math.Max(0, -1) = 0.
        SelectedPhoneOverflowCount = Math.Max(0, devices.Length - 2);
        // The preview flags a device as preferred when its id matches the account's preferred
        // session id, ignoring case.
        SelectedPhoneDevicesPreview = new ObservableCollection<PhoneDashboardDeviceItem>(
            devices.Take(2).Select(device => PhoneDashboardDeviceItem.Create(
                device,
                member,
                string.Equals(device.Id, account.PreferredMobileSessionId, StringComparison.OrdinalIgnoreCase),
                Language)));
    }

    /// <summary>
    /// Finds the remote member linked to an account. It returns null when no snapshot has
    /// succeeded, when the policy does not report a revocable grant, or when no enabled member
    /// matches both the granted member id and the account's trimmed public id.
    /// </summary>
    private MobileTeamMemberDescriptor? ResolvePhoneManagementMember(UserPermissionItem account)
    {
        if (!HasSuccessfulPhoneManagementSnapshot)
        {
            return null;
        }

        // The policy works on User entities, so the view row is copied into a detached User that
        // is never attached to a context.
        var user = new User
        {
            Id = account.Id,
            PublicId = account.PublicId,
            FullName = account.FullName,
            UserName = account.UserName,
            Role = account.Role,
            IsActive = account.IsActive,
            IsViewOnly = account.IsViewOnly,
            CanManagePayments = account.CanManagePayments,
            MobileTeamMemberId = account.MobileTeamMemberId,
            PreferredMobileSessionId = account.PreferredMobileSessionId
        };
        var decision = MobileAccessLifecyclePolicy.ResolveRemoteGrant(user, _phoneManagementMembers);
        // Only a Revoke decision names a single member; conflict and no-grant results are treated
        // as unlinked.
        if (decision.Kind != MobileAccessRevocationDecisionKind.Revoke)
        {
            return null;
        }

        // SingleOrDefault throws if more than one member matches, rather than picking one of them.
        return _phoneManagementMembers.SingleOrDefault(member =>
            member.IsEnabled &&
            string.Equals(member.Id.Trim(), decision.MemberId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(member.LocalUserReference?.Trim(), account.PublicId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Installs a given member list as if a refresh had succeeded, then rebuilds the projection and
    /// the status text. ToArray copies the list, so later changes to the caller's list do not reach
    /// the cache, and a null list throws.
    /// </summary>
    internal void ApplyPhoneManagementSnapshotForPreview(IReadOnlyList<MobileTeamMemberDescriptor> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        _phoneManagementMembers = members.ToArray();
        HasSuccessfulPhoneManagementSnapshot = true;
        IsPhoneManagementEndpointAvailable = true;
        IsPhoneManagementBusy = false;
        _phoneManagementRefreshState = PhoneManagementRefreshState.Ready;
        RebuildPhoneManagementProjection();
        UpdatePhoneManagementStatusText();
    }

    /// <summary>
    /// Forgets the cached snapshot and resets every account's phone counters and the
    /// selected-account summary, so the panel shows unknown rather than stale data. The refresh
    /// state and the status text are left as they are.
    /// </summary>
    private void ClearPhoneManagementData()
    {
        _phoneManagementMembers = Array.Empty<MobileTeamMemberDescriptor>();
        HasSuccessfulPhoneManagementSnapshot = false;
        IsPhoneManagementEndpointAvailable = false;
        foreach (var account in UserAccounts)
        {
            account.IsPhoneAssociationKnown = false;
            account.AuthorizedPhoneCount = 0;
            account.AssociatedPhoneCount = 0;
        }

        SelectedPhoneDevicesPreview = new ObservableCollection<PhoneDashboardDeviceItem>();
        SelectedPhoneTotalCount = 0;
        SelectedPhoneHistoryCount = 0;
        SelectedPhoneActiveCount = 0;
        SelectedPhoneOverflowCount = 0;
    }

    private void UpdatePhoneManagementStatusText()
    {
        // Unavailable shows a different message when an earlier snapshot is still cached, because
        // the panel is then showing older data. Any state not listed yields an empty string.
        PhoneManagementStatusText = _phoneManagementRefreshState switch
        {
            PhoneManagementRefreshState.Loading => Language["PhoneManagementLoading"],
            PhoneManagementRefreshState.Ready => Language["PhoneManagementReady"],
            PhoneManagementRefreshState.Unavailable => HasSuccessfulPhoneManagementSnapshot
                ? Language["PhoneManagementUnavailableCached"]
                : Language["PhoneManagementUnavailable"],
            PhoneManagementRefreshState.PendingUserChanges => Language["PhoneManagementSavePendingChanges"],
            PhoneManagementRefreshState.PermissionDenied => Language["PermissionDenied"],
            _ => string.Empty
        };
    }

    private bool CanSaveSelectedUserPermissions() =>
        IsAdmin && CanEditRecords && SelectedUserAccount is not null && !IsUserPermissionsBusy;

    private bool CanAddUserAccount() =>
        IsAdmin && CanEditRecords && !IsUserPermissionsBusy;

    /// <summary>
    /// Besides the checks it shares with save, deletion is blocked for the signed-in account and
    /// for the protected administrator.
    /// </summary>
    private bool CanDeleteUserAccount() =>
        IsAdmin &&
        CanEditRecords &&
        SelectedUserAccount is { IsCurrentUser: false, IsProtectedAdmin: false } &&
        !IsUserPermissionsBusy;

    [RelayCommand(CanExecute = nameof(CanDeleteUserAccount))]
    private async Task DeleteUserAccountAsync()
    {
        // The operation is demanded here, again after the confirmation dialog, and again after the
        // remote revocation, because each of those steps yields control before the next write.
        DemandOperation(AppOperation.ManageAdministration);
        // CanExecute is checked again here, so the command body does not depend on the UI having
        // disabled the command.
        if (!CanDeleteUserAccount() || SelectedUserAccount is null)
        {
            return;
        }

        var account = SelectedUserAccount;
        if (PribeVoMessageBox.Show(
                string.Format(Language["DeleteUserConfirm"], account.DisplayName),
                Language["Delete"],
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        DemandOperation(AppOperation.ManageAdministration);
        IsUserPermissionsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // If the row has already been removed, the command ends without a message.
            var user = await db.Users.FirstOrDefaultAsync(candidate => candidate.Id == account.Id);
            if (user is null)
            {
                return;
            }

            // Remote mobile access is revoked before the local row is removed. If revocation
            // fails, its status message stays and the user is not deleted.
            if (!await RevokeDiscoveredMobileAccessAsync(user))
            {
                return;
            }

            DemandOperation(AppOperation.ManageAdministration);
            db.Users.Remove(user);
            await db.SaveChangesAsync();
            // The audit entry is written only after the delete has been saved.
            await AuditLogService.RecordAsync(_dbContextFactory, "user_deleted", "system", account.DisplayName, account.Id, "");
            // The selection is cleared before the reload, so the reloaded list starts with nothing
            // selected.
            SelectedUserAccount = null;
            await LoadUserAccountsAsync();
            UserPermissionsStatus = Language["UserDeleted"];
        }
        finally
        {
            IsUserPermissionsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveSelectedUserPermissions))]
    private async Task SaveSelectedUserPermissionsAsync()
    {
        DemandOperation(AppOperation.ManageAdministration);
        if (!CanSaveSelectedUserPermissions() || SelectedUserAccount is null)
        {
            return;
        }

        var account = SelectedUserAccount;
        IsUserPermissionsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var user = await db.Users.FirstOrDefaultAsync(candidate => candidate.Id == account.Id);
            if (user is null)
            {
                return;
            }

            // Name changes are applied first, through the identity updater. It reports a taken
            // user name, any other error (shown as the account-required message), and whether the
            // row is the protected administrator or the signed-in user.
            var identityResult = await UserAccountIdentityUpdater.ApplyAsync(
                db,
                user,
                CurrentUser.Id,
                account.FullName,
                account.UserName,
                CancellationToken.None);
            if (!identityResult.Succeeded)
            {
                UserPermissionsStatus = identityResult.Error == UserAccountIdentityUpdateError.UserNameAlreadyExists
                    ? Language["UserNameAlreadyExists"]
                    : Language["UserAccountRequired"];
                return;
            }

            // Some values are forced. The protected administrator always stays Admin and active,
            // the signed-in user always stays active and never view-only, and administrators are
            // never view-only and always manage payments. For example, a non-admin signed-in user
            // saved with view-only checked keeps IsViewOnly false.
            var nextRole = identityResult.IsProtectedAdmin ? Role.Admin : account.Role;
            var nextIsActive = identityResult.IsProtectedAdmin || identityResult.IsCurrentUser || account.IsActive;
            var nextIsViewOnly = nextRole != Role.Admin && !identityResult.IsCurrentUser && account.IsViewOnly;
            var nextCanManagePayments = nextRole == Role.Admin || account.CanManagePayments;
            // Both policy checks compare the tracked user, which still holds its stored values,
            // with the values that are about to be saved.
            var mustRevokeMobileAccess = MobileAccessLifecyclePolicy.RequiresRevocation(
                user, nextIsActive, nextRole, nextIsViewOnly, nextCanManagePayments);
            var mustSyncMobilePermissions = MobileAccessLifecyclePolicy.RequiresPermissionSync(
                user, nextIsActive, nextRole, nextIsViewOnly, nextCanManagePayments);

            // Revocation runs before the sync and before the save; if it fails, the row is left
            // unchanged and its status message stays visible.
            if (mustRevokeMobileAccess && !await RevokeDiscoveredMobileAccessAsync(user))
            {
                return;
            }

            // The previous projection is taken before the entity is changed below, so it holds the
            // stored permissions needed to undo the remote sync if the save fails.
            var previousMobileAuthority = ProjectMobileAuthority(
                user, user.IsActive, user.Role, user.IsViewOnly, user.CanManagePayments);
            var nextMobileAuthority = ProjectMobileAuthority(
                user, nextIsActive, nextRole, nextIsViewOnly, nextCanManagePayments);
            // The remote member receives the new authority before the local save. If that fails,
            // the save is skipped and the failure message is shown.
            if (mustSyncMobilePermissions && !await SyncDiscoveredMobilePermissionsAsync(user, nextMobileAuthority, true))
            {
                return;
            }

            user.Role = nextRole;
            user.IsActive = nextIsActive;
            user.IsViewOnly = nextIsViewOnly;
            user.CanManagePayments = nextCanManagePayments;
            // The four remaining flags come straight from the edited row, except that an Admin
            // role turns all of them on.
            user.CanManageExpenses = user.Role == Role.Admin || account.CanManageExpenses;
            user.CanDeleteRecords = user.Role == Role.Admin || account.CanDeleteRecords;
            user.CanManageBackups = user.Role == Role.Admin || account.CanManageBackups;
            user.CanViewAuditLog = user.Role == Role.Admin || account.CanViewAuditLog;

            // If the save throws after a remote sync, the remote member is sent the previous
            // authority again with reporting off. This keeps the rollback's own errors from
            // replacing the original exception, which is then rethrown.
            try
            {
                DemandOperation(AppOperation.ManageAdministration);
                await db.SaveChangesAsync();
            }
            catch
            {
                if (mustSyncMobilePermissions)
                {
                    await SyncDiscoveredMobilePermissionsAsync(user, previousMobileAuthority, false);
                }

                throw;
            }

            // When the signed-in user has edited their own account, the in-memory current user is
            // updated field by field and pushed to the permission service and the access state.
            // Bound properties, visible modules and the operational snapshot are then refreshed,
            // so the shell shows the new rights.
            if (user.Id == CurrentUser.Id)
            {
                CurrentUser.FullName = user.FullName;
                CurrentUser.UserName = user.UserName;
                CurrentUser.Role = user.Role;
                CurrentUser.IsActive = user.IsActive;
                CurrentUser.IsViewOnly = user.IsViewOnly;
                CurrentUser.CanManagePayments = user.CanManagePayments;
                CurrentUser.CanManageExpenses = user.CanManageExpenses;
                CurrentUser.CanDeleteRecords = user.CanDeleteRecords;
                CurrentUser.CanManageBackups = user.CanManageBackups;
                CurrentUser.CanViewAuditLog = user.CanViewAuditLog;
                AppPermissionService.SetCurrentUser(CurrentUser);
                _userAccessState.Apply(CurrentUser);
                OnPropertyChanged(nameof(CurrentUser));
                OnPropertyChanged(nameof(RoleLabel));
                NotifyEffectivePermissionProperties();
                RefreshVisibleModules();
                _operationalSnapshotPublisher?.Schedule(null);
            }

            var savedAccountId = user.Id;
            // The audit entry uses the full name, or the user name when the full name is blank.
            var displayName = string.IsNullOrWhiteSpace(user.FullName) ? user.UserName : user.FullName;
            await AuditLogService.RecordAsync(_dbContextFactory, "permissions_updated", "system", displayName, savedAccountId, "");
            await LoadUserAccountsAsync();
            // The reload replaces the row objects, so the saved account is selected again by its
            // id; if it is not found, the previous instance stays selected.
            SelectedUserAccount = UserAccounts.FirstOrDefault(item => item.Id == savedAccountId) ?? SelectedUserAccount;
            UserPermissionsStatus = Language["PermissionsSaved"];
        }
        finally
        {
            IsUserPermissionsBusy = false;
        }
    }

    /// <summary>
    /// Revokes the remote grant linked to a user and returns true. It sets a localized status and
    /// returns false when the endpoint is unreachable, when the link is ambiguous, or when any call
    /// throws. On success it clears the user's mobile ids in memory only, and the caller's
    /// SaveChanges persists them.
    /// </summary>
    private async Task<bool> RevokeDiscoveredMobileAccessAsync(User user)
    {
        try
        {
            DemandOperation(AppOperation.ManageAdministration);
            var snapshot = await MobileTeamAccessService.ListAsync(CancellationToken.None);
            if (!snapshot.EndpointAvailable)
            {
                UserPermissionsStatus = Language.IsRightToLeft
                    ? "تعذر التحقق من الوصول عبر الهاتف. لم يتم تغيير الحساب. " + snapshot.Message
                    : "Impossible de vérifier l’accès mobile. Le compte n’a pas été modifié. " + snapshot.Message;
                return false;
            }

            var decision = MobileAccessLifecyclePolicy.ResolveRemoteGrant(user, snapshot.Members);
            if (decision.Kind == MobileAccessRevocationDecisionKind.Conflict)
            {
                UserPermissionsStatus = Language.IsRightToLeft
                    ? "تعذر تحديد الوصول المرتبط بهذا المستخدم بشكل آمن. لم يتم تغيير الحساب."
                    : "Impossible d’identifier de façon sûre l’accès mobile de cet utilisateur. Le compte n’a pas été modifié.";
                return false;
            }

            // Any decision other than Revoke skips the remote call, but the local ids are still
            // cleared below.
            if (decision.Kind == MobileAccessRevocationDecisionKind.Revoke)
            {
                DemandOperation(AppOperation.ManageAdministration);
                await MobileTeamAccessService.RevokeMemberAsync(decision.MemberId, CancellationToken.None);
            }

            user.MobileTeamMemberId = string.Empty;
            user.PreferredMobileSessionId = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            UserPermissionsStatus = Language.IsRightToLeft
                ? "تعذر إلغاء الوصول عبر الهاتف. لم يتم تغيير الحساب. " + ex.Message
                : "Impossible de révoquer l’accès mobile. Le compte n’a pas été modifié. " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Pushes the role and scopes derived from permissionSource to the remote member linked to
    /// identityUser. identityUser decides which member is targeted and permissionSource decides
    /// what it may do, so the caller can apply either the new or the previous authority. With
    /// reportFailure false, failures leave the status untouched, but the method still returns
    /// false.
    /// </summary>
    private async Task<bool> SyncDiscoveredMobilePermissionsAsync(User identityUser, User permissionSource, bool reportFailure)
    {
        try
        {
            DemandOperation(AppOperation.ManageAdministration);
            var snapshot = await MobileTeamAccessService.ListAsync(CancellationToken.None);
            if (!snapshot.EndpointAvailable)
            {
                if (reportFailure)
                {
                    UserPermissionsStatus = Language.IsRightToLeft
                        ? "تعذر مزامنة صلاحيات الهاتف. لم يتم تغيير الحساب. " + snapshot.Message
                        : "Impossible de synchroniser les droits mobiles. Le compte n’a pas été modifié. " + snapshot.Message;
                }

                return false;
            }

            var decision = MobileAccessLifecyclePolicy.ResolveRemoteGrant(identityUser, snapshot.Members);
            if (decision.Kind == MobileAccessRevocationDecisionKind.Conflict)
            {
                if (reportFailure)
                {
                    UserPermissionsStatus = Language.IsRightToLeft
                        ? "تعذر تحديد الوصول عبر الهاتف المرتبط بهذا المستخدم. لم يتم تغيير الحساب."
                        : "Impossible d’identifier l’accès mobile associé à cet utilisateur. Le compte n’a pas été modifié.";
                }

                return false;
            }

            // With no linked grant there is nothing remote to update, and that counts as success.
            if (decision.Kind == MobileAccessRevocationDecisionKind.NoActiveGrant)
            {
                return true;
            }

            DemandOperation(AppOperation.ManageAdministration);
            var update = await MobileTeamAccessService.SetMemberPermissionsAsync(
                decision.MemberId,
                MobileAccessScopePolicy.RoleForUser(permissionSource),
                MobileAccessScopePolicy.ForUser(permissionSource),
                CancellationToken.None);
            // The member id returned by the service is stored on the tracked user, so the caller's
            // save can persist it.
            identityUser.MobileTeamMemberId = update.Member.Id;
            return true;
        }
        catch (Exception ex)
        {
            if (reportFailure)
            {
                UserPermissionsStatus = Language.IsRightToLeft
                    ? "تعذر مزامنة صلاحيات الهاتف. لم يتم تغيير الحساب. " + ex.Message
                    : "Impossible de synchroniser les droits mobiles. Le compte n’a pas été modifié. " + ex.Message;
            }

            return false;
        }
    }

    /// <summary>
    /// Builds a detached User that carries the source's identity and mobile link fields but the
    /// given permission values. Scope policies can then be evaluated for a candidate state without
    /// touching the tracked entity; Id and the other flags keep their defaults.
    /// </summary>
    private static User ProjectMobileAuthority(User source, bool isActive, Role role, bool isViewOnly, bool canManagePayments) =>
        new()
        {
            PublicId = source.PublicId,
            FullName = source.FullName,
            UserName = source.UserName,
            Role = role,
            IsActive = isActive,
            IsViewOnly = isViewOnly,
            CanManagePayments = canManagePayments,
            MobileTeamMemberId = source.MobileTeamMemberId,
            PreferredMobileSessionId = source.PreferredMobileSessionId
        };

    private bool CanResetSelectedUserPassword() =>
        IsAdmin && CanEditRecords && SelectedUserAccount is not null && !IsUserPermissionsBusy;

    [RelayCommand(CanExecute = nameof(CanResetSelectedUserPassword))]
    private async Task ResetSelectedUserPasswordAsync()
    {
        DemandOperation(AppOperation.ManageAdministration);
        if (SelectedUserAccount is null)
        {
            return;
        }

        var account = SelectedUserAccount;
        // The entered password is trimmed before the policy check and before hashing.
        var password = account.NewPassword.Trim();
        // If the new-password field is blank, a temporary password is generated and written back
        // to the row.
        if (string.IsNullOrWhiteSpace(password))
        {
            password = GenerateTemporaryPassword();
            account.NewPassword = password;
        }

        // A password the policy rejects is reported with the too-short message, and nothing is
        // saved.
        if (!PasswordPolicy.IsAcceptable(password))
        {
            UserPermissionsStatus = Language["PasswordTooShort"];
            return;
        }

        IsUserPermissionsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var user = await db.Users.FirstOrDefaultAsync(candidate => candidate.Id == account.Id);
            if (user is null)
            {
                return;
            }

            // Only the BCrypt hash is stored, and the account is flagged so that a password change
            // is required.
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password);
            user.MustChangePassword = true;
            DemandOperation(AppOperation.ManageAdministration);
            await db.SaveChangesAsync();

            // The names are captured for the audit entry, the status text and the event. The row's
            // plaintext field is cleared after the save, and the plaintext password is passed on
            // only to the TemporaryCredentialIssued handlers.
            var credentialDisplayName = account.DisplayName;
            var credentialUserName = account.UserName;
            account.NewPassword = string.Empty;
            await AuditLogService.RecordAsync(_dbContextFactory, "password_reset", "system", credentialDisplayName, account.Id, "");
            UserPermissionsStatus = string.Format(Language["PasswordResetDone"], credentialUserName);
            TemporaryCredentialIssued?.Invoke(
                this,
                new TemporaryCredentialIssuedEventArgs(credentialDisplayName, credentialUserName, password));
        }
        finally
        {
            IsUserPermissionsBusy = false;
        }
    }

    private static string GenerateTemporaryPassword() => PasswordPolicy.GenerateTemporary(16);

    [RelayCommand(CanExecute = nameof(CanRunDatabaseMaintenance))]
    private async Task BackupDatabaseAsync()
    {
        // Backup permission is demanded before the dialog opens and checked again after it with
        // TryDemandOperation, which reports a denial in the status text instead of throwing.
        DemandOperation(AppOperation.Backup);
        var dialog = new SaveFileDialog
        {
            Title = Language["BackupDatabase"],
            Filter = "SQLite database (*.db)|*.db|All files (*.*)|*.*",
            FileName = $"pribevo-backup-{DateTime.Now:yyyyMMdd-HHmm}.db",
            AddExtension = true,
            DefaultExt = ".db",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (!TryDemandOperation(AppOperation.Backup))
        {
            DatabaseMaintenanceStatus = Language["PermissionDenied"];
            return;
        }

        try
        {
            IsDatabaseMaintenanceBusy = true;
            DatabaseMaintenanceStatus = Language["BackupRunning"];
            // The copy runs on a thread-pool thread so the UI stays responsive, and the audit
            // entry is written only after the copy completes.
            await Task.Run(() => BackupDatabaseTo(dialog.FileName));
            DatabaseMaintenanceStatus = Language["BackupDone"] + ": " + dialog.FileName;
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "backup_created",
                "backup",
                Path.GetFileName(dialog.FileName),
                null,
                Language["BackupDone"]);
        }
        catch (Exception)
        {
            // On any failure the command shows a friendly message in the status text and in a
            // dialog, and writes no audit entry.
            DatabaseMaintenanceStatus = Language["BackupFailedFriendly"];
            PribeVoMessageBox.Show(
                DatabaseMaintenanceStatus,
                Language["BackupDatabase"],
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsDatabaseMaintenanceBusy = false;
        }
    }
}
