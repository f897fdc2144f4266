/*
 * Reacts to changes in the shell's bound settings through the partial hooks that
 * CommunityToolkit.Mvvm generates for [ObservableProperty] fields. Administration settings call
 * TryDemandOperation first, and on refusal they restore the stored value instead of saving. School
 * details, WhatsApp templates and auto-backup options are saved again on each edit. Other hooks
 * re-raise computed properties so the bindings refresh. Relay commands choose the OCR mode, open
 * the Document AI link and request a mobile snapshot publish, reporting results through
 * StatusMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellalia.Licensing;
using Wellalia.Licensing.Wpf;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    [ObservableProperty]
    private bool communicationTemplatesOffline;

    [ObservableProperty]
    private bool hasPremiumCommunicationAccess;

    [ObservableProperty]
    private bool isAlertSystemPaywallPresented;

    [ObservableProperty]
    private bool cloudBackupEntitlementResolved;

    [ObservableProperty]
    private bool autoBackupEnabled;

    [ObservableProperty]
    private DateTime? lastAutoBackupAt;

    /// <summary>
    /// On refusal, the backing field is written directly so the generated setter and this hook do
    /// not run again. PropertyChanged is then raised so the bound control shows the value returned
    /// by LoadUrgentAlertPopupEnabled again.
    /// </summary>
    partial void OnUrgentAlertPopupEnabledChanged(bool value)
    {
        if (!TryDemandOperation(AppOperation.ManageAdministration))
        {
            urgentAlertPopupEnabled = LoadUrgentAlertPopupEnabled();
            OnPropertyChanged(nameof(UrgentAlertPopupEnabled));
            return;
        }

        SaveUrgentAlertPopupEnabled(value);
    }

    partial void OnUrgentAlertCheckIntervalMinutesChanged(int value)
    {
        // The interval is held between 1 and 1440 minutes: 0 becomes 1, 5000 becomes 1440, and 30
        // stays 30.
        var normalized = Math.Clamp(value, 1, 1440);
        if (normalized != value)
        {
            // Re-raise normalized value and re-enter this partial with the in-range value.
            UrgentAlertCheckIntervalMinutes = normalized;
            // Returning here means only the nested, in-range call checks permission and saves, so
            // an out-of-range entry is saved once and not twice.
            return;
        }

        if (!TryDemandOperation(AppOperation.ManageAdministration))
        {
            // Same revert pattern as the popup setting: the field gets the stored interval and
            // only the change notification is raised.
            urgentAlertCheckIntervalMinutes = LoadUrgentAlertIntervalMinutes();
            OnPropertyChanged(nameof(UrgentAlertCheckIntervalMinutes));
            return;
        }

        SaveUrgentAlertIntervalMinutes(normalized);
    }

    /// <summary>
    /// The flag is set while this hook writes the property itself, so that nested call returns here
    /// instead of checking permission again.
    /// </summary>
    partial void OnMobileReadSyncEnabledChanged(bool value)
    {
        if (_isLoadingMobileReadSyncPreference)
        {
            return;
        }

        if (!TryDemandOperation(AppOperation.ManageAdministration))
        {
            // Setting the public property to !value goes back through the setter and this hook.
            // The flag makes that pass return at once, and the toggle returns to its previous
            // state.
            _isLoadingMobileReadSyncPreference = true;
            MobileReadSyncEnabled = !value;
            _isLoadingMobileReadSyncPreference = false;
            return;
        }

        // The preference is saved, then the snapshot publisher and contact inbox are switched on
        // or off when each is present, because of the null-conditional calls.
        PribeVo.App.Services.MobileOperationalSyncPreferenceService.Save(value);
        _operationalSnapshotPublisher?.SetEnabled(value);
        _mobileContactInbox?.SetEnabled(value);
    }


    [ObservableProperty]
    private ChoiceOption? selectedDisplayScaleOption;
    /// <summary>
    /// Changes made while the scale is being loaded, or a cleared selection, are ignored, so
    /// loading never reapplies the scale or shows a message.
    /// </summary>
    partial void OnSelectedDisplayScaleOptionChanged(ChoiceOption? value)
    {
        if (_isLoadingDisplayScale || value is null)
        {
            return;
        }

        ApplyDisplayScale(value.Value, showMessage: true);
    }

    [ObservableProperty]
    private OcrProcessingMode selectedOcrProcessingMode = OcrProcessingMode.Automatic;
    partial void OnSelectedOcrProcessingModeChanged(OcrProcessingMode value)
    {
        // The five Is*Selected flags are raised before the loading check, so the option buttons
        // follow the mode even during loading; only the save is skipped.
        OnPropertyChanged(nameof(IsAutomaticOcrSelected));
        OnPropertyChanged(nameof(IsFastOcrSelected));
        OnPropertyChanged(nameof(IsAdvancedOcrSelected));
        OnPropertyChanged(nameof(IsDocumentAiOcrSelected));
        OnPropertyChanged(nameof(IsCloudRecoveryOcrSelected));
        if (_isLoadingOcrProcessingMode)
        {
            return;
        }

        // The mode is stored per user, keyed by CurrentUser.Id.
        PribeVo.App.Services.OcrProcessingModePreferenceService.Save(CurrentUser.Id, value);
    }

    /// <summary>
    /// Each school field's hook calls SaveSchoolInfo, so every change to any one field saves the
    /// whole set of school details again.
    /// </summary>
    partial void OnSchoolNameChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolNameArChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolSubTitleChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolSubTitleArChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolAddressLine1Changed(string value) => SaveSchoolInfo();

    partial void OnSchoolAddressLine2Changed(string value) => SaveSchoolInfo();

    partial void OnSchoolAddressArChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolPhoneChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolMobileChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolEmailChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolAgreementNumberChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolTaxNumberChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolRibChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolDirectorChanged(string value) => SaveSchoolInfo();

    partial void OnSchoolLogoPathChanged(string value) => SaveSchoolInfo();

    /// <summary>
    /// Every French or Arabic template edit calls SaveWhatsAppTemplates for the full set of
    /// templates.
    /// </summary>
    partial void OnWhatsAppGeneralTemplateFrChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppGeneralTemplateArChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppDocumentsTemplateFrChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppDocumentsTemplateArChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppPaymentTemplateFrChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppPaymentTemplateArChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppExamAppointmentTemplateFrChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppExamAppointmentTemplateArChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppUrgentTemplateFrChanged(string value) => SaveWhatsAppTemplates();

    partial void OnWhatsAppUrgentTemplateArChanged(string value) => SaveWhatsAppTemplates();

    [ObservableProperty]
    private bool premiumCommunicationsEnabled;
    /// <summary>
    /// ShowPremiumExtensionActivationRequest is raised from this hook and the next one so the
    /// activation prompt refreshes when either value changes.
    /// </summary>
    partial void OnPremiumCommunicationsEnabledChanged(bool value) =>
        OnPropertyChanged(nameof(ShowPremiumExtensionActivationRequest));

    [ObservableProperty]
    private bool premiumCommunicationEntitlementResolved;
    partial void OnPremiumCommunicationEntitlementResolvedChanged(bool value) =>
        OnPropertyChanged(nameof(ShowPremiumExtensionActivationRequest));

    [RelayCommand]
    private void SetOcrProcessingMode(string? value)
    {
        // The argument is trimmed and lower-cased before matching, so " Hybrid " becomes "hybrid"
        // and maps to Advanced. Null or any unlisted text falls back to Automatic.
        var mode = value?.Trim().ToLowerInvariant() switch
        {
            "fast" => OcrProcessingMode.Fast,
            "advanced" or "hybrid" => OcrProcessingMode.Advanced,
            "documentai" or "document-ai" or "google" or "documentai-google" => OcrProcessingMode.DocumentAi,
            "cloudrecovery" or "cloud-recovery" or "pribevo-cloud" or "cloud"
                => OcrProcessingMode.CloudRecovery,
            _ => OcrProcessingMode.Automatic
        };

        // Assigning the property runs OnSelectedOcrProcessingModeChanged, which saves the mode
        // unless a load is in progress.
        SelectedOcrProcessingMode = mode;
        StatusMessage = $"Mode OCR : {ToOcrProcessingModeDisplay(mode)}.";
    }

    [RelayCommand]
    private void RefreshDocumentAiStatus() => RefreshOcrStatus();

    [RelayCommand]
    private void OpenDocumentAiDownload()
    {
        try
        {
            // A missing or whitespace-only link is reported and nothing is launched.
            if (string.IsNullOrWhiteSpace(DocumentAiDownloadUrl))
            {
                StatusMessage = "Aucun lien de préparation Document AI n'est configuré.";
                return;
            }

            // UseShellExecute lets the shell open the link with its default handler. Any exception
            // from the launch is caught and its message is shown in StatusMessage.
            Process.Start(new ProcessStartInfo
            {
                FileName = DocumentAiDownloadUrl,
                UseShellExecute = true
            });
            StatusMessage = "Page d'informations Document AI Google Cloud ouverte.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Ouverture Document AI impossible : {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanSyncMobileReadData))]
    private void SyncMobileReadData()
    {
        // Either Export or Edit access is enough to publish the mobile snapshot.
        var suiviMobileEligible = HasAccess(AppOperation.Export)
            || HasAccess(AppOperation.Edit);
        // The mobile package is the read-only snapshot the operational publisher uploads; an
        // eligible account asks for it at once.

        var suiviTask = suiviMobileEligible
            ? _operationalSnapshotPublisher?.RequestPublishAsync()
                ?? Task.CompletedTask
            : Task.CompletedTask;
        // The continuation runs on the default scheduler, and Dispatcher.BeginInvoke moves the
        // status update and the CanExecute refresh onto the UI thread. A missing publisher yields
        // a completed task, so an eligible account still gets the success text. A faulted publish
        // gets the fallback text.
        _ = suiviTask.ContinueWith(
            task => Dispatcher.BeginInvoke(() =>
            {
                var sent = suiviMobileEligible && !task.IsFaulted;
                StatusMessage = sent
                    ? "Données mobiles synchronisées. Android recevra le paquet lors de sa prochaine action."
                    : "Programme, horaires, documents et lecture seule mobile préparés. Le suivi mobile n'est pas inclus avec ce compte RH ou ce licensing.";
                SyncMobileReadDataCommand.NotifyCanExecuteChanged();
            }),
            TaskScheduler.Default);

        // Because BeginInvoke queues the continuation's update, the final message replaces this
        // one afterwards, even when the task has already completed.
        StatusMessage = suiviMobileEligible
            ? "Synchronisation mobile en cours..."
            : "Préparation du programme, horaires, documents et lecture seule mobile...";
    }

    partial void OnCloudBackupEntitlementResolvedChanged(bool value) =>
        OnPropertyChanged(nameof(ShowCloudBackupActivationRequest));

    /// <summary>
    /// A required secure reconnect affects both activation prompts, so both are raised.
    /// </summary>
    partial void OnIsCloudSecureReconnectRequiredChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPremiumExtensionActivationRequest));
        OnPropertyChanged(nameof(ShowCloudBackupActivationRequest));
    }

    partial void OnHasCloudBackupAccessChanged(bool value) =>
        OnPropertyChanged(nameof(ShowCloudBackupActivationRequest));

    partial void OnSelectedCloudBackupChanged(PribeVoCloudBackupItem? value) =>
        OnPropertyChanged(nameof(CloudBackupSelectedText));

    /// <summary>
    /// Each of the four auto-backup values triggers SaveAutoBackupSettings, so the whole group is
    /// saved on any single change.
    /// </summary>
    partial void OnAutoBackupEnabledChanged(bool value) => SaveAutoBackupSettings();

    partial void OnAutoBackupFolderChanged(string value) => SaveAutoBackupSettings();

    partial void OnAutoBackupRetentionCountChanged(int value) => SaveAutoBackupSettings();

    partial void OnLastAutoBackupAtChanged(DateTime? value)
    {
        // LastAutoBackupText is derived from this timestamp and is refreshed before the settings
        // are saved.
        OnPropertyChanged(nameof(LastAutoBackupText));
        SaveAutoBackupSettings();
    }

    partial void OnUserAccountsChanged(ObservableCollection<UserPermissionItem>? oldValue, ObservableCollection<UserPermissionItem> newValue)
    {
        // Handlers are removed from the replaced list's items so they stop reporting permission
        // edits to this view model.
        if (oldValue is not null)
        {
            foreach (var item in oldValue)
            {
                item.PropertyChanged -= OnUserPermissionItemPropertyChanged;
            }
        }

        // Only items present in the new collection when it is assigned are subscribed here.
        foreach (var item in newValue)
        {
            item.PropertyChanged += OnUserPermissionItemPropertyChanged;
        }

        // The account counts, pending-change flag and capability flags all depend on the list, so
        // each is raised and the phone projection is rebuilt.
        OnPropertyChanged(nameof(ActiveUserAccountCount));
        OnPropertyChanged(nameof(InactiveUserAccountCount));
        OnPropertyChanged(nameof(AdministratorAccountCount));
        OnPropertyChanged(nameof(HasPendingUserPermissionChanges));
        OnPropertyChanged(nameof(CanReplaceUserAccountList));
        OnPropertyChanged(nameof(CanManageSelectedUserMobileAccess));
        RebuildPhoneManagementProjection();
    }

    partial void OnSelectedUserAccountChanged(UserPermissionItem? value)
    {
        // Mobile-access capability and the phone projection depend on the selected account, so
        // both are refreshed.
        OnPropertyChanged(nameof(CanManageSelectedUserMobileAccess));
        RebuildSelectedPhoneProjection();
    }

    [ObservableProperty]
    private string cloudBackupSelectedText = "Aucune sauvegarde cloud sélectionnée";

    [ObservableProperty]
    private string licenseStatusText = "Communication avec le serveur Wellalia...";
    partial void OnLicenseStatusTextChanged(string value)
    {
        // The two titles depend on the status text and are re-raised when it changes.
        OnPropertyChanged(nameof(LicenseStatusTitle));
        OnPropertyChanged(nameof(AboutLicenseStatusTitle));
    }

    partial void OnLicenseStatusAccentChanged(string value)
    {
        // The status brush and About icon depend on the accent value.
        OnPropertyChanged(nameof(LicenseStatusBrush));
        OnPropertyChanged(nameof(AboutLicenseStatusIcon));
    }

    partial void OnLicenseKeyTextChanged(string value)
    {
        // LicenseKey is re-raised whenever the entered key text changes.
        OnPropertyChanged(nameof(LicenseKey));
    }
}
