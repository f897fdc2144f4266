/*
 * Holds the shell's bindable state and the constructor that assembles the whole application around
 * the signed-in user. The constructor first wires the license, access and mobile services, then
 * restores saved preferences into backing fields, and starts three dispatcher timers. It then
 * creates every module view model and links them through callbacks and change events, so that an
 * edit in one module reloads the modules that depend on it. Last, it builds the navigation list,
 * selects the first visible module and starts several background loads without awaiting them. One
 * mobile snapshot identity store is created lazily and shared by every mobile service, so they all
 * use the same instance.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Wellalia.Licensing;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using PribeVo.App;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Licensing;
using PribeVo.Core.Services;
using PribeVo.Core.Security;
using PribeVo.Data;
using PribeVo.Data.Mobile;
using Microsoft.EntityFrameworkCore;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// Read twice: the constructor applies its cached links at once, and
    /// RefreshPublicSocialLinksAsync is started at the end of the constructor.
    /// </summary>
    private readonly PribeVoPublicSocialLinksService _publicSocialLinksService = new();
    /// <summary>
    /// Each gate is created with one slot, so only one holder at a time can pass it; a second
    /// caller waits or fails its wait until the first releases it.
    /// </summary>
    private readonly SemaphoreSlim _licenseRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _accessRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _phoneManagementRefreshGate = new(1, 1);
    /// <summary>
    /// Keyed case-insensitively by module key, so "Dashboard" and "dashboard" refer to the same
    /// load task.
    /// </summary>
    private readonly Dictionary<string, Task> _moduleLoadTasks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DateTime.MinValue stands for "no access refresh recorded yet".
    /// </summary>
    private DateTime _lastAccessRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Starts as an empty array rather than null, so code can enumerate it before any phone data
    /// has arrived.
    /// </summary>
    private IReadOnlyList<MobileTeamMemberDescriptor> _phoneManagementMembers = Array.Empty<MobileTeamMemberDescriptor>();

    public ObservableCollection<ChoiceOption> DisplayScaleOptions { get; } = new();

    public ObservableCollection<AboutSocialLinkViewModel> AboutSocialLinks { get; } = new();

    /// <summary>
    /// The generated IsDashboardSelected property starts true, which matches the constructor
    /// selecting the first module, the dashboard, before any navigation.
    /// </summary>
    [ObservableProperty]
    private bool isDashboardSelected = true;

    [ObservableProperty]
    private string databaseMaintenanceStatus = string.Empty;

    [ObservableProperty]
    private string databaseHealthTitle = string.Empty;

    [ObservableProperty]
    private string databaseHealthDetail = string.Empty;

    /// <summary>
    /// Accent values are hex colour strings; the health title and detail are only filled with the
    /// localized "not checked" texts in the constructor.
    /// </summary>
    [ObservableProperty]
    private string databaseHealthAccent = "#64748B";

    [ObservableProperty]
    private ObservableCollection<LocalBackupItemViewModel> localBackups = new();

    [ObservableProperty]
    private ObservableCollection<UserPermissionItem> userAccounts = new();

    [ObservableProperty]
    private ObservableCollection<PhoneDashboardDeviceItem> selectedPhoneDevicesPreview = new();

    [ObservableProperty]
    private string phoneManagementStatusText = string.Empty;

    [ObservableProperty]
    private string userPermissionsStatus = string.Empty;

    [ObservableProperty]
    private string licenseStatusBadge = string.Empty;

    [ObservableProperty]
    private string licenseStatusDetail = string.Empty;

    [ObservableProperty]
    private string licenseStatusAccent = "#2D6A4F";

    [ObservableProperty]
    private string licenseCustomerName = string.Empty;

    [ObservableProperty]
    private string licenseCustomerEmail = string.Empty;

    [ObservableProperty]
    private string licenseEdition = string.Empty;

    /// <summary>
    /// A dash is shown for the license key until license data has been applied.
    /// </summary>
    [ObservableProperty]
    private string licenseKeyText = "-";

    [ObservableProperty]
    private string licenseProductCode = "PRIBEVO";

    [ObservableProperty]
    private string licensePortalLink = string.Empty;

    [ObservableProperty]
    private string licensePortalUser = "-";

    [ObservableProperty]
    private string licenseProviderName = "Wellalia";

    [ObservableProperty]
    private string licenseIssuedText = string.Empty;

    [ObservableProperty]
    private string licenseUpdateVersion = string.Empty;

    [ObservableProperty]
    private string cloudBackupUsageText = "-";

    [ObservableProperty]
    private ObservableCollection<PribeVoCloudBackupItem> cloudBackups = new();

    /// <summary>
    /// The constructor calls LoadAutoBackupSettings after these initialisers have run.
    /// </summary>
    [ObservableProperty]
    private string autoBackupFolder = DefaultAutoBackupFolder;

    /// <summary>
    /// Retention count and folder are defaults for automatic backups until saved settings are
    /// loaded.
    /// </summary>
    [ObservableProperty]
    private int autoBackupRetentionCount = 7;

    /// <summary>
    /// Both urgent-alert values are overwritten in the constructor by LoadUrgentAlertPopupEnabled
    /// and LoadUrgentAlertIntervalMinutes.
    /// </summary>
    [ObservableProperty]
    private bool urgentAlertPopupEnabled = true;

    [ObservableProperty]
    private int urgentAlertCheckIntervalMinutes = 15;

    /// <summary>
    /// These are the initial school identity values, in French and Arabic pairs where both exist;
    /// the constructor calls LoadSchoolInfo after they are set.
    /// </summary>
    [ObservableProperty]
    private string schoolName = "PribeVo";

    [ObservableProperty]
    private string schoolNameAr = "بيرميس برو";

    [ObservableProperty]
    private string schoolSubTitle = "Etablissement de formation a la conduite";

    [ObservableProperty]
    private string schoolSubTitleAr = "مؤسسة لتعليم السياقة";

    [ObservableProperty]
    private string schoolAddressLine1 = "Rue Exemple";

    [ObservableProperty]
    private string schoolAddressLine2 = "Ville Exemple";

    [ObservableProperty]
    private string schoolAddressAr = "مدينة المثال";

    [ObservableProperty]
    private string schoolPhone = "+000 0 00 00 00 00";

    [ObservableProperty]
    private string schoolMobile = string.Empty;

    [ObservableProperty]
    private string schoolEmail = "contact@school.example";

    [ObservableProperty]
    private string schoolAgreementNumber = "N/A";

    [ObservableProperty]
    private string schoolTaxNumber = string.Empty;

    [ObservableProperty]
    private string schoolRib = string.Empty;

    [ObservableProperty]
    private string schoolDirector = "Administrateur";

    [ObservableProperty]
    private string schoolLogoPath = string.Empty;

    /// <summary>
    /// Each WhatsApp template has a French and an Arabic form. They use brace tokens such as
    /// {candidate}, {school} and {dossier}, which must keep their exact spelling for any code that
    /// fills them in. LoadWhatsAppTemplates runs later in the constructor.
    /// </summary>
    [ObservableProperty]
    private string whatsAppGeneralTemplateFr =
        "Bonjour {candidate}, c'est {school}. Merci de nous contacter concernant votre dossier {dossier}.";

    [ObservableProperty]
    private string whatsAppGeneralTemplateAr =
        "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا بخصوص ملفكم {dossier}.";

    [ObservableProperty]
    private string whatsAppDocumentsTemplateFr =
        "Bonjour {candidate}, merci de completer les pieces manquantes de votre dossier: {missingDocuments}.";

    [ObservableProperty]
    private string whatsAppDocumentsTemplateAr =
        "السلام عليكم {candidate}، يرجى إكمال الوثائق الناقصة: {missingDocuments}.";

    [ObservableProperty]
    private string whatsAppPaymentTemplateFr =
        "Bonjour {candidate}, merci de passer a {school} pour regulariser votre paiement. Reste a payer: {remainingAmount}.";

    [ObservableProperty]
    private string whatsAppPaymentTemplateAr =
        "السلام عليكم {candidate}، يرجى التقدم إلى {school} لتسوية الدفع. الباقي: {remainingAmount}.";

    /// <summary>
    /// Unlike the others, the exam template spans three lines joined by \n and carries exam tokens:
    /// type, date, time, center, wilaya and map link.
    /// </summary>
    [ObservableProperty]
    private string whatsAppExamAppointmentTemplateFr =
        "Bonjour {candidate}, votre examen de {examType} est prévu le {examDate} à {examTime}, au centre {examCenter}, {examWilaya}.\n" +
        "Localisation Google Maps : {examMapLink}\n" +
        "Merci de vous présenter en avance avec votre convocation et une pièce d’identité. — {school}";

    [ObservableProperty]
    private string whatsAppExamAppointmentTemplateAr =
        "السلام عليكم {candidate}، نعلمكم أن امتحان {examType} مبرمج يوم {examDate} على الساعة {examTime}، " +
        "في مركز {examCenter}، {examWilaya}.\n" +
        "رابط الموقع على خرائط Google: {examMapLink}\n" +
        "يرجى الحضور مسبقاً مع الاستدعاء ووثيقة الهوية. — {school}";

    [ObservableProperty]
    private string whatsAppUrgentTemplateFr =
        "Bonjour {candidate}, c'est {school}. Merci de nous contacter rapidement concernant votre dossier {dossier}.";

    [ObservableProperty]
    private string whatsAppUrgentTemplateAr =
        "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا في أقرب وقت بخصوص ملفكم {dossier}.";

    /// <summary>
    /// Exposed as a read-only property with a fixed collection, so bindings keep the same instance
    /// and only its items change.
    /// </summary>
    public ObservableCollection<CommunicationTemplatePreviewViewModel> CommunicationTemplates { get; } = new();

    [ObservableProperty]
    private string paidExtensionsStatus = string.Empty;

    [ObservableProperty]
    private string communicationTemplateSuggestionTitle = string.Empty;

    [ObservableProperty]
    private string communicationTemplateSuggestionText = string.Empty;

    [ObservableProperty]
    private string communicationTemplateSuggestionStatus = string.Empty;

    /// <summary>
    /// The suggestion subject starts as the key "feature".
    /// </summary>
    [ObservableProperty]
    private string selectedSuggestionSubject = "feature";

    /// <summary>
    /// Rebuilt by RefreshRoleOptions once during construction and again on every culture change.
    /// </summary>
    public UserRoleOptions RoleOptions { get; } = new();

    /// <summary>
    /// Order matters here. Services and the access gate are created before anything that receives
    /// them. Saved preferences are written to backing fields directly, which skips the toolkit's
    /// change notifications and On...Changed hooks during setup. The navigation list is built only
    /// after RefreshRoleOptions and the language handler exist.
    /// </summary>
    public ShellViewModel(
        User currentUser,
        IAuthService authService,
        ILanguageService languageService,
        IAppDbContextFactory dbContextFactory,
        WellaliaLocalLicenseService licenseService,
        ILicenseAccessStateUpdater licenseAccessState,
        IUserAccessStateUpdater userAccessState,
        Action onLogout)
    {
        CurrentUser = currentUser;
        _authService = authService;
        _dbContextFactory = dbContextFactory;
        _licenseService = licenseService;
        // Both services take the license service, which ties template and cloud backup access to
        // the current license.
        CommunicationTemplateService = new PribeVoCommunicationTemplateService(licenseService);
        _cloudBackupService = new PribeVoCloudBackupService(licenseService, dbContextFactory);
        _licenseAccessState = licenseAccessState;
        _userAccessState = userAccessState;
        // Combines license state and user access state, so one gate can decide whether an
        // operation is allowed.
        _authorizationGate = new OperationAuthorizationGate(licenseAccessState, userAccessState);
        _currentUserAccessRefreshService = new CurrentUserAccessRefreshService(
            dbContextFactory,
            userAccessState);
        // After this subscription, license access changes reach OnLicenseAccessChanged for the
        // lifetime of this instance.
        _licenseAccessState.Changed += OnLicenseAccessChanged;
        Language = languageService;
        ApplyPublicSocialLinks(_publicSocialLinksService.LoadCached());
        InitializeDisplayScale();
        // The flag is true only while the saved OCR mode for this user id is read, so code that
        // checks it can tell this load apart from a user change.
        _isLoadingOcrProcessingMode = true;
        selectedOcrProcessingMode = OcrProcessingModePreferenceService.Load(currentUser.Id);
        _isLoadingOcrProcessingMode = false;
        RefreshDocumentAiStatus();
        // The backing fields are assigned directly, so the localized "not checked" texts are in
        // place before the view first binds.
        databaseHealthTitle = languageService["DatabaseHealthNotChecked"];
        databaseHealthDetail = languageService["DatabaseHealthNotCheckedDetail"];
        // These static services hold the current user and license state for code that has no
        // reference to this view model.
        AuditLogService.SetCurrentUser(currentUser);
        AppPermissionService.SetCurrentUser(currentUser);
        AppPermissionService.SetLicenseAccessState(licenseAccessState);
        // DispatcherTimer ticks run on the dispatcher of the thread that created them, here the UI
        // thread, so the tick handlers can touch bindable state. License expiry and heartbeat tick
        // every 30 seconds.
        _licenseExpiryTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _licenseExpiryTimer.Tick += OnLicenseExpiryTimerTick;
        _licenseExpiryTimer.Start();
        _licenseHeartbeatTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _licenseHeartbeatTimer.Tick += OnLicenseHeartbeatTimerTick;
        _licenseHeartbeatTimer.Start();
        // Access refresh ticks more often, every 10 seconds.
        _accessRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _accessRefreshTimer.Tick += OnAccessRefreshTimerTick;
        _accessRefreshTimer.Start();
        // The null-conditional subscription skips the Activated hook when no WPF Application is
        // running.
        Application.Current?.Activated += OnApplicationActivated;
        urgentAlertPopupEnabled = LoadUrgentAlertPopupEnabled();
        urgentAlertCheckIntervalMinutes = LoadUrgentAlertIntervalMinutes();
        LoadAutoBackupSettings();
        LoadSchoolInfo();
        // The flag brackets the direct write to mobileReadSyncEnabled, and that value is then
        // passed to the publisher and the contact inbox.
        _isLoadingMobileReadSyncPreference = true;
        mobileReadSyncEnabled = MobileOperationalSyncPreferenceService.Load();
        _isLoadingMobileReadSyncPreference = false;
        // Lazy defers creating the store until its first Value read. The same Lazy is handed to
        // the companion, publisher, document capture and contact inbox services, so they share one
        // store.
        Lazy<MobileSnapshotIdentityStore> mobileSnapshotIdentityStore = new(
            () => new MobileSnapshotIdentityStore());
        MobileTeamAccessService = new PribeVoMobileTeamAccessService(licenseService);
        MobileCompanionService = new PribeVoMobileCompanionService(licenseService, mobileSnapshotIdentityStore);
        // CanManagePayments is passed as a lambda, so the publisher reads the current value each
        // time. UpdateMobileReadSyncState is the callback it uses to report its state back to the
        // shell.
        _operationalSnapshotPublisher = new PribeVoOperationalSnapshotPublisher(
            dbContextFactory,
            licenseService,
            CreateMobileSchoolSnapshot,
            () => CanManagePayments,
            UpdateMobileReadSyncState,
            mobileReadSyncEnabled,
            mobileSnapshotIdentityStore);
        if (mobileReadSyncEnabled)
        {
            // The first snapshot is published two seconds after startup, and only when mobile read
            // sync is enabled.
            _operationalSnapshotPublisher.Schedule(TimeSpan.FromSeconds(2));
        }
        LoadWhatsAppTemplates();
        // EffectivePermissions.CanManagePayments is evaluated once here and passed as a value,
        // while IsAdmin is passed as a lambda and read each time.
        Dashboard = new DashboardViewModel(
            dbContextFactory,
            languageService,
            EffectivePermissions.CanManagePayments,
            () => IsAdmin);
        ActionCenter = new CandidateActionCenterViewModel(
            dbContextFactory,
            languageService);
        MobileDocumentCaptureService = new PribeVoMobileDocumentCaptureService(
            dbContextFactory,
            licenseService,
            licenseAccessState,
            userAccessState,
            mobileSnapshotIdentityStore,
            MobileTeamAccessService,
            currentUser);
        // Admin and delete rights are passed as lambdas, so search always checks the current
        // values.
        GlobalSearch = new GlobalSearchViewModel(dbContextFactory, languageService, () => IsAdmin, () => CanDeleteRecords);
        Students = new StudentsViewModel(dbContextFactory, languageService);
        Archives = new ArchivesViewModel(dbContextFactory, languageService);
        Instructors = new InstructorsViewModel(dbContextFactory, languageService);
        Vehicles = new VehiclesViewModel(dbContextFactory, languageService);
        Lessons = new LessonsViewModel(dbContextFactory, languageService);
        Payments = new PaymentsViewModel(dbContextFactory, languageService);
        Expenses = new ExpensesViewModel(dbContextFactory, languageService);
        Reports = new ReportsViewModel(dbContextFactory, languageService, CommunicationTemplateService);
        // A contact from Reports is logged against the candidate, so it needs the right to edit
        // records.
        Reports.DemandContactOperation = () => DemandOperation(AppOperation.Edit);
        Exams = new ExamsViewModel(dbContextFactory, languageService);
        Practice = new PracticeExamViewModel(languageService, dbContextFactory);
        PermitTypes = new PermitTypesViewModel(dbContextFactory, languageService);
        Dossiers = new DossiersViewModel(dbContextFactory, languageService);
        // The DemandOperation method group is passed, so contact records can demand any operation
        // type on their own.
        ContactRecords = new ContactRecordsViewModel(
            dbContextFactory,
            languageService,
            DemandOperation);
        // This callback is set before _mobileContactInbox is created on the next statement; the ?.
        // makes an early call do nothing instead of throwing.
        ContactRecords.RequestMobileRefresh = () => _mobileContactInbox?.RefreshNow();
        _mobileContactInbox = new PribeVoMobileContactInboxService(
            dbContextFactory,
            licenseService,
            licenseAccessState,
            userAccessState,
            mobileSnapshotIdentityStore,
            currentUser,
            RefreshContactRecordsAfterMobileImportAsync,
            mobileReadSyncEnabled);
        AuditLogs = new AuditLogsViewModel(dbContextFactory, languageService, _authorizationGate);
        // Smart import demands administration rights through a callback, reloads data after import
        // and can navigate to the students module.
        SmartImport = new SmartImportViewModel(
            dbContextFactory,
            languageService,
            _authorizationGate,
            currentUser,
            () => DemandOperation(AppOperation.ManageAdministration),
            RefreshAfterSmartImportAsync,
            () => NavigateTo("students"));
        // The provider reads PermitTypes.PermitTypes on every call, so students always see the
        // current permit list.
        Students.PermitTypeProvider = () => PermitTypes.PermitTypes;
        // A student change hands the dossiers and archives keys, with their loaders, to
        // ReloadModuleIfLoaded.
        Students.StudentsChanged += (_, _) =>
        {
            ReloadModuleIfLoaded("dossiers", Dossiers.LoadAsync);
            ReloadModuleIfLoaded("archives", Archives.LoadAsync);
        };
        // An archive change touches four modules. Students reload through
        // LoadStudentsWorkspaceAsync rather than Students.LoadAsync.
        Archives.ArchivesChanged += (_, _) =>
        {
            ReloadModuleIfLoaded("students", LoadStudentsWorkspaceAsync);
            ReloadModuleIfLoaded("dossiers", Dossiers.LoadAsync);
            ReloadModuleIfLoaded("dashboard", Dashboard.LoadAsync);
            ReloadModuleIfLoaded("actioncenter", ActionCenter.LoadAsync);
        };
        _onLogout = onLogout;

        Language.PropertyChanged += (_, args) =>
        {
            // Only culture changes matter; any other language property change returns at once.
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
            {
                return;
            }

            // RoleLabel and LastAutoBackupText are raised by hand because they are computed from
            // Language and have no backing field.
            OnPropertyChanged(nameof(RoleLabel));
            OnPropertyChanged(nameof(LastAutoBackupText));
            UpdateMobileReadSyncState(_mobileReadSyncState);
            RebuildDisplayScaleOptions();
            RefreshRoleOptions();
            // The license refresh is started without awaiting it; forceOnlineCheck false asks for
            // no forced online check.
            _ = RefreshLicenseCoreAsync(forceOnlineCheck: false);
            ReloadModuleIfLoaded("actioncenter", ActionCenter.LoadAsync);
            // Local backups are reloaded only while the backups module is shown.
            if (IsBackupsSelected)
            {
                _ = LoadLocalBackupsAsync();
            }
            RebuildPhoneManagementProjection();
            UpdatePhoneManagementStatusText();
            RefreshDocumentAiStatus();
        };

        RefreshRoleOptions();

        // The array order is the navigation order, and its first visible entry becomes the start
        // page. Some entries carry a PermissionKey, others a positional true flag; IsModuleVisible
        // decides which ones appear.
        _allModules = new[]
        {
            new ModuleItemViewModel("dashboard", "Dashboard", PackIconKind.ViewDashboardOutline),
            new ModuleItemViewModel("actioncenter", "ActionCenter", PackIconKind.AccountAlertOutline),
            new ModuleItemViewModel("students", "Students", PackIconKind.AccountGroupOutline),
            new ModuleItemViewModel("archives", "Archives", PackIconKind.ArchiveOutline, PermissionKey: "archives"),
            new ModuleItemViewModel("dossiers", "Dossiers", PackIconKind.FolderAccountOutline),
            new ModuleItemViewModel("contactrecords", "ContactRecords", PackIconKind.MapMarkerPathOutline, true),
            new ModuleItemViewModel("lessons", "Lessons", PackIconKind.CalendarCheckOutline),
            new ModuleItemViewModel("exams", "Exams", PackIconKind.ClipboardCheckOutline),
            new ModuleItemViewModel("practice", "PracticeExam", PackIconKind.ClipboardCheckOutline),
            new ModuleItemViewModel("instructors", "Instructors", PackIconKind.AccountTieHatOutline, true),
            new ModuleItemViewModel("vehicles", "Vehicles", PackIconKind.CarOutline, true),
            new ModuleItemViewModel("payments", "Payments", PackIconKind.CashMultiple, PermissionKey: "payments"),
            new ModuleItemViewModel("expenses", "Expenses", PackIconKind.CashMinus, PermissionKey: "expenses"),
            new ModuleItemViewModel("reports", "Reports", PackIconKind.ClipboardArrowUp, true),
            new ModuleItemViewModel("administration", "AdministrationHub", PackIconKind.AccountCog, true),
            new ModuleItemViewModel("schoolinfo", "SchoolInfoSettings", PackIconKind.OfficeBuildingMarkerOutline, true),
            new ModuleItemViewModel("permits", "PermitTypes", PackIconKind.DriversLicense, true),
            new ModuleItemViewModel("permissions", "RolesAndPermissions", PackIconKind.AccountLockOutline, true),
            new ModuleItemViewModel("phones", "PhoneManagement", PackIconKind.CellphoneLink, true),
            new ModuleItemViewModel("auditlogs", "AuditLogs", PackIconKind.ClipboardArrowUp, PermissionKey: "audit"),
            new ModuleItemViewModel("backups", "Backups", PackIconKind.CloudUploadOutline, PermissionKey: "backups"),
            new ModuleItemViewModel("smartimport", "SmartImport", PackIconKind.CreationOutline, true),
            new ModuleItemViewModel("license", "License", PackIconKind.Passport, true),
            new ModuleItemViewModel("paidextensions", "PaidExtensions", PackIconKind.NewBox),
            new ModuleItemViewModel("templatesuggestions", "TemplateSuggestions", PackIconKind.LightbulbOnOutline),
            new ModuleItemViewModel("settings", "Settings", PackIconKind.Cog, true),
            new ModuleItemViewModel("about", "About", PackIconKind.InformationOutline)
        };

        // Modules[0] throws ArgumentOutOfRangeException if IsModuleVisible rejects every entry.
        Modules = new ObservableCollection<ModuleItemViewModel>(_allModules.Where(IsModuleVisible));
        // Assigning the backing field raises no change notification, so ApplySelectedModuleState
        // is called explicitly on the next line.
        selectedModule = Modules[0];
        ApplySelectedModuleState();
        // These loads are started and discarded without awaiting, so the constructor returns at
        // once and they finish on their own. Only the dashboard module is loaded eagerly here.
        _ = EnsureModuleLoadedAsync("dashboard");
        _ = RefreshLicenseCoreAsync(forceOnlineCheck: false);
        _ = LoadUserAccountsAsync();
        _ = RunStartupAutoBackupAsync();
        _ = InitializeCloudBackupAsync();
        _ = RefreshCommunicationTemplatesAsync();
        _ = RefreshPublicSocialLinksAsync();
    }

    public User CurrentUser { get; }

    public ILanguageService Language { get; }

    public IAppDbContextFactory DbContextFactory => _dbContextFactory;

    public DashboardViewModel Dashboard { get; }

    public CandidateActionCenterViewModel ActionCenter { get; }

    public GlobalSearchViewModel GlobalSearch { get; }

    public StudentsViewModel Students { get; }

    public ArchivesViewModel Archives { get; }

    public InstructorsViewModel Instructors { get; }

    public VehiclesViewModel Vehicles { get; }

    public LessonsViewModel Lessons { get; }

    public PaymentsViewModel Payments { get; }

    public ExpensesViewModel Expenses { get; }

    public ReportsViewModel Reports { get; }

    public ExamsViewModel Exams { get; }

    public PracticeExamViewModel Practice { get; }

    public PermitTypesViewModel PermitTypes { get; }

    public DossiersViewModel Dossiers { get; }

    public ContactRecordsViewModel ContactRecords { get; }

    public AuditLogsViewModel AuditLogs { get; }

    public SmartImportViewModel SmartImport { get; }

    public ObservableCollection<ModuleItemViewModel> Modules { get; }

    /// <summary>
    /// Follows SelectedModule, so it is the key of whichever module is shown.
    /// </summary>
    public string CurrentModuleKey => SelectedModule.Key;

    /// <summary>
    /// Any role other than Admin maps to the "RoleUser" text. The label is re-raised on culture
    /// change so it follows the language.
    /// </summary>
    public string RoleLabel => Language[CurrentUser.Role == PribeVo.Core.Models.Role.Admin ? "RoleAdmin" : "RoleUser"];

    /// <summary>
    /// Evaluated again on every read from the user and the license read-only flag, so permission
    /// properties built on it never hold a stale value.
    /// </summary>
    private AppPermissionMatrix EffectivePermissions =>
        AppPermissionMatrix.Evaluate(CurrentUser, _licenseAccessState.IsReadOnly);

    /// <summary>
    /// Needs both an active account and the Admin role; an inactive admin gets false.
    /// </summary>
    public bool IsAdmin => CurrentUser is { IsActive: true, Role: PribeVo.Core.Models.Role.Admin };

    public bool CanAccessApplication => EffectivePermissions.CanAccessApplication;

    public bool CanEditRecords => EffectivePermissions.CanEditRecords;
}
