/*
 * Holds observable workspace state for the shell: the local backup selection and catalog status,
 * phone-device counts, the selected user account, and busy flags for phone, user and license work.
 * The CommunityToolkit source generator turns each field into a public property whose setter
 * raises change notifications, and the attributes add notifications so dependent properties and
 * command availability refresh together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;
using PribeVo.App.Views;
using PribeVo.Core.Services;
using PribeVo.Data;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.Windows;
using System.Windows.Threading;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// Changing the selection re-checks whether the restore and delete commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreSelectedLocalBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedLocalBackupCommand))]
    private LocalBackupItemViewModel? selectedLocalBackup;

    [ObservableProperty]
    private string localBackupCatalogStatus = "جاري تحميل النسخ المحلية...";

    /// <summary>
    /// Both this and the history count feed the same three derived properties, so a change to
    /// either raises all three.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPhoneDevices))]
    [NotifyPropertyChangedFor(nameof(SelectedPhoneDisplayCount))]
    [NotifyPropertyChangedFor(nameof(HasVerifiedEmptyPhoneSelection))]
    private int selectedPhoneTotalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPhoneDevices))]
    [NotifyPropertyChangedFor(nameof(SelectedPhoneDisplayCount))]
    [NotifyPropertyChangedFor(nameof(HasVerifiedEmptyPhoneSelection))]
    private int selectedPhoneHistoryCount;

    [ObservableProperty]
    private int selectedPhoneActiveCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPhoneOverflow))]
    private int selectedPhoneOverflowCount;

    [ObservableProperty]
    private bool isPhoneManagementBusy;

    [ObservableProperty]
    private bool isPhoneManagementEndpointAvailable;

    /// <summary>
    /// Selection also re-checks the add command, unlike the busy flag below.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddUserAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedUserPermissionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetSelectedUserPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteUserAccountCommand))]
    private UserPermissionItem? selectedUserAccount;

    /// <summary>
    /// Toggling busy re-checks save, reset and delete, but not add.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSelectedUserPermissionsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetSelectedUserPasswordCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteUserAccountCommand))]
    private bool isUserPermissionsBusy;

    [ObservableProperty]
    private bool isLicenseBusy;

}
