/*
 * Loads the dashboard figures: counters, four short activity lists and a list of alerts. Each
 * `LoadAsync` call opens its own database context and runs its queries one after another. It
 * publishes each result only while it is still the newest request. A shared generation counter and
 * a swapped `CancellationTokenSource` let newer loads, culture changes and access changes make
 * older ones drop their results. Payment data is loaded only while `IsAdmin` is true. Vehicle
 * alerts depend on the separate administrative-access callback, which is checked again after each
 * vehicle query.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using Microsoft.EntityFrameworkCore;

namespace PribeVo.App.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Called again at several points rather than read once, so vehicle alerts follow the
    /// permission as it is at that moment.
    /// </summary>
    private readonly Func<bool> _canViewAdministrativeModules;
    /// <summary>
    /// Clock source; the constructor falls back to `DateTime.UtcNow` when none is given.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Token source of the newest load. Each `LoadAsync` swaps it in atomically, and only the load
    /// that owns it clears it.
    /// </summary>
    private CancellationTokenSource? _activeLoad;
    /// <summary>
    /// A load captures this value when it starts and may publish only while it is unchanged. Both
    /// `LoadAsync` and `SetFinancialAccess` increment it.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Last seen result of the administrative-access callback. `SetFinancialAccess` compares
    /// against it to spot a change or a revocation.
    /// </summary>
    private bool _administrativeAccessSnapshot;

    /// <summary>
    /// Uses a callback that always returns false, so this instance never queries vehicle alerts.
    /// </summary>
    public DashboardViewModel(
        IAppDbContextFactory dbContextFactory,
        ILanguageService language,
        bool isAdmin)
        : this(dbContextFactory, language, isAdmin, () => false)
    {
    }
    /// <summary>
    /// Each `[ObservableProperty]` field generates a public property that raises `PropertyChanged`;
    /// `LoadAsync` writes the counters only after its query succeeds and is still current.
    /// </summary>
    [ObservableProperty]
    private int todayLessonsCount;

    [ObservableProperty]
    private int activeStudentsCount;

    [ObservableProperty]
    private int pendingPaymentsCount;

    [ObservableProperty]
    private int upcomingExamsCount;

    /// <summary>
    /// Sum of the positive outstanding balances of non-archived students; held at zero while
    /// `IsAdmin` is false.
    /// </summary>
    [ObservableProperty]
    private decimal pendingPaymentsAmount;

    /// <summary>
    /// Set at the start of every load and cleared only by the load that is still newest when it
    /// finishes.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// The lists are always replaced with new collections, never edited in place, so the generated
    /// setters fire and the partial hooks below refresh the `Has*` flags.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DashboardActivityItem> todayItems = new();

    [ObservableProperty]
    private ObservableCollection<DashboardActivityItem> upcomingExamItems = new();

    [ObservableProperty]
    private ObservableCollection<DashboardActivityItem> recentStudentItems = new();

    [ObservableProperty]
    private ObservableCollection<DashboardActivityItem> recentPaymentItems = new();

    [ObservableProperty]
    private ObservableCollection<DashboardAlertItem> alertItems = new();

    public ILanguageService Language => _language;
    /// <summary>
    /// Not a generated property, so `SetFinancialAccess` raises its change notification by hand.
    /// </summary>
    public bool IsAdmin { get; private set; }

    /// <summary>
    /// A null access callback throws at once; a null clock defaults to the system UTC clock.
    /// </summary>
    public DashboardViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language, bool isAdmin, Func<bool> canViewAdministrativeModules, Func<DateTime>? utcNow = null)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        _canViewAdministrativeModules = canViewAdministrativeModules ?? throw new ArgumentNullException(nameof(canViewAdministrativeModules));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        IsAdmin = isAdmin;
        // Snapshot taken here so the first `SetFinancialAccess` call has a baseline to compare
        // against.
        _administrativeAccessSnapshot = _canViewAdministrativeModules();

        // Ties culture changes to a full reload of the dashboard.
        _language.PropertyChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Quand la langue change, on recharge le dashboard pour que les listes en dur soient traduites
        if (e.PropertyName == "CurrentCulture")
        {
            // The task is discarded; any load already running is superseded through the generation
            // counter and its cancellation.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// These flags read the current collection's `Count`. They are re-raised only when the
    /// collection is replaced, which is the only way this class updates the lists.
    /// </summary>
    public bool HasTodayItems => TodayItems.Count > 0;
    public bool HasUpcomingExamItems => UpcomingExamItems.Count > 0;
    public bool HasRecentStudentItems => RecentStudentItems.Count > 0;
    public bool HasRecentPaymentItems => RecentPaymentItems.Count > 0;
    public bool HasAlertItems => AlertItems.Count > 0;
    public int AlertCount => AlertItems.Count;
    /// <summary>
    /// Set by the host; when it is null the print command does nothing and leaves the status
    /// message as it was.
    /// </summary>
    public Func<Task>? PrintDailyAgendaCallback { get; set; }

    /// <summary>
    /// Called by the generated setter after `TodayItems` changes, so bindings to `HasTodayItems`
    /// re-read it.
    /// </summary>
    partial void OnTodayItemsChanged(ObservableCollection<DashboardActivityItem> value) => OnPropertyChanged(nameof(HasTodayItems));

    partial void OnUpcomingExamItemsChanged(ObservableCollection<DashboardActivityItem> value) => OnPropertyChanged(nameof(HasUpcomingExamItems));

    partial void OnRecentStudentItemsChanged(ObservableCollection<DashboardActivityItem> value) => OnPropertyChanged(nameof(HasRecentStudentItems));

    partial void OnRecentPaymentItemsChanged(ObservableCollection<DashboardActivityItem> value) => OnPropertyChanged(nameof(HasRecentPaymentItems));

    /// <summary>
    /// `AlertCount` depends on the same collection, so both derived properties are raised.
    /// </summary>
    partial void OnAlertItemsChanged(ObservableCollection<DashboardAlertItem> value)
    {
        OnPropertyChanged(nameof(HasAlertItems));
        OnPropertyChanged(nameof(AlertCount));
    }

    /// <summary>
    /// Applies the shared financial-section policy through the existing dashboard data refresh.
    /// </summary>
    public void SetFinancialAccess(bool canAccess)
    {
        // Returns early only when neither the financial flag nor administrative access has
        // changed. Example: admin stays true, but the callback now returns false while the
        // snapshot was true, so the method goes on with a revocation.
        var administrativeAccess = _canViewAdministrativeModules();
        if (IsAdmin == canAccess && _administrativeAccessSnapshot == administrativeAccess) return;

        // The generation is bumped before cancelling. An in-flight load then fails `CanPublish`
        // even if it has not yet seen the cancellation.
        _ = Interlocked.Increment(ref _loadGeneration);
        _activeLoad?.Cancel();

        // True only on a change from allowed to not allowed; gaining access clears nothing.
        var administrativeAccessRevoked = _administrativeAccessSnapshot && !administrativeAccess;
        _administrativeAccessSnapshot = administrativeAccess;
        IsAdmin = canAccess;
        OnPropertyChanged(nameof(IsAdmin));

        // Clears the screen at once instead of waiting for the reload. Alerts are cleared in both
        // cases because they can hold unpaid-student entries as well as vehicle entries.
        if (!canAccess || administrativeAccessRevoked)
        {
            if (!canAccess)
            {
                PendingPaymentsCount = 0;
                PendingPaymentsAmount = 0;
                RecentPaymentItems = new ObservableCollection<DashboardActivityItem>();
            }

            AlertItems = new ObservableCollection<DashboardAlertItem>();
        }

        // The reload increments the generation again and rebuilds everything under the new flags.
        _ = LoadAsync();
    }

    /// <summary>
    /// The toolkit generates `LoadCommand` from this method.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        var loadCancellation = new CancellationTokenSource();
        // The previous load's token source is cancelled but not disposed here; that load disposes
        // it in its own `finally`.
        Interlocked.Exchange(ref _activeLoad, loadCancellation)?.Cancel();
        var cancellationToken = loadCancellation.Token;
        // Captured after the swap, so this load is the newest until another call increments the
        // counter.
        var generation = Interlocked.Increment(ref _loadGeneration);
        IsBusy = true;
        try
        {
            // One context per load, disposed when the method ends on any path.
            await using var db = _dbContextFactory.CreateDbContext();
            // Day boundaries are taken from the converted local time, so "today" is local midnight
            // to the next local midnight.
            var localNow = AlgeriaBusinessTime.FromUtc(_utcNow());
            var today = localNow.Date;
            var tomorrow = today.AddDays(1);
            // The exam window starts at the current local time, not at midnight. It ends before
            // the midnight seven days on, so exams already past today are left out.
            var nextWeek = today.AddDays(7);

            // Both French and English cancelled statuses are excluded.
            var todayLessonsCount = await db.Lessons
                .AsNoTracking()
                .CountAsync(x => x.StartsAt >= today && x.StartsAt < tomorrow && x.Status != "Annulee" && x.Status != "Cancelled", cancellationToken);
            // After every await, a superseded or cancelled load stops here. Values it has already
            // published stay until the newer load overwrites them.
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }
            TodayLessonsCount = todayLessonsCount;

            var activeStudentsCount = await db.Students
                .AsNoTracking()
                .CountAsync(x => x.Status == "Actif", cancellationToken);
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }
            ActiveStudentsCount = activeStudentsCount;

            // Accepts the planned status in French or English. A null, empty or pending result all
            // count as not yet graded.
            var upcomingExamsCount = await db.Exams
                .AsNoTracking()
                .CountAsync(x => x.ScheduledAt >= localNow && x.ScheduledAt < nextWeek && (x.Status == "Planifie" || x.Status == "Planned" || x.Status == "Scheduled") &&
                                 (x.Result == null || x.Result == "" || x.Result == "En attente" || x.Result == "Pending"), cancellationToken);
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }
            UpcomingExamsCount = upcomingExamsCount;

            // Financial dashboard data is only loaded for administrators and is cleared otherwise.
            if (IsAdmin)
            {
                // Pending means a positive final price not yet fully paid, for any student who is
                // not archived.
                var pendingPaymentsCount = await db.Students
                    .AsNoTracking()
                    .CountAsync(x => x.FinalPrice > 0 && x.PaidAmount < x.FinalPrice && x.Status != "Archive", cancellationToken);
                // Also rechecks `IsAdmin`, because access may be revoked while the query is
                // running.
                if (!CanPublishFinancialData(generation, cancellationToken))
                {
                    return;
                }
                PendingPaymentsCount = pendingPaymentsCount;

                // The balances are fetched as a list and summed in memory. Example: balances
                // 30000−10000 and 15000−0 give 20000 + 15000 = 35000; a fully paid student is
                // filtered out.
                var pendingBalances = await db.Students
                    .AsNoTracking()
                    .Where(x => x.FinalPrice > 0 && x.PaidAmount < x.FinalPrice && x.Status != "Archive")
                    .Select(x => x.FinalPrice - x.PaidAmount)
                    .ToListAsync(cancellationToken);
                if (!CanPublishFinancialData(generation, cancellationToken))
                {
                    return;
                }

                // `Math.Max` clamps each balance at zero; the query filter already keeps only
                // positive ones.
                PendingPaymentsAmount = pendingBalances.Sum(balance => Math.Max(0m, balance));
            }
            else
            {
                // Non-admins get zeroed payment figures and an empty recent-payments list on every
                // load.
                PendingPaymentsCount = 0;
                PendingPaymentsAmount = 0;
                RecentPaymentItems = new ObservableCollection<DashboardActivityItem>();
            }

            // Aujourd'hui
            await LoadTodayItemsAsync(db, today, tomorrow, generation, cancellationToken);
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }

            // Examens à venir
            await LoadUpcomingExamsAsync(db, localNow, nextWeek, generation, cancellationToken);
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }

            // Étudiants récents
            await LoadRecentStudentsAsync(db, generation, cancellationToken);
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }

            // Alertes
            await LoadAlertsAsync(db, today, generation, cancellationToken);
            if (!CanPublish(generation, cancellationToken))
            {
                return;
            }

            // Paiements récents
            if (IsAdmin)
            {
                // Recent payments are loaded last, only for admins; the `else` branch above has
                // already emptied the list otherwise.
                await LoadRecentPaymentsAsync(db, generation, cancellationToken);
                if (!CanPublishFinancialData(generation, cancellationToken))
                {
                    return;
                }
            }

            // Reached only when every step published, so a superseded load never reports success.
            StatusMessage = Language["DashboardUpdated"];
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A more recent reload or access change replaced this request.
        }
        finally
        {
            // Only the most recent request owns the busy indicator.
            if (generation == Volatile.Read(ref _loadGeneration))
            {
                // An older load that finishes late does not hide the busy indicator of a newer
                // one.
                IsBusy = false;
            }

            // Clears the field only if it still holds this load's source, so a newer load's source
            // is not lost.
            _ = Interlocked.CompareExchange(ref _activeLoad, null, loadCancellation);
            loadCancellation.Dispose();
        }
    }

    /// <summary>
    /// Example: load A captures generation 1, a culture change starts load B with generation 2;
    /// when A's query returns, 1 ≠ 2, so A publishes nothing.
    /// </summary>
    private bool CanPublish(int generation, CancellationToken cancellationToken) =>
        // Only the most recent request may mutate shared state. A language refresh must never let a
        // slow older request publish stale counters over the newly selected culture.
        !cancellationToken.IsCancellationRequested && generation == Volatile.Read(ref _loadGeneration);

    /// <summary>
    /// Adds the current `IsAdmin` value, so payment data gathered before a revocation is not shown.
    /// </summary>
    private bool CanPublishFinancialData(int generation, CancellationToken cancellationToken) =>
        CanPublish(generation, cancellationToken) && IsAdmin;

    /// <summary>
    /// The toolkit generates `PrintDailyAgendaCommand`.
    /// </summary>
    [RelayCommand]
    private async Task PrintDailyAgendaAsync()
    {
        if (PrintDailyAgendaCallback is null)
        {
            return;
        }

        try
        {
            await PrintDailyAgendaCallback();
            StatusMessage = Language["PrintDone"];
        }
        catch (Exception ex)
        {
            // Any exception from the callback is caught and its message is appended to the
            // localized error text.
            StatusMessage = Language["PrintError"] + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Up to five of today's earliest non-cancelled lessons. The inner join drops lessons with no
    /// matching student, and the instructor name comes from a subquery that yields null when there
    /// is no match.
    /// </summary>
    private async Task LoadTodayItemsAsync(AppDbContext db, DateTime today, DateTime tomorrow, int generation, CancellationToken cancellationToken)
    {
        var lessons = await db.Lessons
            .AsNoTracking()
            .Where(x => x.StartsAt >= today && x.StartsAt < tomorrow)
            .Where(x => x.Status != "Annulee" && x.Status != "Cancelled")
            .Join(db.Students.AsNoTracking(),
                  x => x.StudentId,
                  s => s.Id,
                  (x, s) => new
                  {
                      x.Id,
                      x.StartsAt,
                      x.LessonType,
                      x.Status,
                      InstructorName = db.Instructors.Where(i => i.Id == x.InstructorId).Select(i => i.FullName).FirstOrDefault(),
                      StudentName = s.FullName
                  })
            .OrderBy(x => x.StartsAt)
            .Take(5)
            .ToListAsync(cancellationToken);
        if (!CanPublish(generation, cancellationToken))
        {
            return;
        }

        // The subtitle is the start time and instructor, for example "09:30 - name"; the item also
        // carries the module key and lesson id.
        TodayItems = new ObservableCollection<DashboardActivityItem>(
            lessons.Select(item => new DashboardActivityItem(
                PackIconKind.ScheduleOutline,
                item.StudentName,
                $"{item.StartsAt:HH:mm} - {item.InstructorName}",
                LocalizeLessonType(item.LessonType),
                item.Status,
                "lessons",
                item.Id)));
    }

    /// <summary>
    /// Uses the same window and filters as `UpcomingExamsCount`, but keeps only the five earliest
    /// and only exams with a matching student, so the list can hold fewer than the count.
    /// </summary>
    private async Task LoadUpcomingExamsAsync(AppDbContext db, DateTime localNow, DateTime nextWeek, int generation, CancellationToken cancellationToken)
    {
        var upcomingExams = await db.Exams
            .AsNoTracking()
            .Join(db.Students.AsNoTracking(),
                  exam => exam.StudentId,
                  student => student.Id,
                  (exam, student) => new { exam, student })
            .Where(x => x.exam.ScheduledAt >= localNow && x.exam.ScheduledAt < nextWeek)
            .Where(x => x.exam.Status == "Planifie" || x.exam.Status == "Planned" || x.exam.Status == "Scheduled")
            .Where(x => x.exam.Result == null || x.exam.Result == "" || x.exam.Result == "En attente" || x.exam.Result == "Pending")
            .OrderBy(x => x.exam.ScheduledAt)
            .Select(x => new
            {
                x.exam.Id,
                x.exam.ScheduledAt,
                Type = x.exam.Type,
                x.exam.Center,
                x.exam.Wilaya,
                x.exam.Status,
                x.exam.Result,
                StudentName = x.student.FullName
            })
            .Take(5)
            .ToListAsync(cancellationToken);
        if (!CanPublish(generation, cancellationToken))
        {
            return;
        }

        // The wilaya is localized with the current culture, and the displayed status is computed
        // from both status and result by `PlanningStatusPolicy`.
        UpcomingExamItems = new ObservableCollection<DashboardActivityItem>(
            upcomingExams.Select(item => new DashboardActivityItem(
                PackIconKind.ClipboardTextClockOutline,
                item.StudentName,
                $"{item.ScheduledAt:dd/MM HH:mm} - {item.Center}, {AlgeriaGeoData.Localize(item.Wilaya, Language.CurrentCulture)}",
                LocalizeExamType(item.Type),
                PribeVo.Core.Services.PlanningStatusPolicy.EffectiveExamStatus(item.Status, item.Result),
                "exams",
                item.Id)));
    }

    /// <summary>
    /// The five most recently registered students, whatever their status.
    /// </summary>
    private async Task LoadRecentStudentsAsync(AppDbContext db, int generation, CancellationToken cancellationToken)
    {
        var recentStudents = await db.Students
            .AsNoTracking()
            .OrderByDescending(student => student.RegistrationDate)
            .Select(student => new
            {
                student.Id,
                student.FullName,
                student.RegistrationNumber,
                student.Wilaya,
                student.LicenseCategory,
                student.Status
            })
            .Take(5)
            .ToListAsync(cancellationToken);
        if (!CanPublish(generation, cancellationToken))
        {
            return;
        }

        RecentStudentItems = new ObservableCollection<DashboardActivityItem>(
            recentStudents.Select(item => new DashboardActivityItem(
                PackIconKind.AccountSchoolOutline,
                item.FullName,
                item.RegistrationNumber + " - " + AlgeriaGeoData.Localize(item.Wilaya, Language.CurrentCulture),
                item.LicenseCategory,
                item.Status,
                "students",
                item.Id)));
    }

    /// <summary>
    /// The five most recent payments that are not cancelled, each joined to its student.
    /// </summary>
    private async Task LoadRecentPaymentsAsync(AppDbContext db, int generation, CancellationToken cancellationToken)
    {
        var payments = await db.Payments
            .AsNoTracking()
            .Join(db.Students.AsNoTracking(),
                  payment => payment.StudentId,
                  student => student.Id,
                  (payment, student) => new { payment, student })
            .Where(x => !x.payment.IsCancelled)
            .OrderByDescending(x => x.payment.PaidAt)
            .Select(x => new
            {
                x.payment.Id,
                x.payment.Amount,
                x.payment.PaidAt,
                x.payment.Status,
                x.payment.Purpose,
                StudentName = x.student.FullName
            })
            .Take(5)
            .ToListAsync(cancellationToken);
        if (!CanPublishFinancialData(generation, cancellationToken))
        {
            return;
        }

        // The amount uses the format "0.##", so 1500.50 shows as "1500.5" and 2000 as "2000".
        RecentPaymentItems = new ObservableCollection<DashboardActivityItem>(
            payments.Select(item => new DashboardActivityItem(
                PackIconKind.CashPlus,
                item.StudentName,
                $"{item.Amount:0.##} DZD - {item.PaidAt:dd/MM/yyyy}",
                LocalizePaymentPurpose(item.Purpose),
                item.Status,
                "payments",
                item.Id)));
    }

    /// <summary>
    /// Alerts come from four sources in order: vehicles, unpaid students, exams tomorrow and
    /// today's lesson total. They are then sorted and capped at eight.
    /// </summary>
    private async Task LoadAlertsAsync(AppDbContext db, DateTime today, int generation, CancellationToken cancellationToken)
    {
        var alerts = new List<DashboardAlertItem>();
        // Any date on or before this counts, so documents that have already expired are included.
        var soon = today.AddDays(30);
        var tomorrow = today.AddDays(1);

        // Vehicles whose insurance or technical control falls within 30 days, at most four.
        // Missing dates sort last through `DateTime.MaxValue`.
        if (_canViewAdministrativeModules())
        {
            var vehicles = await db.Vehicles
                .AsNoTracking()
                .Where(vehicle => (vehicle.InsuranceExpiresOn.HasValue && vehicle.InsuranceExpiresOn.Value.Date <= soon) ||
                                  (vehicle.TechnicalControlExpiresOn.HasValue && vehicle.TechnicalControlExpiresOn.Value.Date <= soon))
                .OrderBy(vehicle => vehicle.InsuranceExpiresOn ?? DateTime.MaxValue)
                .ThenBy(vehicle => vehicle.TechnicalControlExpiresOn ?? DateTime.MaxValue)
                .Take(4)
                .ToListAsync(cancellationToken);
            // If access changed during the query, the vehicles are skipped without returning, and
            // the other sections still run.
            if (CanPublish(generation, cancellationToken) && _canViewAdministrativeModules())
            {
                foreach (var vehicle in vehicles)
                {
                    // One vehicle can yield two alerts, one per document, so four vehicles can
                    // produce up to eight.
                    AddVehicleExpiryAlert(alerts, vehicle, vehicle.InsuranceExpiresOn, Language["InsuranceExpiresOn"], today);
                    AddVehicleExpiryAlert(alerts, vehicle, vehicle.TechnicalControlExpiresOn, Language["TechnicalControlExpiresOn"], today);
                }
            }
        }

        if (IsAdmin)
        {
            // The three students with the largest remaining balance; the "En attente" status given
            // below ranks them in the sort.
            var unpaidStudents = await db.Students
                .AsNoTracking()
                .Where(x => x.FinalPrice > 0 && x.PaidAmount < x.FinalPrice && x.Status != "Archive")
                .OrderByDescending(x => x.FinalPrice - x.PaidAmount)
                .Select(x => new
                {
                    x.Id,
                    x.FullName,
                    x.RegistrationNumber,
                    Remaining = x.FinalPrice - x.PaidAmount
                })
                .Take(3)
                .ToListAsync(cancellationToken);
            // Returning here leaves the previous `AlertItems` unchanged.
            if (!CanPublishFinancialData(generation, cancellationToken))
            {
                return;
            }

            alerts.AddRange(unpaidStudents.Select(student => new DashboardAlertItem(
                PackIconKind.CashPlus,
                Language["AlertUnpaidStudent"],
                student.FullName,
                $"{student.RegistrationNumber} - {student.Remaining:0.##} DZD",
                Language["AlertWarning"],
                "En attente",
                "students",
                student.Id)));
        }

        // Exams scheduled from tomorrow's local midnight to the following midnight, at most three,
        // using the same status and result filters as the upcoming list.
        var exams = await db.Exams
            .AsNoTracking()
            .Join(db.Students.AsNoTracking(),
                  exam => exam.StudentId,
                  student => student.Id,
                  (exam, student) => new { exam, student })
            .Where(x => x.exam.ScheduledAt >= tomorrow && x.exam.ScheduledAt < tomorrow.AddDays(1))
            .Where(x => x.exam.Status == "Planifie" || x.exam.Status == "Planned" || x.exam.Status == "Scheduled")
            .Where(x => x.exam.Result == null || x.exam.Result == "" || x.exam.Result == "En attente" || x.exam.Result == "Pending")
            .OrderBy(x => x.exam.ScheduledAt)
            .Select(x => new
            {
                x.exam.Id,
                x.exam.ScheduledAt,
                Type = x.exam.Type,
                StudentName = x.student.FullName
            })
            .Take(3)
            .ToListAsync(cancellationToken);
        if (!CanPublish(generation, cancellationToken))
        {
            return;
        }

        alerts.AddRange(exams.Select(exam => new DashboardAlertItem(
            PackIconKind.ClipboardTextClockOutline,
            Language["AlertExamTomorrow"],
            exam.StudentName,
            $"{exam.ScheduledAt:HH:mm} - {LocalizeExamType(exam.Type)}",
            Language["AlertInfo"],
            "Planifie",
            "exams",
            exam.Id)));

        // Recounted here with the same filter as `TodayLessonsCount`.
        var todayLessonsCount = await db.Lessons
            .AsNoTracking()
            .CountAsync(x => x.StartsAt >= today && x.StartsAt < tomorrow && x.Status != "Annulee" && x.Status != "Cancelled", cancellationToken);
        if (!CanPublish(generation, cancellationToken))
        {
            return;
        }
        if (todayLessonsCount > 0)
        {
            // A single summary alert with id 0, since it points to no one lesson. The count is
            // inserted into the localized format string.
            alerts.Add(new DashboardAlertItem(
                PackIconKind.ScheduleOutline,
                Language["AlertLessonsToday"],
                string.Format(Language["AlertLessonsTodayCount"], todayLessonsCount),
                today.ToString("dd/MM/yyyy"),
                Language["AlertInfo"],
                "Planifiee",
                "lessons",
                0));
        }

        // A last permission check removes any vehicle alerts if access was lost during the later
        // queries.
        if (!_canViewAdministrativeModules())
        {
            alerts.RemoveAll(alert => alert.ModuleKey == "vehicles");
        }
        if (!CanPublish(generation, cancellationToken))
        {
            return;
        }

        // "Echoue" alerts (expired documents) come first, then "En attente" ones (soon-expiring
        // documents and unpaid students). The sort is stable, so each group keeps its insertion
        // order. Example: eight expired-document alerts would fill the list and push out every
        // other alert.
        AlertItems = new ObservableCollection<DashboardAlertItem>(alerts
            .OrderByDescending(alert => alert.Status == "Echoue")
            .ThenByDescending(alert => alert.Status == "En attente")
            .Take(8));
    }

    private void AddVehicleExpiryAlert(
        List<DashboardAlertItem> alerts,
        Vehicle vehicle,
        DateTime? expiresOn,
        string documentLabel,
        DateTime today)
    {
        // The query matched the vehicle on either date, so this document's own date is checked
        // again and skipped if it is missing or more than 30 days away.
        if (!expiresOn.HasValue || expiresOn.Value.Date > today.AddDays(30))
        {
            return;
        }

        // Expired means strictly before today; a document due today still counts as a warning.
        var isExpired = expiresOn.Value.Date < today;
        alerts.Add(new DashboardAlertItem(
            isExpired ? PackIconKind.CarEmergency : PackIconKind.CarInfo,
            documentLabel,
            $"{vehicle.PlateNumber} - {vehicle.Brand} {vehicle.Model}",
            string.Format(isExpired ? Language["AlertExpiredOn"] : Language["AlertExpiresOn"], expiresOn.Value),
            isExpired ? Language["AlertCritical"] : Language["AlertWarning"],
            isExpired ? "Echoue" : "En attente",
            "vehicles",
            vehicle.Id));
    }

    /// <summary>
    /// Maps stored French lesson-type codes to localized resource strings; an unknown value is
    /// shown as stored.
    /// </summary>
    private string LocalizeLessonType(string value) => value switch
    {
        "Code" => Language["CodeLesson"],
        "Conduite" => Language["DrivingLesson"],
        "Examen blanc" => Language["MockExamLesson"],
        _ => value
    };

    /// <summary>
    /// Same mapping for exam types; "Code" uses the plain `Code` resource rather than a
    /// lesson-specific one.
    /// </summary>
    private string LocalizeExamType(string value) => value switch
    {
        "Code" => Language["Code"],
        "Creneau" => Language["CreneauExam"],
        "Circulation" => Language["CirculationExam"],
        "MotoVirage" => Language["MotorcycleTurnExam"],
        "MotoCircuit8" => Language["MotorcycleCircuit8Exam"],
        "Conduite" => Language["Driving"],
        _ => value
    };

    /// <summary>
    /// Same mapping for payment purposes, falling back to the raw stored value.
    /// </summary>
    private string LocalizePaymentPurpose(string value) => value switch
    {
        "Inscription" => Language["RegistrationPayment"],
        "Code" => Language["CodePayment"],
        "Conduite" => Language["DrivingPayment"],
        "Examen" => Language["ExamPayment"],
        "Dossier" => Language["FilePayment"],
        _ => value
    };
}
