/*
 * Derives read-only flags for the shell view model from phone selection, pending user permission
 * edits, OCR mode and cloud entitlement state. Only the permission flags are re-raised in this
 * part, when a user item's pending state changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// False until a phone management snapshot succeeds, so an unloaded list never counts as empty.
    /// </summary>
    public bool HasVerifiedEmptyPhoneSelection => HasSuccessfulPhoneManagementSnapshot && !HasSelectedPhoneDevices;
    public bool HasSelectedPhoneOverflow => SelectedPhoneOverflowCount > 0;
    /// <summary>
    /// Scans every account on each read; an empty list gives false.
    /// </summary>
    public bool HasPendingUserPermissionChanges => UserAccounts.Any(user => user.HasPendingChanges);
    public bool CanReplaceUserAccountList => !HasPendingUserPermissionChanges;
    public bool CanManageSelectedUserMobileAccess
        => CanManageAdministration && CanReplaceUserAccountList && SelectedUserAccount is not null;

    /// <summary>
    /// Raises all three flags because each chains from the pending-edit check.
    /// </summary>
    private void OnUserPermissionItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UserPermissionItem.HasPendingChanges))
        {
            OnPropertyChanged(nameof(HasPendingUserPermissionChanges));
            OnPropertyChanged(nameof(CanReplaceUserAccountList));
            OnPropertyChanged(nameof(CanManageSelectedUserMobileAccess));
        }
    }

    public bool HasAboutSocialLinks => AboutSocialLinks.Count > 0;

    public bool IsAutomaticOcrSelected => SelectedOcrProcessingMode == OcrProcessingMode.Automatic;
    public bool IsFastOcrSelected => SelectedOcrProcessingMode == OcrProcessingMode.Fast;
    public bool IsAdvancedOcrSelected => SelectedOcrProcessingMode == OcrProcessingMode.Advanced;
    public bool IsDocumentAiOcrSelected => SelectedOcrProcessingMode == OcrProcessingMode.DocumentAi;
    public bool IsCloudRecoveryOcrSelected => SelectedOcrProcessingMode == OcrProcessingMode.CloudRecovery;

    /// <summary>
    /// The activation prompt stays hidden during a required secure reconnect or while the
    /// entitlement is unresolved.
    /// </summary>
    public bool ShowPremiumExtensionActivationRequest
        => !IsCloudSecureReconnectRequired
        && PremiumCommunicationEntitlementResolved
        && !PremiumCommunicationsEnabled;

    public bool ShowCloudBackupActivationRequest
        => !IsCloudSecureReconnectRequired
        && CloudBackupEntitlementResolved
        && !HasCloudBackupAccess;
}
