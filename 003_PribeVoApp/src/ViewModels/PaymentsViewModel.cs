using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Payments module: one payment profile per candidate who is not archived, the candidates with a
/// balance still due ranked by how long they have waited, a quick payment from the list, and the
/// per-candidate payment window.
/// </summary>
public sealed partial class PaymentsViewModel : ObservableObject, IWorkspacePagedViewModel
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    private int _loadVersion;

    public WorkspacePager<PaymentProfileItem> Pager { get; } = new();

    [ObservableProperty]
    private ObservableCollection<PaymentProfileItem> profiles = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(QuickPaymentCommand))]
    private PaymentProfileItem? selectedProfile;

    [ObservableProperty]
    private ObservableCollection<PaymentAgingCandidateItem> agingCandidates = [];

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(QuickPaymentCommand))]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public PaymentsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        // Aging texts are built while loading, so a culture change reloads; the task is not
        // awaited.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ILanguageService.CurrentCulture))
                _ = LoadAsync();
        };
    }

    public ILanguageService Language => _language;
    public bool HasProfiles => Profiles.Count > 0;
    public bool HasAgingCandidates => AgingCandidates.Count > 0;

    /// <summary>
    /// The view supplies these hosts; they are handed on to each candidate's payment window.
    /// </summary>
    public Func<PaymentEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    public Func<PaymentListItem, Task>? PrintReceiptCallback { get; set; }
    public Func<PaymentListItem, Task<string?>>? CancellationReasonHost { get; set; }
    /// <summary>Shows the loaded payment window of one candidate and returns once it is closed.</summary>
    public Func<StudentPaymentsViewModel, Task>? ProfileWindowHost { get; set; }

    public void SetPageSize(int value) => Pager.SetPageSize(value);

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (!EnsureCanRead())
            return;

        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var query = db.Students.AsNoTracking().Where(student => student.Status != "Archive");
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var pattern = $"%{SearchText.Trim()}%";
                query = query.Where(student =>
                    EF.Functions.Like(student.FullName, pattern) ||
                    EF.Functions.Like(student.RegistrationNumber, pattern) ||
                    EF.Functions.Like(student.Phone, pattern));
            }

            var students = await query.OrderBy(student => student.FullName).ToListAsync();
            // Cancelled payments are left out of the counts, the last payment and the aging, as
            // they are out of the paid total.
            var payments = await db.Payments.AsNoTracking()
                .Where(payment => !payment.IsCancelled && payment.Status != "Annule")
                .Select(payment => new { payment.StudentId, payment.PaidAt, payment.Amount })
                .ToListAsync();
            if (!EnsureCanRead())
                return;

            // A newer load has started since this one began; its results take precedence.
            if (version != _loadVersion) return;
            var byStudent = payments.ToLookup(payment => payment.StudentId);
            var today = AlgeriaBusinessTime.Today;
            var list = students.Select(student =>
            {
                var last = byStudent[student.Id].OrderByDescending(payment => payment.PaidAt).FirstOrDefault();
                return new PaymentProfileItem
                {
                    Student = student,
                    PaymentCount = byStudent[student.Id].Count(),
                    LastPaymentDate = last?.PaidAt,
                    LastPaymentAmount = last?.Amount ?? 0
                };
            }).ToList();

            Profiles = new ObservableCollection<PaymentProfileItem>(list);
            AgingCandidates = new ObservableCollection<PaymentAgingCandidateItem>(list
                .Where(profile => profile.RemainingAmount > 0)
                .Select(profile => BuildAgingItem(profile, today))
                .OrderByDescending(item => item.DaysPending)
                .ThenByDescending(item => item.Student.RemainingAmount));
            // Keeps the selection on the same candidate after a reload.
            SelectedProfile = SelectedProfile is null ? null : list.FirstOrDefault(profile => profile.StudentId == SelectedProfile.StudentId);
            StatusMessage = $"{list.Count:N0} {Language["Candidates"]}";
        }
        finally
        {
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the payment window of one candidate; the profiles are reloaded once it is closed, since
    /// payments may have been added, edited or cancelled there.
    /// </summary>
    public async Task OpenProfileAsync(int studentId)
    {
        if (ProfileWindowHost is null || !EnsureCanRead())
            return;

        SelectedProfile = Profiles.FirstOrDefault(profile => profile.StudentId == studentId) ?? SelectedProfile;
        var payments = CreateStudentPayments(studentId);
        await payments.LoadAsync();
        if (payments.Student is null)
            return;

        await ProfileWindowHost(payments);
        await LoadAsync();
    }

    /// <summary>
    /// A profile with nothing left to pay, or without a price, takes no quick payment.
    /// </summary>
    private bool CanQuickPayment(PaymentProfileItem? profile)
        => (profile ?? SelectedProfile) is { CanAcceptPayment: true } && !IsBusy && AppPermissionService.CanManagePayments;

    /// <summary>
    /// Records a payment for the profile through the candidate's own payment form, without opening
    /// the payment window; the balance and the audit entry follow as they do there.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanQuickPayment))]
    private async Task QuickPaymentAsync(PaymentProfileItem? profile)
    {
        profile ??= SelectedProfile;
        if (profile is null || !EnsureCanRead())
            return;

        var payments = CreateStudentPayments(profile.StudentId);
        await payments.LoadAsync();
        await payments.AddPaymentCommand.ExecuteAsync(null);
        await LoadAsync();
        SelectedProfile = Profiles.FirstOrDefault(item => item.StudentId == profile.StudentId);
        if (!string.IsNullOrEmpty(payments.StatusMessage))
            StatusMessage = payments.StatusMessage;
    }

    private StudentPaymentsViewModel CreateStudentPayments(int studentId) =>
        new(_dbContextFactory, _language, studentId)
        {
            EditDialogHost = EditDialogHost,
            PrintReceiptCallback = PrintReceiptCallback,
            CancellationReasonHost = CancellationReasonHost
        };

    /// <summary>
    /// Ages the balance from the last counted payment, or from registration when there is none,
    /// with the buckets of the financial report: up to 7 days, 8 to 30, over 30.
    /// </summary>
    private PaymentAgingCandidateItem BuildAgingItem(PaymentProfileItem profile, DateTime today)
    {
        var since = (profile.LastPaymentDate ?? profile.Student.RegistrationDate).Date;
        var days = Math.Max(0, (today - since).Days);
        var (label, accent, background) = days <= 7
            ? (Language["ReportsAging07Days"], "#047857", "#DCFCE7")
            : days <= 30
                ? (Language["ReportsAging830Days"], "#B45309", "#FEF3C7")
                : (Language["ReportsAging30PlusDays"], "#B42318", "#FEE2E2");
        return new PaymentAgingCandidateItem(
            profile.StudentId,
            profile.Student,
            profile.Initials,
            profile.FullName,
            profile.RegistrationNumber,
            AlgeriaPhoneInspector.FormatForDisplay(profile.Phone),
            string.Format(CultureInfo.GetCultureInfo("fr-DZ"), "{0:N0} DA", profile.RemainingAmount),
            $"{days:N0} {Language["ReportsDaysShort"]}",
            since.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            label,
            days,
            accent,
            background);
    }

    /// <summary>
    /// Users without the payments right see nothing: loaded data is cleared.
    /// </summary>
    private bool EnsureCanRead()
    {
        if (AppPermissionService.CanManagePayments)
            return true;

        SelectedProfile = null;
        Profiles = [];
        AgingCandidates = [];
        StatusMessage = Language["PermissionDenied"];
        return false;
    }

    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    partial void OnProfilesChanged(ObservableCollection<PaymentProfileItem> value)
    {
        Pager.SetSource(value);
        OnPropertyChanged(nameof(HasProfiles));
    }

    partial void OnAgingCandidatesChanged(ObservableCollection<PaymentAgingCandidateItem> value)
        => OnPropertyChanged(nameof(HasAgingCandidates));
}
