/*
 * Holds the bindable status texts and flags for the shell's license, trial, update, about, cloud
 * backup and mobile sync displays. The CommunityToolkit source generator turns every field here
 * into a public property that raises change notification. Several cloud and mobile fields also
 * make the generator raise CanExecuteChanged on the listed commands, so those commands' enabled
 * state is re-evaluated whenever the field is set.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Timers;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// Default text shown until something assigns the generated LicenseExpiresText property.
    /// </summary>
    [ObservableProperty]
    private string licenseExpiresText = "Non activée";

    [ObservableProperty]
    private string licenseOnlinePolicyText = "Le contrôle en ligne sera demandé lors de l'activation.";

    [ObservableProperty]
    private string licenseLastCheckedText = "Dernier contrôle en ligne : aucun";

    [ObservableProperty]
    private bool isTrialLicense;

    [ObservableProperty]
    private string trialRemainingText = "Période d'essai : non calculée";

    /// <summary>
    /// The interval mentioned here is only part of the default message; this field does not
    /// schedule anything.
    /// </summary>
    [ObservableProperty]
    private string licenseUpdateStatus = "Les mises à jour payantes se vérifient au lancement puis toutes les 2 minutes.";

    [ObservableProperty]
    private bool isLicenseUpdateAvailable;

    [ObservableProperty]
    private bool isAboutBusy;

    [ObservableProperty]
    private string aboutSupportStatus = "Confidentialité et RGPD prêts";

    /// <summary>
    /// A change to the busy flag re-queries the CanExecute of all five cloud commands, so their
    /// enabled state follows the busy state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCloudBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCloudBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCloudBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(ImportCloudRecoveryPackageCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReconnectCloudAccountCommand))]
    private bool isCloudBackupBusy;

    [ObservableProperty]
    private string cloudBackupStatus = "Sauvegardes cloud disponibles pour licence Pro ou Admin";

    [ObservableProperty]
    private string cloudBackupEntitlementText = "5 sauvegardes securisees par utilisateur. RGPD et securite des donnees verifies.";

    /// <summary>
    /// Starts as true, and any change re-queries ReconnectCloudAccountCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReconnectCloudAccountCommand))]
    private bool isCloudSecureReconnectRequired = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCloudBackupCommand))]
    private bool mayCreateCloudBackup;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCloudBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCloudBackupCommand))]
    private bool hasCloudBackupAccess;

    /// <summary>
    /// Restore and delete are re-queried both here and by hasCloudBackupAccess, so their enabled
    /// state is refreshed when either access or the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCloudBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCloudBackupCommand))]
    private PribeVoCloudBackupItem? selectedCloudBackup;

    /// <summary>
    /// Toggling this re-queries SyncMobileReadDataCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SyncMobileReadDataCommand))]
    private bool mobileReadSyncEnabled;

    [ObservableProperty]
    private string mobileReadSyncStatus = "Application mobile en lecture seule : synchronisation manuelle";

    /// <summary>
    /// Starts at 1.0 until a value is assigned.
    /// </summary>
    [ObservableProperty]
    private double effectiveDisplayScale = 1.0;

}
