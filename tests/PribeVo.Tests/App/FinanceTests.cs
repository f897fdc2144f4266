/*
 * Runs payments, expenses, payment-proof review and the monthly report through their view models
 * and down to the database. Each test gets a fresh test database and a payments view model, built
 * in the constructor after the licence and admin are installed. Dialog hosts are replaced by
 * delegates that fill in and confirm forms. Dispose restores the default thread cultures, then
 * disposes the database.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Pdf;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// Payments, expenses, the financial report and the payment-proof review from their view models down to the database,
/// signed in as the administrator. The edit hosts play the user filling in and confirming the form.
/// </summary>
[Collection("Data")]
public sealed class FinanceTests : IDisposable
{
    private readonly TestDatabase _data = new();
    /// <summary>
    /// Field initialisers run in declaration order, so this captures the default culture before the
    /// language service below changes it.
    /// </summary>
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    // The program's language service sets the process cultures as it starts.
    private readonly AppLanguageService _language = new();
    /// <summary>
    /// Created in the constructor, after the licence state and the admin have been installed.
    /// </summary>
    private readonly PaymentsViewModel _payments;

    public FinanceTests()
    {
        // The test database's own licence state.
        AppPermissionService.SetLicenseAccessState(_data.License);
        AppPermissionService.SetCurrentUser(_data.Admin);
        _payments = new PaymentsViewModel(_data.Factory, _language);
    }

    public void Dispose()
    {
        // Both default thread cultures are set back to the saved default culture.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = _defaultCulture;
        _data.Dispose();
    }

    [Fact]
    public async Task Quick_payment_moves_balance_and_aging_and_cancelling_it_moves_them_back()
    {
        // Price 40000, registered 40 days ago, nothing paid yet.
        var student = _data.Add(new Student { RegistrationNumber = "2025/0042", FullName = "Karim Benali", FinalPrice = 40000m, RegistrationDate = AlgeriaBusinessTime.Today.AddDays(-40) })[0];
        await _payments.LoadAsync();
        // With no payment, days pending count from registration: 40.
        Assert.Equal(40, Assert.Single(_payments.AgingCandidates).DaysPending);
        decimal proposed = 0;
        // Captures the amount the form proposes and accepts it unchanged.
        _payments.EditDialogHost = form => { proposed = form.Amount; return Task.FromResult(true); };

        await _payments.QuickPaymentCommand.ExecuteAsync(_payments.Profiles.Single());

        var profile = Assert.Single(_payments.Profiles);
        // The form proposed 15000, leaving 25000 of the 40000 price, from one payment, with the
        // profile partial.
        Assert.Equal(15000m, proposed);
        Assert.Equal((15000m, 25000m, 1, PaymentProfileState.Partial), (profile.PaidAmount, profile.RemainingAmount, profile.PaymentCount, profile.State));
        // Days pending now count from today's payment, which gives 0.
        Assert.Equal(0, Assert.Single(_payments.AgingCandidates).DaysPending);

        // Cancelling asks for a reason; the host supplies one.
        _payments.CancellationReasonHost = _ => Task.FromResult<string?>("Saisie en double");
        // Inside the profile window, the only payment is selected and deleted.
        _payments.ProfileWindowHost = async window =>
        {
            window.SelectedPayment = window.Payments.Single();
            await window.DeleteCommand.ExecuteAsync(null);
        };
        await _payments.OpenProfileAsync(student.Id);

        profile = Assert.Single(_payments.Profiles);
        Assert.Equal((0m, 0), (profile.PaidAmount, profile.PaymentCount));
        // With the payment cancelled, aging counts from registration again: 40.
        Assert.Equal(40, Assert.Single(_payments.AgingCandidates).DaysPending);
        await using var db = _data.Factory.CreateDbContext();
        // Ordered by id, the payments audit trail reads add then cancel.
        Assert.Equal(["payment_added", "payment_cancelled"], await db.AuditLogs.OrderBy(log => log.Id).Where(log => log.ModuleKey == "payments").Select(log => log.ActionKey).ToArrayAsync());
        // The payment row stays, marked cancelled, rather than being removed.
        Assert.True((await db.Payments.SingleAsync()).IsCancelled);
    }

    /// <summary>
    /// Zero must be refused. 55000, above the 40000 price, must be taken.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(55000, 55000)]
    public async Task Payment_form_refuses_zero_but_takes_more_than_the_balance(int amount, int paid)
    {
        _data.Add(new Student { RegistrationNumber = "R1", FullName = "Lina Haddad", FinalPrice = 40000m });
        await _payments.LoadAsync();
        // Stands for the user typing the amount and confirming.
        _payments.EditDialogHost = form => { form.Amount = amount; return Task.FromResult(true); };

        await _payments.QuickPaymentCommand.ExecuteAsync(_payments.Profiles.Single());

        var profile = Assert.Single(_payments.Profiles);
        Assert.Equal(paid, profile.PaidAmount);
        // Once 40000 or more is paid, quick payment is disabled and the candidate leaves the aging
        // list; with nothing paid both stay.
        Assert.Equal(paid < 40000, _payments.QuickPaymentCommand.CanExecute(profile));
        Assert.Equal(paid < 40000, _payments.HasAgingCandidates);
    }

    [Theory]
    [InlineData("Carburant", 1)]
    [InlineData("", 0)]
    public async Task New_expense_is_saved_and_listed_only_with_a_category(string category, int saved)
    {
        // The host fills in description, amount and category only; method and date are left to the
        // form.
        var expenses = new ExpensesViewModel(_data.Factory, _language)
        {
            EditDialogHost = form =>
            {
                form.Description = "Plein Clio";
                form.Amount = 6500m;
                form.Category = category;
                return Task.FromResult(true);
            }
        };

        await expenses.NewCommand.ExecuteAsync(null);

        // Listed only when the expense was saved.
        Assert.Equal(saved, expenses.Expenses.Count(item => item.CategoryLabel == "Carburant" && item.Amount == 6500m));
        await using var db = _data.Factory.CreateDbContext();
        // The stored expense carries the method "Especes" and today's date, which the host never
        // set.
        Assert.Equal(saved, await db.Expenses.CountAsync(item => item.Category == "Carburant" && item.Method == "Especes" && item.PaidAt == AlgeriaBusinessTime.Today));
        // Exactly one expense_created audit row per saved expense.
        Assert.Equal(saved, await db.AuditLogs.CountAsync(log => log.ActionKey == "expense_created"));
    }

    [Fact]
    public async Task Reviewed_proof_becomes_one_payment_and_its_file_is_refused_the_second_time()
    {
        var student = _data.Add(new Student { RegistrationNumber = "AB-2024-X12", FullName = "Amina Benali", FinalPrice = 40000m })[0];
        // Parses receipt text with a dossier number, amount, date and reference. The second
        // argument is the file's SHA-256 in hex, which both reviews share, so the second sees the
        // file as already used.
        var facts = new PaymentProofParser().Parse("Reçu de versement BaridiMob\nDossier : AB-2024-X12\nMontant : 15 000 DA\nDate : 12/03/2025\nRéférence : TX98765432", new string('a', 64));
        // One candidate profile, built from the stored student.
        PaymentCandidateProfile[] profiles = [new(student.Id, student.RegistrationNumber, student.FullName, student.Phone, student.RemainingAmount, true)];
        var commit = new PaymentProofCommitService(_data.Factory, _language);
        // Each review is built as the main window builds it: a matcher result plus a duplicate
        // assessment read fresh from the database, so the second review sees the payment made by
        // the first.
        async Task<PaymentProofReviewViewModel> ReviewAsync() => new(_language, "recu.png", facts, new PaymentProofCandidateMatcher().Match(facts, profiles),
            await new PaymentProofDuplicateLookupService(_data.Factory).AssessAsync(facts), profiles);

        var first = await ReviewAsync();
        // The dossier number in the receipt leads the matcher to the stored candidate.
        Assert.Equal(student.Id, first.SelectedStudentId);
        Assert.True(first.TryCreateConfirmedResult(out var confirmed));
        // As the main window does: the confirmed values go on to the payment form, accepted as shown.
        var request = new PaymentProofCommitRequest(confirmed.StudentId, confirmed.Amount, confirmed.PaidAt, confirmed.Method, confirmed.Reference,
            confirmed.MatchScore, confirmed.FileSha256, facts.Amount, facts.PaidAt, facts.PaymentMethod);
        // The host accepts the payment form, so one payment is created.
        Assert.True((await commit.ReviewAndCommitAsync(request, _ => Task.FromResult(true))).Created);

        var second = await ReviewAsync();
        // The review now refuses to confirm and gives a reason.
        Assert.False(second.TryCreateConfirmedResult(out _));
        Assert.NotEmpty(second.ConfirmBlockedReason);
        // The commit checks the file again, whatever the review let through.
        Assert.True((await commit.ReviewAndCommitAsync(request, _ => Task.FromResult(true))).DuplicateDetected);
        await using var db = _data.Factory.CreateDbContext();
        var payment = await db.Payments.SingleAsync();
        // Amount, date and reference are as read from the receipt; the method "CCP" comes from the
        // parser, since the text has no method line.
        Assert.Equal((15000m, new DateTime(2025, 3, 12), "CCP", "TX98765432"), (payment.Amount, payment.PaidAt.Date, payment.Method, payment.Reference));
        // The candidate's paid amount moved by the committed 15000.
        Assert.Equal(15000m, (await db.Students.SingleAsync()).PaidAmount);

        // In Arabic the process runs in ar-DZ, where a dot groups thousands: the amount the review
        // writes out is still read back as written.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ar-DZ");
        // Round trip: 15000.5 is written out and parsed back unchanged.
        Assert.Equal(15000.5m, new PaymentProofReviewViewModel(_language, "recu.png", facts with { Amount = 15000.5m },
            first.MatchResult, first.DuplicateAssessment, profiles).ParsedAmount);
    }

    [Fact]
    public async Task Monthly_report_leaves_out_cancelled_payments_earlier_months_and_archived_candidates()
    {
        // Today in Algeria's business time.
        var today = AlgeriaBusinessTime.Today;
        // The first of this month minus one day is the last day of the previous month.
        var lastMonth = new DateTime(today.Year, today.Month, 1).AddDays(-1);
        // Price 40000 with 25000 paid, so 15000 is still owed.
        var karim = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Karim Benali", FinalPrice = 40000m, PaidAmount = 25000m })[0];
        // An archived candidate with 30000 unpaid, which must stay out of pending balances.
        _data.Add(new Student { RegistrationNumber = "R2", FullName = "Ancien", FinalPrice = 30000m, Status = "Archive" });
        // Only the first payment counts for this month: 15000. The second is cancelled and the
        // third falls in the previous month.
        _data.Add(new Payment { StudentId = karim.Id, Amount = 15000m, PaidAt = today },
            new Payment { StudentId = karim.Id, Amount = 5000m, PaidAt = today, IsCancelled = true, CancellationReason = "Erreur" },
            new Payment { StudentId = karim.Id, Amount = 10000m, PaidAt = lastMonth });
        // Only the 6500 fuel expense falls in this month.
        _data.Add(new Expense { Category = "Carburant", Description = "Plein", Amount = 6500m, PaidAt = today },
            new Expense { Category = "Loyer", Description = "Loyer", Amount = 30000m, PaidAt = lastMonth });
        var instructor = _data.Add(new Instructor { FullName = "Yacine Haddad" })[0];
        // A lesson tomorrow at 10:00, which the report lists as upcoming.
        _data.Add(new Lesson { StudentId = karim.Id, InstructorId = instructor.Id, StartsAt = today.AddDays(1).AddHours(10) });
        FinancialReportSnapshot? exported = null;
        var reports = new ReportsViewModel(_data.Factory, _language, new PribeVoCommunicationTemplateService(PribeVoLicenseServiceFactory.Create()))
        {
            // Captures the snapshot instead of writing a PDF.
            ExportPdfCallback = snapshot => Task.FromResult(exported = snapshot)
        };

        await reports.ExportPdfCommand.ExecuteAsync(null);

        Assert.NotNull(exported);
        // Total revenue is 25000. This month's revenue is 15000 and expenses are 6500, so net is
        // 15000 - 6500 = 8500. Pending balances are 40000 - 25000 = 15000, without the archived
        // candidate's 30000.
        Assert.Equal((25000m, 15000m, 6500m, 8500m, 15000m), (exported.TotalRevenue, exported.CurrentMonthRevenue, exported.CurrentMonthExpenses, exported.CurrentMonthNet, exported.PendingBalances));
        // Only this month's expense category appears.
        Assert.Equal("Carburant", Assert.Single(exported.ExpenseBreakdown).Title);
        Assert.Equal("Karim Benali", Assert.Single(exported.PaymentAgingCandidates).FullName);
        var lesson = Assert.Single(exported.UpcomingItems);
        // The lesson's subtitle ends with the instructor's name.
        Assert.Equal(("Karim Benali", true), (lesson.Title, lesson.Subtitle.EndsWith("Yacine Haddad")));
    }
}
