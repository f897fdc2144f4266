/*
 * Loads active and waiting students with their payments, lessons and exams from a fresh database
 * context, turns each risk signal into a categorized action item, and asks a daily planner for
 * recommendations, of which the first three become cards. The full item list is kept privately and
 * sorted; changing the search text or filter regroups it per student into the bound Items
 * collection, while the summary counts are derived from the full list. Commands run host-supplied
 * callbacks and most of them reload afterward. When payment permission is lost,
 * RefreshPermissionState strips financial data and payment items from what is already loaded,
 * without querying again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Services;
using PribeVo.Core.Models;
using PribeVo.Data;
using Microsoft.EntityFrameworkCore;

namespace PribeVo.App.ViewModels;

public sealed partial class CandidateActionCenterViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Unfiltered items from the latest load, sorted by priority and then by waiting days; the
    /// counts read it and ApplyFilter projects it into Items.
    /// </summary>
    private readonly List<CandidateActionItem> _allItems;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string searchText;

    [ObservableProperty]
    private string selectedFilter;

    [ObservableProperty]
    private DateTime lastUpdatedAt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingPhoneDocuments))]
    private int pendingPhoneDocumentCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLoadError))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private string loadErrorMessage;

    public CandidateActionCenterViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _allItems = new List<CandidateActionItem>();
        Language = language;
        Items = new ObservableCollection<CandidateActionGroup>();
        Recommendations = new ObservableCollection<AutoPilotRecommendationCard>();
        searchText = string.Empty;
        // The filter holds either a category string used by Count and the Is...Filter properties,
        // or "all" or "urgent"; it starts at "all" so every item shows.
        selectedFilter = "all";
        loadErrorMessage = string.Empty;
    }

    public ILanguageService Language { get; }

    public ObservableCollection<CandidateActionGroup> Items { get; }

    public ObservableCollection<AutoPilotRecommendationCard> Recommendations { get; }

    public Func<Student, Task>? OpenCandidateCallback { get; set; }

    public Func<AutoPilotRecommendation, Task>? OpenRecommendationCallback { get; set; }

    public Func<Task>? AnalyzeCandidateDocumentCallback { get; set; }

    public Func<Task>? ScanCandidateDocumentWithPhoneCallback { get; set; }

    public Func<Task>? AcceptPhoneDocumentCaptureCallback { get; set; }

    public Func<Task>? AnalyzePaymentProofCallback { get; set; }

    /// <summary>
    /// Counts distinct students, not items: a student with both a documents item and a payments
    /// item adds one to TotalCount and one each to DocumentsCount and PaymentsCount.
    /// </summary>
    public int TotalCount => CountCandidates(_allItems);

    public int UrgentCount => CountCandidates(_allItems.Where(item => item.IsUrgent));

    public int DocumentsCount => Count("documents");

    public int PaymentsCount => Count("payments");

    public int ExamsCount => Count("exams");

    public int ReadyCount => Count("ready");

    public int InactiveCount => Count("inactive");

    public bool HasItems => Items.Count > 0;

    public bool HasRecommendations => Recommendations.Count > 0;

    public bool HasLoadError => !string.IsNullOrWhiteSpace(LoadErrorMessage);

    public bool ShowEmptyState => !HasItems && !HasRecommendations && !HasLoadError;

    public AutoPilotTodayPlan? LatestPlan { get; private set; }

    /// <summary>
    /// The plan counts read LatestPlan and are 0 when it is null; having no backing field, they are
    /// raised by RebuildRecommendations and by the load failure path.
    /// </summary>
    public int PlanVerifyCount => LatestPlan?.Recommendations.Count(item => item.Priority is AutoPilotPriority.Blocker or AutoPilotPriority.Urgent) ?? 0;

    public int PlanDocumentCount => LatestPlan?.Recommendations.Count(item => item.Kind is AutoPilotRecommendationKind.TomorrowExamMissingDocuments or AutoPilotRecommendationKind.MissingDocuments) ?? 0;

    public int PlanPaymentCount => LatestPlan?.Recommendations.Count(item => item.Kind == AutoPilotRecommendationKind.BalanceDue) ?? 0;

    public int PlanOpportunityCount => LatestPlan?.OpportunityCount ?? 0;

    public bool CanAnalyzeDocuments => AppPermissionService.CanEdit;

    public bool HasPendingPhoneDocuments => PendingPhoneDocumentCount > 0;

    public bool CanAnalyzePayments => AppPermissionService.CanManagePayments;

    public bool IsAllFilter => SelectedFilter == "all";

    public bool IsUrgentFilter => SelectedFilter == "urgent";

    public bool IsDocumentsFilter => SelectedFilter == "documents";

    public bool IsPaymentsFilter => SelectedFilter == "payments";

    public bool IsExamsFilter => SelectedFilter == "exams";

    public bool IsReadyFilter => SelectedFilter == "ready";

    public bool IsInactiveFilter => SelectedFilter == "inactive";

    /// <summary>
    /// Stays empty until a load succeeds, because LastUpdatedAt starts at default; the localized
    /// format string receives the time as hours and minutes.
    /// </summary>
    public string LastUpdatedText => LastUpdatedAt == default ? string.Empty : string.Format(Language["ActionCenterUpdatedAt"], LastUpdatedAt.ToString("HH:mm"));

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A second call while a load is running returns at once, so the commands that reload after
        // a callback cannot start overlapping loads.
        if (IsLoading)
        {
            return;
        }

        try {
        IsLoading = true;
        // Clearing first and raising the summary counts makes them show zero during the load;
        // Items keeps its previous groups until ApplyFilter runs.
        _allItems.Clear();
        LoadErrorMessage = string.Empty;
        NotifySummaryChanged();
        OnPropertyChanged(nameof(LastUpdatedText));
        await using var dbContext = _dbContextFactory.CreateDbContext();
        var includeFinance = AppPermissionService.CanManagePayments;
        // Ids are taken with the same status filter as the student list below, so payments,
        // lessons and exams are queried for exactly the students that are kept.
        var students = await dbContext.Students.AsNoTrackingWithIdentityResolution().ToListAsync();
        var studentIds = students
            .Where(student => student.Status == "Actif" || student.Status == "En attente")
            .Select(student => student.Id)
            .ToArray();
        // Without payment permission, each student is replaced by the result of
        // WithoutFinancialDetails before it reaches the risk policy or the planner.
        if (!includeFinance)
        {
            students = students.Select(item => StudentFinancialReadScope.WithoutFinancialDetails(item)).ToList();
        }

        students = students
            .Where(student => student.Status == "Actif" || student.Status == "En attente")
            .ToList();
        // Only these three tables are limited to the kept students; instructors, vehicles and call
        // logs are loaded in full for the planner.
        var payments = await dbContext.Payments
            .AsNoTracking()
            .Where(item => studentIds.Contains(item.StudentId))
            .ToListAsync();
        var lessons = await dbContext.Lessons
            .AsNoTracking()
            .Where(item => studentIds.Contains(item.StudentId))
            .ToListAsync();
        var exams = await dbContext.Exams
            .AsNoTracking()
            .Where(item => studentIds.Contains(item.StudentId))
            .ToListAsync();
        var instructors = await dbContext.Instructors.AsNoTracking().ToListAsync();
        var vehicles = await dbContext.Vehicles.AsNoTracking().ToListAsync();
        var callLogs = await dbContext.CandidateCallLogs.AsNoTracking().ToListAsync();

        // A lookup returns an empty sequence for a student with no rows, so BuildCandidateActions
        // always receives lists, possibly empty, never null.
        var paymentsByStudent = payments.ToLookup(item => item.StudentId);
        var lessonsByStudent = lessons.ToLookup(item => item.StudentId);
        var examsByStudent = exams.ToLookup(item => item.StudentId);

        foreach (var student in students)
        {
            BuildCandidateActions(
                student,
                paymentsByStudent[student.Id].ToList(),
                lessonsByStudent[student.Id].ToList(),
                examsByStudent[student.Id].ToList(),
                includeFinance);
        }

        // The planner gets the same kept students and their rows, plus the includeFinance flag.
        var plan = AutoPilotTodayPlanner.Build(new AutoPilotTodaySnapshot(
            AlgeriaBusinessTime.Today, students, payments, lessons, exams, instructors, vehicles, callLogs, includeFinance));
        LatestPlan = plan;
        RebuildRecommendations(plan, students);

        // Highest PriorityScore comes first; ties go to the item that has waited longer, so two
        // items with score 3 that have waited 10 and 4 days keep the 10-day item first.
        _allItems.Sort((left, right) =>
        {
            var priority = right.PriorityScore.CompareTo(left.PriorityScore);
            return priority == 0 ? right.WaitingDays.CompareTo(left.WaitingDays) : priority;
        });
        ApplyFilter();
        NotifySummaryChanged();
        LastUpdatedAt = AlgeriaBusinessTime.LocalNow;
        LoadErrorMessage = string.Empty;
        OnPropertyChanged(nameof(LastUpdatedText));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _allItems.Clear();
            Items.Clear();
            Recommendations.Clear();
            LatestPlan = null;
            LoadErrorMessage = Language["ActionCenterLoadFailed"];
            NotifySummaryChanged();
            OnPropertyChanged(nameof(LastUpdatedText));
            OnPropertyChanged(nameof(PlanVerifyCount));
            OnPropertyChanged(nameof(PlanDocumentCount));
            OnPropertyChanged(nameof(PlanPaymentCount));
            OnPropertyChanged(nameof(PlanOpportunityCount));
        }
        finally
        {
            // Runs on every exit, cancellation included, so the IsLoading guard at the top cannot
            // stay set.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task AnalyzeCandidateDocumentAsync()
    {
        if (AnalyzeCandidateDocumentCallback is null)
        {
            return;
        }

        await AnalyzeCandidateDocumentCallback();
        // Reloads only after the callback has finished, so its database changes show up; when no
        // callback is set, the reload is skipped as well.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ScanCandidateDocumentWithPhoneAsync()
    {
        // Unlike the other callback commands, no reload follows the scan.
        if (ScanCandidateDocumentWithPhoneCallback is not null)
        {
            await ScanCandidateDocumentWithPhoneCallback();
        }
    }

    [RelayCommand]
    private async Task AcceptPhoneDocumentCaptureAsync()
    {
        if (AcceptPhoneDocumentCaptureCallback is null)
        {
            return;
        }

        await AcceptPhoneDocumentCaptureCallback();
        await LoadAsync();
    }

    [RelayCommand]
    private async Task AnalyzePaymentProofAsync()
    {
        if (AnalyzePaymentProofCallback is null)
        {
            return;
        }

        await AnalyzePaymentProofCallback();
        await LoadAsync();
    }

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        // A null or blank parameter falls back to "all"; any other string is stored as given, and
        // a value that matches no category leaves Items empty.
        SelectedFilter = string.IsNullOrWhiteSpace(filter) ? "all" : filter;
    }

    [RelayCommand]
    private async Task OpenCandidateAsync(CandidateActionGroup? item)
    {
        // Needs both the clicked group and the host callback; the reload afterward picks up
        // anything edited in the opened candidate.
        if (item is not null && OpenCandidateCallback is not null)
        {
            await OpenCandidateCallback(item.Student);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task OpenRecommendationAsync(AutoPilotRecommendationCard? item)
    {
        if (item is not null && OpenRecommendationCallback is not null)
        {
            await OpenRecommendationCallback(item.Recommendation);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Each change regroups from _allItems in memory without touching the database.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedFilterChanged(string value)
    {
        ApplyFilter();
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsUrgentFilter));
        OnPropertyChanged(nameof(IsDocumentsFilter));
        OnPropertyChanged(nameof(IsPaymentsFilter));
        OnPropertyChanged(nameof(IsExamsFilter));
        OnPropertyChanged(nameof(IsReadyFilter));
        OnPropertyChanged(nameof(IsInactiveFilter));
    }

    partial void OnLastUpdatedAtChanged(DateTime value)
    {
        OnPropertyChanged(nameof(LastUpdatedText));
    }

    private void BuildCandidateActions(Student student, List<Payment> payments, List<Lesson> lessons, List<Exam> exams, bool includeFinance)
    {
        var signals = CandidateRiskPolicy.Evaluate(
            student,
            payments,
            lessons,
            exams,
            AlgeriaBusinessTime.Today);

        foreach (var signal in signals)
        {
            // Severity strings map to urgency; any other severity, null included, becomes Ready.
            var urgency = signal.Severity switch
            {
                "critical" => ActionUrgency.Urgent,
                "warning" => ActionUrgency.Attention,
                _ => ActionUrgency.Ready
            };

            // Signal types not listed here produce no item, and balance signals are dropped
            // without finance permission.
            switch (signal.Type)
            {
                case "missing_documents":
                    Add(student, "documents", urgency, MaterialDesignThemes.Wpf.PackIconKind.FileDocumentOutline, Language["ActionMissingDocumentsTitle"], string.Format(Language["ActionMissingDocumentsDetail"], signal.MissingDocumentCount, signal.WaitingDays), signal.WaitingDays);
                    break;
                case "balance_due":
                    if (!includeFinance)
                    {
                        break;
                    }

                    Add(student, "payments", urgency, MaterialDesignThemes.Wpf.PackIconKind.CurrencyUsd, Language["ActionBalanceTitle"], string.Format(Language["ActionBalanceDetail"], signal.Amount, signal.WaitingDays), signal.WaitingDays);
                    break;
                case "failed_exam":
                    Add(student, "exams", urgency, MaterialDesignThemes.Wpf.PackIconKind.ClipboardAlertOutline, string.Format(Language["ActionFailedExamTitle"], ExamTypeCatalog.Label(Language, signal.ExamType ?? string.Empty)), string.Format(Language["ActionFailedExamDetail"], signal.AttemptCount, signal.WaitingDays), signal.WaitingDays);
                    break;
                case "exam_ready":
                    Add(student, "ready", urgency, MaterialDesignThemes.Wpf.PackIconKind.CheckCircleOutline, string.Format(Language["ActionReadyTitle"], ExamTypeCatalog.Label(Language, signal.ExamType ?? string.Empty)), Language["ActionReadyDetail"], signal.WaitingDays);
                    break;
                case "inactive":
                    Add(student, "inactive", urgency, MaterialDesignThemes.Wpf.PackIconKind.PauseCircleOutline, Language["ActionInactiveTitle"], string.Format(Language["ActionInactiveDetail"], signal.WaitingDays), signal.WaitingDays);
                    break;
            }
        }
    }

    private void Add(Student student, string category, ActionUrgency urgency, MaterialDesignThemes.Wpf.PackIconKind icon, string title, string detail, int waitingDays)
    {
        _allItems.Add(CandidateActionItem.Create(student, category, urgency, icon, title, detail, waitingDays, Language));
    }

    private void ApplyFilter()
    {
        // The search is matched against name, registration number or item title, ignoring case,
        // and must hold together with the filter; "urgent" selects urgent items in any category.
        var search = SearchText.Trim();
        var filtered = _allItems.Where(item =>
            (SelectedFilter == "all" ||
             (SelectedFilter == "urgent" && item.IsUrgent) ||
             item.Category == SelectedFilter) &&
            (string.IsNullOrWhiteSpace(search) ||
             item.Student.FullName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             item.Student.RegistrationNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             item.Title.Contains(search, StringComparison.OrdinalIgnoreCase)));

        // Items is cleared and refilled in place, so bindings to the same collection instance keep
        // working.
        Items.Clear();
        // Items are grouped per student, so one row can hold several actions; groups are ordered
        // by the PriorityScore and WaitingDays that CandidateActionGroup.Create gives them.
        var grouped = filtered
            .GroupBy(item => item.Student.Id)
            .Select(group => CandidateActionGroup.Create(group, Language))
            .OrderByDescending(group => group.PriorityScore)
            .ThenByDescending(group => group.WaitingDays);

        foreach (var group in grouped)
        {
            Items.Add(group);
        }

        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private void RebuildRecommendations(AutoPilotTodayPlan plan, IReadOnlyList<Student> students)
    {
        // A recommendation without a student id, or with an id not in the list, leaves studentName
        // null and gets an empty name.
        var studentNames = students.ToDictionary(student => student.Id, student => student.FullName);
        Recommendations.Clear();
        // Only the first three recommendations become cards, in plan order; the plan counts still
        // cover all of them.
        foreach (var recommendation in plan.Recommendations.Take(3))
        {
            studentNames.TryGetValue(recommendation.StudentId ?? 0, out var studentName);
            Recommendations.Add(AutoPilotRecommendationCard.Create(recommendation, studentName ?? string.Empty, Language));
        }

        OnPropertyChanged(nameof(HasRecommendations));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(PlanVerifyCount));
        OnPropertyChanged(nameof(PlanDocumentCount));
        OnPropertyChanged(nameof(PlanPaymentCount));
        OnPropertyChanged(nameof(PlanOpportunityCount));
    }

    private int Count(string category)
    {
        return CountCandidates(_allItems.Where(item => item.Category == category));
    }

    /// <summary>
    /// Counts distinct student ids, so items for students 5, 5 and 8 give 2.
    /// </summary>
    private static int CountCandidates(IEnumerable<CandidateActionItem> items)
    {
        return items.Select(item => item.Student.Id).Distinct().Count();
    }

    private void NotifySummaryChanged()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(UrgentCount));
        OnPropertyChanged(nameof(DocumentsCount));
        OnPropertyChanged(nameof(PaymentsCount));
        OnPropertyChanged(nameof(ExamsCount));
        OnPropertyChanged(nameof(ReadyCount));
        OnPropertyChanged(nameof(InactiveCount));
    }

    /// <summary>
    /// Acts only when payment permission is missing; when it is present nothing is reloaded, so
    /// financial data appears again only after the next LoadAsync.
    /// </summary>
    public void RefreshPermissionState()
    {
        OnPropertyChanged(nameof(CanAnalyzePayments));
        if (AppPermissionService.CanManagePayments)
        {
            return;
        }

        // Changing the filter here already runs OnSelectedFilterChanged, which regroups once
        // before the items below are removed.
        if (SelectedFilter == "payments")
        {
            SelectedFilter = "all";
        }

        // Iterating backwards keeps indexes valid while RemoveAt shifts later entries.
        for (var index = _allItems.Count - 1; index >= 0; index--)
        {
            var item = _allItems[index];
            if (item.Category == "payments")
            {
                _allItems.RemoveAt(index);
                continue;
            }

            // Each remaining item is copied with its student replaced by the stripped version.
            _allItems[index] = item with { Student = StudentFinancialReadScope.WithoutFinancialDetails(item.Student) };
        }

        if (LatestPlan is not null)
        {
            // Removing balance recommendations brings PlanPaymentCount to 0 and keeps them out of
            // the cards.
            LatestPlan = LatestPlan with
            {
                Recommendations = LatestPlan.Recommendations
                    .Where(item => item.Kind != AutoPilotRecommendationKind.BalanceDue)
                    .ToArray()
            };
        }

        // With no loaded plan, an empty plan is passed so the cards are cleared; LatestPlan itself
        // stays null.
        var safePlan = LatestPlan ?? new AutoPilotTodayPlan(
            AlgeriaBusinessTime.LocalNow,
            AlgeriaBusinessTime.Today.AddDays(1),
            Array.Empty<AutoPilotRecommendation>());
        // Names come only from students that still have items, so a recommendation for a student
        // without remaining items gets an empty name.
        var safeStudents = _allItems
            .Select(item => item.Student)
            .DistinctBy(item => item.Id)
            .ToList();
        RebuildRecommendations(safePlan, safeStudents);
        ApplyFilter();
        NotifySummaryChanged();
    }
}
