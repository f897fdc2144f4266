using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PribeVo.App.Services;
using PribeVo.App.Views;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using System.Windows;
using System.Windows.Threading;
using WinClipboard = System.Windows.Clipboard;
using WinMessageBox = System.Windows.MessageBox;
using WinSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WinUserControl = System.Windows.Controls.UserControl;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Provides ShellViewModel behavior for the WPF application.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// Stores module key.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentModuleKey))]
    private ModuleItemViewModel selectedModule;

    /// <summary>
    /// Stores is students selected.
    /// </summary>
    [ObservableProperty]
    private bool isStudentsSelected;

    /// <summary>
    /// Stores is archives selected.
    /// </summary>
    [ObservableProperty]
    private bool isArchivesSelected;

    /// <summary>
    /// Stores is instructors selected.
    /// </summary>
    [ObservableProperty]
    private bool isInstructorsSelected;

    /// <summary>
    /// Stores is vehicles selected.
    /// </summary>
    [ObservableProperty]
    private bool isVehiclesSelected;

    /// <summary>
    /// Stores is lessons selected.
    /// </summary>
    [ObservableProperty]
    private bool isLessonsSelected;

    /// <summary>
    /// Stores is payments selected.
    /// </summary>
    [ObservableProperty]
    private bool isPaymentsSelected;

    /// <summary>
    /// Stores is expenses selected.
    /// </summary>
    [ObservableProperty]
    private bool isExpensesSelected;

    /// <summary>
    /// Stores is reports selected.
    /// </summary>
    [ObservableProperty]
    private bool isReportsSelected;

    /// <summary>
    /// Stores is administration selected.
    /// </summary>
    [ObservableProperty]
    private bool isAdministrationSelected;

    /// <summary>
    /// Stores is administration child selected.
    /// </summary>
    [ObservableProperty]
    private bool isAdministrationChildSelected;

    /// <summary>
    /// Stores is exams selected.
    /// </summary>
    [ObservableProperty]
    private bool isExamsSelected;

    /// <summary>
    /// Stores is practice selected.
    /// </summary>
    [ObservableProperty]
    private bool isPracticeSelected;

    /// <summary>
    /// Stores is permits selected.
    /// </summary>
    [ObservableProperty]
    private bool isPermitsSelected;

    /// <summary>
    /// Stores is dossiers selected.
    /// </summary>
    [ObservableProperty]
    private bool isDossiersSelected;

    /// <summary>
    /// Stores is smart import selected.
    /// </summary>
    [ObservableProperty]
    private bool isSmartImportSelected;

    /// <summary>
    /// Stores is settings selected.
    /// </summary>
    [ObservableProperty]
    private bool isSettingsSelected;

    /// <summary>
    /// Stores is license selected.
    /// </summary>
    [ObservableProperty]
    private bool isLicenseSelected;

    /// <summary>
    /// Stores is paid extensions selected.
    /// </summary>
    [ObservableProperty]
    private bool isPaidExtensionsSelected;

    /// <summary>
    /// Stores is backups selected.
    /// </summary>
    [ObservableProperty]
    private bool isBackupsSelected;

    /// <summary>
    /// Stores is template suggestions selected.
    /// </summary>
    [ObservableProperty]
    private bool isTemplateSuggestionsSelected;

    /// <summary>
    /// Stores is permissions selected.
    /// </summary>
    [ObservableProperty]
    private bool isPermissionsSelected;

    /// <summary>
    /// Stores is phone management selected.
    /// </summary>
    [ObservableProperty]
    private bool isPhoneManagementSelected;

    /// <summary>
    /// Stores is contact records selected.
    /// </summary>
    [ObservableProperty]
    private bool isContactRecordsSelected;

    /// <summary>
    /// Stores is audit logs selected.
    /// </summary>
    [ObservableProperty]
    private bool isAuditLogsSelected;

    /// <summary>
    /// Stores is school info selected.
    /// </summary>
    [ObservableProperty]
    private bool isSchoolInfoSelected;

    /// <summary>
    /// Stores is about selected.
    /// </summary>
    [ObservableProperty]
    private bool isAboutSelected;

    /// <summary>
    /// Stores is action center selected.
    /// </summary>
    [ObservableProperty]
    private bool isActionCenterSelected;

    /// <summary>
    /// Stores is database maintenance busy.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupDatabaseCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreDatabaseCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckDatabaseHealthCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateLocalBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreSelectedLocalBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSelectedLocalBackupCommand))]
    private bool isDatabaseMaintenanceBusy;

}
