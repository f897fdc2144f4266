/*
 * Builds the admin-only reports screen. LoadAsync reads students, valid payments, expenses,
 * lessons and exams through a fresh database context. It then computes month totals, breakdowns,
 * payment-aging rows and upcoming activity, publishes them as bound collections, and keeps a
 * FinancialReportSnapshot for PDF export. Around each query and before publishing, EnsureCanRead
 * rechecks the admin permission and wipes every displayed figure once it fails. ExportPdfAsync
 * hands the snapshot to a callback set by the view, and SendPaymentReminderAsync opens a WhatsApp
 * link for an aging row, then records a call log and an audit entry.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Pdf;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// ViewModel du module Rapports.
/// Les tableaux, les graphiques et l'export PDF sont centralisés ici.
/// </summary>
public sealed partial class ReportsViewModel : ObservableObject
{
    /// <summary>
    /// A new context is created for each load and each reminder, so no context is kept between
    /// calls.
    /// </summary>
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    private readonly PribeVoCommunicationTemplateService _communicationTemplates;
    /// <summary>
    /// Holds the last fully built report. LoadAsync sets it only at its very end,
    /// ClearSensitiveData resets it, and ExportPdfAsync reads it; null means nothing can be
    /// exported.
    /// </summary>
    private FinancialReportSnapshot? _snapshot;

    public ReportsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language, PribeVoCommunicationTemplateService communicationTemplates)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        _communicationTemplates = communicationTemplates;

        // Labels, month names and formatted amounts are baked into strings at load time, so a
        // culture change must rebuild the whole report. The returned task is discarded, so the
        // handler does not wait for the reload.
        _language.PropertyChanged += (_, args) =>
        {
            // Only a CurrentCulture notification reloads; any other property change on the
            // language service is ignored.
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
                return;

            _ = LoadAsync();
        };
    }

    /// <summary>Service de langue utilisé par la vue pour les textes et l'alignement RTL/LTR.</summary>
    public ILanguageService Language => _language;

    /// <summary>
    /// Each load replaces this collection and its siblings wholesale instead of editing their
    /// items.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ReportMetricItem> metrics = new();

    [ObservableProperty]
    private ObservableCollection<ReportBreakdownItem> permitBreakdown = new();

    [ObservableProperty]
    private ObservableCollection<ReportBreakdownItem> expenseBreakdown = new();

    [ObservableProperty]
    private ObservableCollection<ReportBreakdownItem> paymentStatusBreakdown = new();

    [ObservableProperty]
    private ObservableCollection<ReportUpcomingItem> upcomingItems = new();

    [ObservableProperty]
    private ObservableCollection<PaymentAgingBucketItem> paymentAgingBuckets = new();

    [ObservableProperty]
    private ObservableCollection<PaymentAgingCandidateItem> paymentAgingCandidates = new();

    /// <summary>
    /// Only LoadAsync sets this flag; export and reminder commands leave it untouched.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool showCharts = true;

    [ObservableProperty]
    private string periodLabel = string.Empty;

    [ObservableProperty]
    private string generatedAtText = string.Empty;

    /// <summary>
    /// These month figures are also copied into the snapshot, so the screen and the PDF show the
    /// same values.
    /// </summary>
    [ObservableProperty]
    private decimal currentMonthRevenue;

    [ObservableProperty]
    private decimal currentMonthExpenses;

    [ObservableProperty]
    private decimal currentMonthNet;

    /// <summary>
    /// This is the sum of RemainingAmount over non-archived students and is not limited to the
    /// current month.
    /// </summary>
    [ObservableProperty]
    private decimal pendingBalances;

    /// <summary>True si des données permettent de construire le graphique candidats.</summary>
    public bool HasPermitBreakdown => PermitBreakdown.Count > 0;

    /// <summary>True si des données permettent de construire le graphique dépenses.</summary>
    public bool HasExpenseBreakdown => ExpenseBreakdown.Count > 0;

    /// <summary>True si des données permettent de construire le graphique encaissements.</summary>
    public bool HasPaymentStatusBreakdown => PaymentStatusBreakdown.Count > 0;

    /// <summary>True si le suivi opérationnel est alimenté.</summary>
    public bool HasUpcomingItems => UpcomingItems.Count > 0;

    /// <summary>True si le suivi de relance dispose d'au moins un candidat avec reliquat dû.</summary>
    public bool HasPaymentAgingCandidates => PaymentAgingCandidates.Count > 0;

    /// <summary>Callback injecté par la vue pour demander l'enregistrement PDF.</summary>
    public Func<FinancialReportSnapshot, Task>? ExportPdfCallback { get; set; }

    /// <summary>Callback invoqué avant une opération de contact avec un candidat.</summary>
    public Action? DemandContactOperation { get; set; }

    /// <summary>
    /// The Has* flags are computed from collection counts and nothing watches item changes. They
    /// stay correct only because every update assigns a new collection, which runs these hooks.
    /// </summary>
    partial void OnPermitBreakdownChanged(ObservableCollection<ReportBreakdownItem> value)
        => OnPropertyChanged(nameof(HasPermitBreakdown));

    partial void OnExpenseBreakdownChanged(ObservableCollection<ReportBreakdownItem> value)
        => OnPropertyChanged(nameof(HasExpenseBreakdown));

    partial void OnPaymentStatusBreakdownChanged(ObservableCollection<ReportBreakdownItem> value)
        => OnPropertyChanged(nameof(HasPaymentStatusBreakdown));

    partial void OnUpcomingItemsChanged(ObservableCollection<ReportUpcomingItem> value)
        => OnPropertyChanged(nameof(HasUpcomingItems));

    partial void OnPaymentAgingCandidatesChanged(ObservableCollection<PaymentAgingCandidateItem> value)
        => OnPropertyChanged(nameof(HasPaymentAgingCandidates));

    /// <summary>Charge les données du rapport depuis la base SQLite.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Checking first means a non-admin gets a cleared screen and the PermissionDenied message
        // without any database access.
        if (!EnsureCanRead())
            return;

        IsBusy = true;

        try
        {
            // await using disposes the context on every exit, including the early returns after
            // failed permission checks.
            await using var db = _dbContextFactory.CreateDbContext();

            // Every time window comes from this one captured instant, so the month bounds, the 7-
            // and 30-day windows and the generated-at stamp agree.
            var localNow = AlgeriaBusinessTime.LocalNow;
            var today = localNow.Date;
            // The month is half-open, from monthStart up to but excluding monthEnd. With today on
            // the 15th, it runs from the 1st to just before the 1st of the next month.
            var monthStart = new DateTime(today.Year, today.Month, 1);
            var monthEnd = monthStart.AddMonths(1);
            // Both offsets start at today's midnight, while the queries use localNow as the lower
            // bound. A window therefore runs from now until midnight 7 or 30 days ahead.
            var nextWeek = today.AddDays(7);
            var nextMonth = today.AddDays(30);

            var students = await db.Students
                .AsNoTracking()
                .ToListAsync();

            // Permission is rechecked after each await because it can change while a query runs; a
            // failed check clears the screen and stops the load.
            if (!EnsureCanRead())
                return;

            // Only positive, non-cancelled payments whose status is not "Annule" count toward
            // revenue and toward the last-payment date used for aging.
            var payments = await db.Payments
                .AsNoTracking()
                .Where(payment => payment.Amount > 0 && !payment.IsCancelled && payment.Status != "Annule")
                .ToListAsync();

            if (!EnsureCanRead())
                return;

            var expenses = await db.Expenses
                .AsNoTracking()
                .ToListAsync();

            if (!EnsureCanRead())
                return;

            // Total revenue covers all time, unlike the monthly figures below it.
            var totalRevenue = payments.Sum(payment => payment.Amount);
            var currentMonthRevenue = payments
                .Where(payment => payment.PaidAt >= monthStart && payment.PaidAt < monthEnd)
                .Sum(payment => payment.Amount);
            var currentMonthExpenses = expenses
                .Where(expense => expense.PaidAt >= monthStart && expense.PaidAt < monthEnd)
                .Sum(expense => expense.Amount);
            // Net can be negative, and BuildMetricRows then switches that card to red colours.
            var currentMonthNet = currentMonthRevenue - currentMonthExpenses;
            // Archived students are left out of outstanding balances but still count in
            // totalCandidates and in the breakdowns.
            var pendingBalances = students
                .Where(student => student.Status != "Archive")
                .Sum(student => student.RemainingAmount);

            // The month name uses ar-DZ only when the culture is exactly "ar"; every other culture
            // gets French month names from fr-DZ.
            var periodLabel = monthStart.ToString("MMMM yyyy", CultureInfo.GetCultureInfo(Language.CurrentCulture == "ar" ? "ar-DZ" : "fr-DZ"));
            var totalCandidates = students.Count;
            var activeCandidates = students.Count(student => student.Status == "Actif");

            // The lesson count covers now until nextWeek and accepts three spellings of the
            // planned status.
            var upcomingLessonsCount = await db.Lessons
                .AsNoTracking()
                .CountAsync(lesson => lesson.StartsAt >= localNow && lesson.StartsAt < nextWeek &&
                                      (lesson.Status == "Planifiee" || lesson.Status == "Planned" || lesson.Status == "Scheduled"));

            if (!EnsureCanRead())
                return;

            // An exam counts only if it falls within 30 days, is planned, and has no decided
            // result: null, empty, "En attente" or "Pending".
            var upcomingExamsCount = await db.Exams
                .AsNoTracking()
                .CountAsync(exam => exam.ScheduledAt >= localNow && exam.ScheduledAt < nextMonth &&
                                    (exam.Status == "Planifie" || exam.Status == "Planned" || exam.Status == "Scheduled") &&
                                    (exam.Result == null || exam.Result == "" || exam.Result == "En attente" || exam.Result == "Pending"));

            if (!EnsureCanRead())
                return;

            var permitBreakdown = BuildPermitBreakdown(students);
            var expenseBreakdown = BuildExpenseBreakdown(expenses, monthStart, monthEnd);
            var paymentStatusBreakdown = BuildPaymentStatusBreakdown(students);
            // Aging candidates are built before the buckets because the buckets only summarise
            // those rows.
            var paymentAgingCandidates = BuildPaymentAgingCandidates(students, payments, today);
            var paymentAgingBuckets = BuildPaymentAgingBuckets(paymentAgingCandidates);
            // The upcoming list reuses the open context and the 30-day window, not the 7-day
            // window used for the lesson count.
            var upcomingItems = await BuildUpcomingItemsAsync(db, localNow, nextMonth);

            var metrics = BuildMetricRows(
                totalRevenue,
                currentMonthRevenue,
                currentMonthExpenses,
                currentMonthNet,
                periodLabel,
                totalCandidates,
                activeCandidates,
                upcomingLessonsCount,
                upcomingExamsCount);

            var generatedAt = localNow;
            // The stamp uses a fixed dd/MM/yyyy HH:mm pattern whatever the UI culture.
            var generatedAtText = $"{Language["ReportsGeneratedAt"]}: {generatedAt:dd/MM/yyyy HH:mm}";
            // The snapshot copies the already formatted strings, so the PDF shows exactly what the
            // screen shows. The period end is monthEnd minus one day, the last day of the month,
            // inclusive.
            var snapshot = new FinancialReportSnapshot(
                generatedAt,
                monthStart,
                monthEnd.AddDays(-1),
                periodLabel,
                totalRevenue,
                currentMonthRevenue,
                currentMonthExpenses,
                currentMonthNet,
                pendingBalances,
                totalCandidates,
                activeCandidates,
                upcomingLessonsCount,
                upcomingExamsCount,
                metrics.Select(row => new FinancialReportMetric(row.Title, row.Value, row.Detail)).ToList(),
                permitBreakdown.Select(ToPdfRow).ToList(),
                expenseBreakdown.Select(ToPdfRow).ToList(),
                paymentStatusBreakdown.Select(ToPdfRow).ToList(),
                paymentAgingBuckets.Select(bucket => new FinancialReportBreakdown(bucket.Title, bucket.CountText, bucket.AmountText, 0)).ToList(),
                paymentAgingCandidates.Select(row => new FinancialReportPaymentAgingCandidate(
                    row.FullName,
                    row.RegistrationNumber,
                    row.PhoneText,
                    row.BucketLabel,
                    row.DaysText,
                    row.RemainingAmountText)).ToList(),
                upcomingItems.Select(row => new FinancialReportUpcomingItem(row.Date, row.KindLabel, row.Title, row.Subtitle)).ToList());

            // A last check stops figures built while permitted from being shown if the permission
            // was lost during the build.
            if (!EnsureCanRead())
                return;

            PeriodLabel = periodLabel;
            GeneratedAtText = generatedAtText;
            CurrentMonthRevenue = currentMonthRevenue;
            CurrentMonthExpenses = currentMonthExpenses;
            CurrentMonthNet = currentMonthNet;
            PendingBalances = pendingBalances;

            // Assigning new collections raises each property change, which also refreshes the
            // matching Has* flag.
            Metrics = new ObservableCollection<ReportMetricItem>(metrics);
            PermitBreakdown = new ObservableCollection<ReportBreakdownItem>(permitBreakdown);
            ExpenseBreakdown = new ObservableCollection<ReportBreakdownItem>(expenseBreakdown);
            PaymentStatusBreakdown = new ObservableCollection<ReportBreakdownItem>(paymentStatusBreakdown);
            PaymentAgingCandidates = new ObservableCollection<PaymentAgingCandidateItem>(paymentAgingCandidates);
            PaymentAgingBuckets = new ObservableCollection<PaymentAgingBucketItem>(paymentAgingBuckets);
            UpcomingItems = new ObservableCollection<ReportUpcomingItem>(upcomingItems);
            _snapshot = snapshot;
            StatusMessage = $"{Language["ReportsUpdated"]} - {generatedAt:HH:mm}";
        }
        finally
        {
            // IsBusy is reset on exceptions and on the early returns inside the try block.
            IsBusy = false;
        }
    }

    /// <summary>Exporte le rapport actuel en PDF via le callback injecté.</summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        // Export does nothing until the view has set ExportPdfCallback.
        if (ExportPdfCallback is null || !EnsureCanRead())
            return;

        // This loads once when no report exists yet. LoadAsync can still leave the snapshot null,
        // for example when permission is denied, hence the second check.
        if (_snapshot is null)
            await LoadAsync();

        if (_snapshot is null)
            return;

        // Only the permission check, the callback and the status update are guarded here;
        // exceptions from LoadAsync above are not caught.
        try
        {
            if (!EnsureCanRead())
                return;
            await ExportPdfCallback(_snapshot);
            StatusMessage = Language["ReportsExported"];
        }
        catch (Exception ex)
        {
            // Export failures are shown in StatusMessage with the exception text instead of being
            // thrown.
            StatusMessage = $"{Language["ReportsExportFailed"]}: {ex.Message}";
        }
    }

    /// <summary>Ouvre WhatsApp Web/app avec le message de relance PribeVo préparé pour le candidat.</summary>
    [RelayCommand]
    private async Task SendPaymentReminderAsync(PaymentAgingCandidateItem? item)
    {
        // Rows without a Student are ignored, and permission is checked before anything else.
        if (item?.Student is null || !EnsureCanRead())
            return;
        // This runs before phone and template validation, so it fires even when the reminder stops
        // at one of those checks.
        DemandContactOperation?.Invoke();

        // A blank converted number means WhatsApp cannot be used, and the reminder stops with a
        // status message.
        var whatsappNumber = AlgeriaPhoneInspector.ToWhatsAppInternationalNumber(item.Student.Phone);
        if (string.IsNullOrWhiteSpace(whatsappNumber))
        {
            StatusMessage = Language["ReportsWhatsAppInvalidPhone"];
            return;
        }

        var catalog = await _communicationTemplates.GetCatalogAsync();
        // The template is found by its "payment-reminder" code. A missing or locked template, or
        // an empty body for the current text direction, stops the reminder with the Premium
        // Communications message.
        var template = catalog.Templates.FirstOrDefault(item => item.Code == "payment-reminder");
        if (template is null || template.IsLocked || string.IsNullOrWhiteSpace(template.Body(Language.IsRightToLeft)))
        {
            StatusMessage = Language.IsRightToLeft
                ? "تذكير الدفع متاح ضمن خدمة Premium Communications."
                : "Le rappel de paiement nécessite le service Premium Communications.";
            return;
        }

        // The body is rendered with the student, the school info, the language service and the
        // CanManagePayments flag.
        var schoolInfo = WhatsAppMessageTemplateSettings.LoadSchoolInfo();
        var message = WhatsAppMessageTemplateSettings.Render(
            template.Body(Language.IsRightToLeft),
            item.Student,
            schoolInfo,
            Language,
            null,
            AppPermissionService.CanManagePayments);
        // The message is URL-encoded into the text query of the wa.me link.
        var url = $"https://wa.me/{whatsappNumber}?text={WebUtility.UrlEncode(message)}";
        if (!EnsureCanRead())
            return;

        // UseShellExecute makes the system open the URL with its default handler instead of
        // treating it as a program path.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        // The log is written only after the link is opened, and this context is disposed in the
        // finally block.
        var db = _dbContextFactory.CreateDbContext();
        try
        {
            // The log stores the trimmed message, the detected operator, contact type "Message"
            // and result "WhatsApp".
            var log = new CandidateCallLog
            {
                StudentId = item.Student.Id,
                CalledAt = AlgeriaBusinessTime.LocalNow,
                PhoneNumber = item.Student.Phone,
                Operator = AlgeriaPhoneInspector.DetectOperator(item.Student.Phone),
                ContactType = "Message",
                Result = "WhatsApp",
                Notes = message.Trim()
            };
            db.CandidateCallLogs.Add(log);
            // Saving before the audit call lets log.Id carry the stored key into the audit record.
            await db.SaveChangesAsync();
            // The audit entry goes through the factory rather than this context. Its detail shows
            // the remaining amount as a whole number followed by DA.
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "payment_reminder_sent",
                "contact_records",
                item.Student.FullName,
                log.Id,
                $"WhatsApp - {item.Student.RemainingAmount:N0} DA");
            StatusMessage = Language["ReportsWhatsAppReminderSent"];
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns six cards in a fixed order; each card ends with a pair of colours, accent then
    /// background.
    /// </summary>
    private IReadOnlyList<ReportMetricItem> BuildMetricRows(
        decimal totalRevenue,
        decimal currentMonthRevenue,
        decimal currentMonthExpenses,
        decimal currentMonthNet,
        string periodLabel,
        int totalCandidates,
        int activeCandidates,
        int upcomingLessonsCount,
        int upcomingExamsCount)
    {
        // The candidates card reads "active/total", so 12 active out of 40 shows "12/40". The
        // activity card shows lessons within 7 days and exams within 30.
        return new[]
        {
            new ReportMetricItem(PackIconKind.CashMultiple, Language["ReportsTotalRevenue"], FormatMoney(totalRevenue), Language["ReportsAllTime"], "#1D4ED8", "#DBEAFE"),
            new ReportMetricItem(PackIconKind.Cash, Language["ReportsCurrentMonthRevenue"], FormatMoney(currentMonthRevenue), periodLabel, "#047857", "#D1FAE5"),
            new ReportMetricItem(PackIconKind.CashMinus, Language["ReportsCurrentMonthExpenses"], FormatMoney(currentMonthExpenses), periodLabel, "#B45309", "#FEF3C7"),
            new ReportMetricItem(PackIconKind.ChartLine, Language["ReportsCurrentMonthNet"], FormatMoney(currentMonthNet), periodLabel, currentMonthNet >= 0 ? "#047857" : "#B42318", currentMonthNet >= 0 ? "#DCFCE7" : "#FEE2E2"),
            new ReportMetricItem(PackIconKind.AccountGroup, Language["ReportsActiveCandidates"], $"{activeCandidates:N0}/{totalCandidates:N0}", Language["ReportsCandidatesCount"], "#1E40AF", "#E0F2FE"),
            new ReportMetricItem(PackIconKind.CalendarClockOutline, Language["ReportsUpcomingActivity"], $"{upcomingLessonsCount:N0} / {upcomingExamsCount:N0}", Language["ReportsLessonsAndExams"], "#6D28D9", "#EDE9FE")
        };
    }

    /// <summary>
    /// Groups students by trimmed licence category, with blank ones shown as "-", and keeps the 8
    /// largest groups, ties broken by key. Each group's value is the sum of PaidAmount. Its share
    /// is taken over all students, so with 40 students and 10 in one category the share is 25%.
    /// Shares can total under 100 when more than 8 categories exist.
    /// </summary>
    private IReadOnlyList<ReportBreakdownItem> BuildPermitBreakdown(IReadOnlyList<Student> students)
    {
        // The floor of 1 avoids dividing by zero; with no students the result is simply empty.
        var total = Math.Max(1, students.Count);

        return students
            .GroupBy(student => string.IsNullOrWhiteSpace(student.LicenseCategory) ? "-" : student.LicenseCategory.Trim())
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Take(8)
            .Select((group, index) => new ReportBreakdownItem(
                $"{Language["PermitBannerLabel"]} {group.Key}",
                $"{group.Count():N0} {Language["Candidates"]}",
                FormatMoney(group.Sum(student => student.PaidAmount)),
                group.Count() * 100d / total,
                PickAccent(index)))
            .ToList();
    }

    /// <summary>
    /// Groups current-month expenses by trimmed category, with blank ones labelled "Autre", and
    /// keeps the 8 largest amounts. Shares are taken over the kept rows only, so 30,000 and 10,000
    /// give 75% and 25%.
    /// </summary>
    private IReadOnlyList<ReportBreakdownItem> BuildExpenseBreakdown(
        IReadOnlyList<Expense> expenses,
        DateTime monthStart,
        DateTime monthEnd)
    {
        var grouped = expenses
            .Where(expense => expense.PaidAt >= monthStart && expense.PaidAt < monthEnd)
            .GroupBy(expense => string.IsNullOrWhiteSpace(expense.Category) ? "Autre" : expense.Category.Trim())
            .Select(group => new
            {
                Category = group.Key,
                Amount = group.Sum(expense => expense.Amount),
                Count = group.Count()
            })
            .OrderByDescending(row => row.Amount)
            .Take(8)
            .ToList();

        // The 1m floor avoids dividing by zero when there are no rows or the amounts sum to zero.
        var total = Math.Max(1m, grouped.Sum(row => row.Amount));

        return grouped
            .Select((row, index) => new ReportBreakdownItem(
                LocalizeExpenseCategory(row.Category),
                $"{row.Count:N0} {Language["ReportsOperations"]}",
                FormatMoney(row.Amount),
                (double)(row.Amount * 100m / total),
                PickAccent(index)))
            .ToList();
    }

    /// <summary>
    /// Groups by the raw PaymentStatus with no cap on the number of groups. The value is the total
    /// remaining amount, and the share is the group's count over all students.
    /// </summary>
    private IReadOnlyList<ReportBreakdownItem> BuildPaymentStatusBreakdown(IReadOnlyList<Student> students)
    {
        var total = Math.Max(1, students.Count);

        return students
            .GroupBy(student => student.PaymentStatus)
            .OrderByDescending(group => group.Count())
            .Select((group, index) => new ReportBreakdownItem(
                LocalizePaymentStatus(group.Key),
                $"{group.Count():N0} {Language["Candidates"]}",
                FormatMoney(group.Sum(student => student.RemainingAmount)),
                group.Count() * 100d / total,
                PickAccent(index)))
            .ToList();
    }

    /// <summary>
    /// Aging counts days since the student's latest valid payment, or since registration if there
    /// is none. A payment 10 days ago gives 10, which falls in the 8–30 bucket. Rows are sorted
    /// oldest first, then by largest remaining amount.
    /// </summary>
    private IReadOnlyList<PaymentAgingCandidateItem> BuildPaymentAgingCandidates(
        IReadOnlyList<Student> students,
        IReadOnlyList<Payment> payments,
        DateTime today)
    {
        // Keeps the latest PaidAt for each StudentId, using the payments already filtered in
        // LoadAsync.
        var lastPaymentByStudent = payments
            .GroupBy(payment => payment.StudentId)
            .ToDictionary(group => group.Key, group => group.Max(payment => payment.PaidAt));

        return students
            .Where(student => student.Status != "Archive" && student.RemainingAmount > 0)
            .Select(student =>
            {
                // .Date drops the time of day, so the difference counts whole calendar days.
                var lastPaymentDate = lastPaymentByStudent.GetValueOrDefault(student.Id, student.RegistrationDate).Date;
                // A date in the future would give a negative count, which Math.Max clamps to 0.
                var days = Math.Max(0, (today.Date - lastPaymentDate).Days);
                var bucket = GetAgingBucket(days);
                return new PaymentAgingCandidateItem(
                    student.Id,
                    student,
                    BuildInitials(student.FullName),
                    student.FullName,
                    student.RegistrationNumber,
                    AlgeriaPhoneInspector.FormatForDisplay(student.Phone),
                    FormatMoney(student.RemainingAmount),
                    $"{days:N0} {Language["ReportsDaysShort"]}",
                    lastPaymentDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    bucket.Label,
                    days,
                    bucket.Accent,
                    bucket.Background);
            })
            .OrderByDescending(row => row.DaysPending)
            .ThenByDescending(row => row.Student.RemainingAmount)
            .ToList();
    }

    /// <summary>
    /// These ranges must match the thresholds in GetAgingBucket: a row's label comes from that
    /// method, but the bucket totals come from these predicates.
    /// </summary>
    private IReadOnlyList<PaymentAgingBucketItem> BuildPaymentAgingBuckets(IReadOnlyList<PaymentAgingCandidateItem> rows)
    {
        return new[]
        {
            BuildBucket(Language["ReportsAging07Days"], rows, row => row.DaysPending <= 7, "#047857", "#DCFCE7"),
            BuildBucket(Language["ReportsAging830Days"], rows, row => row.DaysPending > 7 && row.DaysPending <= 30, "#B45309", "#FEF3C7"),
            BuildBucket(Language["ReportsAging30PlusDays"], rows, row => row.DaysPending > 30, "#B42318", "#FEE2E2")
        };
    }

    private PaymentAgingBucketItem BuildBucket(
        string title,
        IReadOnlyList<PaymentAgingCandidateItem> rows,
        Func<PaymentAgingCandidateItem, bool> predicate,
        string accent,
        string background)
    {
        // The count and the remaining amount are computed from the rows matching the predicate.
        var bucketRows = rows.Where(predicate).ToList();
        return new PaymentAgingBucketItem(
            title,
            $"{bucketRows.Count:N0} {Language["Candidates"]}",
            FormatMoney(bucketRows.Sum(row => row.Student.RemainingAmount)),
            accent,
            background);
    }

    /// <summary>
    /// The bounds are inclusive: 7 days goes to the first bucket, 8 and 30 to the second, and 31 to
    /// the third.
    /// </summary>
    private (string Label, string Accent, string Background) GetAgingBucket(int days)
    {
        if (days <= 7)
            return (Language["ReportsAging07Days"], "#047857", "#DCFCE7");
        if (days <= 30)
            return (Language["ReportsAging830Days"], "#B45309", "#FEF3C7");

        return (Language["ReportsAging30PlusDays"], "#B42318", "#FEE2E2");
    }

    /// <summary>
    /// Takes up to 4 lessons and up to 4 exams, earliest first, then merges them and keeps the 6
    /// earliest, so at most 6 rows. Student names missing from the database show as "-".
    /// </summary>
    private async Task<IReadOnlyList<ReportUpcomingItem>> BuildUpcomingItemsAsync(AppDbContext db, DateTime start, DateTime end)
    {
        var lessons = await db.Lessons
            .AsNoTracking()
            .Where(lesson => lesson.StartsAt >= start && lesson.StartsAt < end && (lesson.Status == "Planifiee" || lesson.Status == "Planned" || lesson.Status == "Scheduled"))
            .OrderBy(lesson => lesson.StartsAt)
            .Take(4)
            .Select(lesson => new
            {
                Date = lesson.StartsAt,
                // Lessons hold only the ids, so the names are read by id.
                Title = db.Students.Where(student => student.Id == lesson.StudentId).Select(student => student.FullName).FirstOrDefault() ?? "-",
                Subtitle = lesson.LessonType,
                Meta = db.Instructors.Where(instructor => instructor.Id == lesson.InstructorId).Select(instructor => instructor.FullName).FirstOrDefault()
            })
            .ToListAsync();

        // This filter matches the exam count in LoadAsync, applied to the given window.
        var exams = await db.Exams
            .AsNoTracking()
            .Where(exam => exam.ScheduledAt >= start && exam.ScheduledAt < end && (exam.Status == "Planifie" || exam.Status == "Planned" || exam.Status == "Scheduled") && (exam.Result == null || exam.Result == "" || exam.Result == "En attente" || exam.Result == "Pending"))
            .OrderBy(exam => exam.ScheduledAt)
            .Take(4)
            .Select(exam => new
            {
                Date = exam.ScheduledAt,
                Title = db.Students.Where(student => student.Id == exam.StudentId).Select(student => student.FullName).FirstOrDefault() ?? "-",
                Subtitle = exam.Type,
                Meta = exam.Center
            })
            .ToListAsync();

        // The subtitle joins time, type, and instructor or exam centre; a null last part leaves
        // nothing after the final dash.
        var rows = lessons
            .Select(lesson => new ReportUpcomingItem(PackIconKind.CalendarAccount, Language["LessonFile"], lesson.Date, lesson.Title, $"{lesson.Date:dd/MM HH:mm} - {lesson.Subtitle} - {lesson.Meta}", "#2563EB", "#DBEAFE"))
            .Concat(exams.Select(exam => new ReportUpcomingItem(PackIconKind.FlagCheckeredOutline, Language["ExamFile"], exam.Date, exam.Title, $"{exam.Date:dd/MM HH:mm} - {exam.Subtitle} - {exam.Meta}", "#B45309", "#FEF3C7")))
            .OrderBy(item => item.Date)
            .Take(6)
            .ToList();

        return rows;
    }

    /// <summary>
    /// Any value other than "Paye" or "Partiel", including null or unknown text, is shown as
    /// unpaid.
    /// </summary>
    private string LocalizePaymentStatus(string value) => value switch
    {
        "Paye" => Language["PaidStatus"],
        "Partiel" => Language["PartialStatus"],
        _ => Language["UnpaidStatus"],
    };

    /// <summary>
    /// When no option's Value matches, the raw category is shown, including the "Autre"
    /// placeholder.
    /// </summary>
    private string LocalizeExpenseCategory(string category)
        => ExpensesViewModel.BuildCategoryOptions(Language, false)
            .FirstOrDefault(option => option.Value == category)?.Label
           ?? category;

    private static FinancialReportBreakdown ToPdfRow(ReportBreakdownItem row)
        => new(row.Title, row.Subtitle, row.Value, row.Share);

    /// <summary>
    /// Colours repeat every six indexes, so in an 8-row breakdown rows 6 and 7 reuse the first two
    /// colours.
    /// </summary>
    private static string PickAccent(int index)
    {
        return (index % 6) switch
        {
            0 => "#1D4ED8",
            1 => "#0F766E",
            2 => "#B45309",
            3 => "#7C3AED",
            4 => "#BE123C",
            _ => "#475569"
        };
    }

    /// <summary>
    /// Amounts always use fr-DZ whatever the UI language, rounded to whole units by N0 with that
    /// culture's group separator.
    /// </summary>
    private static string FormatMoney(decimal amount) => string.Format(CultureInfo.GetCultureInfo("fr-DZ"), "{0:N0} DA", amount);

    /// <summary>
    /// Takes the uppercased first letter of the first two space-separated words, so a three-word
    /// name gives two letters. An empty or all-space name gives "?".
    /// </summary>
    private static string BuildInitials(string name)
    {
        var initials = name
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2)
            .Select(part => char.ToUpperInvariant(part[0]))
            .ToArray();

        return initials.Length == 0 ? "?" : new string(initials);
    }

    /// <summary>
    /// Only admins pass, and any other call clears the screen as a side effect, so each check also
    /// acts as a wipe.
    /// </summary>
    private bool EnsureCanRead()
    {
        if (AppPermissionService.IsAdmin)
            return true;

        ClearSensitiveData();
        return false;
    }

    /// <summary>
    /// Resets every published value and the snapshot, so figures from an earlier permitted load are
    /// neither shown nor exportable.
    /// </summary>
    private void ClearSensitiveData()
    {
        _snapshot = null;
        Metrics = new ObservableCollection<ReportMetricItem>();
        PermitBreakdown = new ObservableCollection<ReportBreakdownItem>();
        ExpenseBreakdown = new ObservableCollection<ReportBreakdownItem>();
        PaymentStatusBreakdown = new ObservableCollection<ReportBreakdownItem>();
        UpcomingItems = new ObservableCollection<ReportUpcomingItem>();
        PaymentAgingBuckets = new ObservableCollection<PaymentAgingBucketItem>();
        PaymentAgingCandidates = new ObservableCollection<PaymentAgingCandidateItem>();
        PeriodLabel = string.Empty;
        GeneratedAtText = string.Empty;
        CurrentMonthRevenue = 0;
        CurrentMonthExpenses = 0;
        CurrentMonthNet = 0;
        PendingBalances = 0;
        StatusMessage = Language["PermissionDenied"];
    }
}
