/*
 * Shows one student's payment history and balance, and lets the user add, edit, cancel and print
 * that student's payments. The view supplies dialogs and printing through the three delegate
 * properties, and a command returns without effect while the delegate it needs is null. Each write
 * opens its own context and transaction, saves the payment change, recomputes the student's
 * PaidAmount from the stored payments, commits, writes an audit entry, and then calls LoadAsync to
 * reload the student and the list. The balance figures derive from the loaded Student, so
 * LoadAsync raises their change notifications by hand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.App.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class StudentPaymentsViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Fixed at construction, so every query, recalculation and new payment here is scoped to this
    /// one student.
    /// </summary>
    private readonly int _studentId;

    [ObservableProperty] private Student? student;
    [ObservableProperty] private ObservableCollection<PaymentListItem> payments = new();
    [ObservableProperty] private PaymentListItem? selectedPayment;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;

    public StudentPaymentsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language, int studentId)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        _studentId = studentId;
    }

    public ILanguageService Language => _language;
    public bool HasPayments => Payments.Count > 0;
    public bool HasNoPayments => Payments.Count == 0;
    public decimal BasePrice => Student?.BasePrice ?? 0;
    public decimal ReductionAmount => Student?.ReductionAmount ?? 0;
    public decimal FinalPrice => Student?.FinalPrice ?? 0;
    public decimal PaidAmount => Student?.PaidAmount ?? 0;
    /// <summary>
    /// Floored at zero so an overpayment shows nothing left: FinalPrice 40000 with PaidAmount 45000
    /// gives 0, not -5000.
    /// </summary>
    public decimal RemainingAmount => Math.Max(0, FinalPrice - PaidAmount);
    /// <summary>
    /// A non-positive FinalPrice gives 0, which avoids dividing by zero. Otherwise the ratio is
    /// rounded to a whole percent (midpoints to even) and clamped, so 10000 paid of 30000 gives 33
    /// and an overpayment stays at 100.
    /// </summary>
    public int PaidPercent => FinalPrice <= 0
        ? 0
        : (int)Math.Clamp(Math.Round(PaidAmount * 100m / FinalPrice), 0m, 100m);
    public string Title => Student is null ? Language["Payments"] : $"{Student.FullName} - {Student.RegistrationNumber}";
    public string PaymentStatusLabel
    {
        get
        {
            var total = FinalPrice;
            var paid = PaidAmount;
            // A student with no positive final price counts as unpaid even when payments exist.
            // Otherwise nothing paid is unpaid, at least the total is paid, and anything in
            // between is partial.
            return total <= 0
                ? Language["UnpaidStatus"]
                : paid <= 0
                    ? Language["UnpaidStatus"]
                    : paid >= total
                        ? Language["PaidStatus"]
                        : Language["PartialStatus"];
        }
    }
    /// <summary>
    /// Set by the view: shows the edit dialog and returns true when the user confirms it.
    /// </summary>
    public Func<PaymentEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    public Func<PaymentListItem, Task>? PrintReceiptCallback { get; set; }
    /// <summary>
    /// Returns the user's cancellation reason; a null or blank reply abandons the cancellation.
    /// </summary>
    public Func<PaymentListItem, Task<string?>>? CancellationReasonHost { get; set; }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // AsNoTracking: the student and payments loaded here are detached snapshots, used for
            // display and for building edit models.
            Student = await db.Students.AsNoTracking().FirstOrDefaultAsync(s => s.Id == _studentId);
            if (Student is null)
            {
                Payments = new ObservableCollection<PaymentListItem>();
                return;
            }

            var list = await db.Payments.AsNoTracking()
                .Where(payment => payment.StudentId == _studentId)
                .OrderByDescending(payment => payment.PaidAt)
                .ToListAsync();
            // Replacing the whole collection, rather than refilling it, triggers
            // OnPaymentsChanged, which updates HasPayments and HasNoPayments.
            Payments = new ObservableCollection<PaymentListItem>(list.Select(p => new PaymentListItem
            {
                Payment = p,
                StudentName = Student.FullName,
                RegistrationNumber = Student.RegistrationNumber
            }));
            // These properties are computed from Student and have no change events of their own,
            // so they are raised here once the new Student is set.
            OnPropertyChanged(nameof(BasePrice));
            OnPropertyChanged(nameof(ReductionAmount));
            OnPropertyChanged(nameof(FinalPrice));
            OnPropertyChanged(nameof(PaidAmount));
            OnPropertyChanged(nameof(RemainingAmount));
            OnPropertyChanged(nameof(PaidPercent));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(PaymentStatusLabel));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddPaymentAsync()
    {
        // The permission is checked here because this command has no CanExecute guard.
        if (!AppPermissionService.CanManagePayments)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }
        if (EditDialogHost is null || Student is null) return;
        var remaining = RemainingAmount;
        var firstPayment = !HasPayments;
        // The first payment defaults to "Inscription", capped at 15000 of what is left: a
        // remainder of 40000 gives 15000 and one of 8000 gives 8000. Later payments default to
        // "Conduite" for the full remainder. The reference counts from the loaded list, which
        // includes cancelled payments, so student 7 with two listed payments gets the suffix
        // 007-3.
        var vm = new PaymentEditViewModel(_language)
        {
            StudentId = Student.Id,
            PaidAt = AlgeriaBusinessTime.LocalNow,
            Method = "Especes",
            Purpose = firstPayment ? "Inscription" : "Conduite",
            Status = "Paye",
            Amount = remaining > 0 && firstPayment ? Math.Min(remaining, 15_000m) : remaining,
            Reference = $"REC-{AlgeriaBusinessTime.Today.Year}-{Student.Id:000}-{Payments.Count + 1}"
        };
        // The lookup holds only this student, so the dialog cannot move the payment to someone
        // else.
        vm = vm.WithStudents([new LookupOption(Student.Id, $"{Student.FullName} ({Student.RegistrationNumber})")])
            .WithCandidateIdentity(Student.Id, Student.FullName, Student.RegistrationNumber);
        // Nothing is saved if the dialog is dismissed or its input is invalid.
        if (!await EditDialogHost(vm) || !vm.IsValid)
            return;
        await SaveAsync(vm.ToEntity());
    }

    /// <summary>
    /// A cancelled payment cannot be edited, printed or cancelled again; PrintCommand uses this
    /// guard as well.
    /// </summary>
    private bool CanEdit() => SelectedPayment is not null && !SelectedPayment.IsCancelled && !IsBusy && AppPermissionService.CanManagePayments;
    private bool CanDeletePayment() => SelectedPayment is not null && !SelectedPayment.IsCancelled && !IsBusy && AppPermissionService.CanManagePayments && AppPermissionService.CanDeleteRecords;

    [RelayCommand(CanExecute = nameof(CanDeletePayment))]
    private async Task DeleteAsync()
    {
        if (SelectedPayment is null) return;
        if (CancellationReasonHost is null) return;
        var cancellationReason = await CancellationReasonHost(SelectedPayment);
        // A blank reason aborts before anything is written.
        if (string.IsNullOrWhiteSpace(cancellationReason)) return;
        IsBusy = true;
        try
        {
            var cancelledPayment = SelectedPayment.Payment;
            var subject = Student is null
                ? cancelledPayment.Reference
                : $"{Student.FullName} ({Student.RegistrationNumber})";
            await using var db = _dbContextFactory.CreateDbContext();
            await using var transaction = await db.Database.BeginTransactionAsync();
            // Re-read with tracking inside the transaction. The row is flagged as cancelled rather
            // than removed, so it stays in the history.
            var managedPayment = await db.Payments.SingleAsync(item => item.Id == cancelledPayment.Id);
            managedPayment.IsCancelled = true;
            managedPayment.CancelledAt = AlgeriaBusinessTime.LocalNow;
            managedPayment.CancelledBy = AuditLogService.CurrentUserName;
            managedPayment.CancellationReason = cancellationReason.Trim();
            await db.SaveChangesAsync();
            // Runs in the same transaction, so the flag and the new balance commit together or not
            // at all.
            await RecalculateStudentBalanceAsync(db, _studentId);
            await transaction.CommitAsync();
            // Logged only after the commit, through a separate context from the factory. The
            // amount comes from the snapshot and the reason from the trimmed input.
            await AuditLogService.RecordAsync(_dbContextFactory, "payment_cancelled", "payments", subject, cancelledPayment.Id,
                $"{cancelledPayment.Amount:N0} DA - {cancelledPayment.Purpose} - {cancellationReason.Trim()}");
            // Cleared before reloading because the old item is not in the new collection; this
            // also refreshes the commands' enabled state.
            SelectedPayment = null;
            await LoadAsync();
            StatusMessage = Language["CancelPayment"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedPayment is null || EditDialogHost is null || Student is null) return;
        var students = new List<LookupOption>
        {
            new(Student.Id, $"{Student.FullName} ({Student.RegistrationNumber})")
        };
        var vm = PaymentEditViewModel.FromEntity(SelectedPayment.Payment, _language, students)
            .WithCandidateIdentity(Student.Id, Student.FullName, Student.RegistrationNumber);
        if (!await EditDialogHost(vm) || !vm.IsValid)
            return;
        await SaveAsync(vm.ToEntity());
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task PrintAsync()
    {
        if (SelectedPayment is null || PrintReceiptCallback is null) return;
        try
        {
            await PrintReceiptCallback(SelectedPayment);
            StatusMessage = Language["PrintDone"];
        }
        catch (Exception ex)
        {
            // Print failures are reported in the status line instead of propagating to the caller.
            StatusMessage = $"{Language["PrintError"]}: {ex.Message}";
        }
    }

    private async Task SaveAsync(Payment payment)
    {
        IsBusy = true;
        // Captured before saving, because a new payment gets its Id on SaveChangesAsync and the
        // audit entry then records that Id.
        var isNew = payment.Id == 0;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            await using var transaction = await db.Database.BeginTransactionAsync();
            // A zero Id marks a new payment; otherwise Update attaches the detached entity and
            // marks it modified.
            if (payment.Id == 0) db.Payments.Add(payment);
            else db.Payments.Update(payment);
            await db.SaveChangesAsync();
            await RecalculateStudentBalanceAsync(db, _studentId);
            await transaction.CommitAsync();
            var subject = Student is null ? payment.Reference : $"{Student.FullName} ({Student.RegistrationNumber})";
            await AuditLogService.RecordAsync(_dbContextFactory, isNew ? "payment_added" : "payment_updated", "payments", subject, payment.Id, $"{payment.Amount:N0} DA - {payment.Purpose} - {payment.Method}");
            await LoadAsync();
            StatusMessage = Language["Save"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Recomputes PaidAmount from the stored rows instead of adjusting it, so adds, edits and
    /// cancellations all give the same total. Only non-cancelled payments with Status "Paye" or
    /// "Partiel" count: 15000 "Paye", 10000 "Partiel" and a cancelled 5000 give 25000. The nullable
    /// cast lets an empty set yield null, which becomes 0. The student is loaded with tracking, so
    /// the second SaveChangesAsync writes the total inside the caller's transaction.
    /// </summary>
    private static async Task RecalculateStudentBalanceAsync(AppDbContext db, int studentId)
    {
        var student = await db.Students.FirstOrDefaultAsync(s => s.Id == studentId);
        if (student is null) return;
        student.PaidAmount = await db.Payments
            .Where(p => p.StudentId == studentId && !p.IsCancelled && (p.Status == "Paye" || p.Status == "Partiel"))
            .SumAsync(p => (decimal?)p.Amount) ?? 0;
        await db.SaveChangesAsync();
    }

    partial void OnPaymentsChanged(ObservableCollection<PaymentListItem> value)
    {
        OnPropertyChanged(nameof(HasPayments));
        OnPropertyChanged(nameof(HasNoPayments));
    }

    partial void OnSelectedPaymentChanged(PaymentListItem? value)
    {
        // The selection feeds every command guard, so the buttons re-query their enabled state.
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        PrintCommand.NotifyCanExecuteChanged();
    }
}
