using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// Payments and expenses from their module view models down to the database, signed in as the
/// administrator. The edit hosts play the user filling in and confirming the form.
/// </summary>
[Collection("Data")]
public sealed class FinanceTests : IDisposable
{
    private readonly TestDatabase _data = new();
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    // The program's language service sets the process cultures as it starts.
    private readonly AppLanguageService _language = new();
    private readonly PaymentsViewModel _payments;

    public FinanceTests()
    {
        AppPermissionService.SetLicenseAccessState(_data.License);
        AppPermissionService.SetCurrentUser(_data.Admin);
        _payments = new PaymentsViewModel(_data.Factory, _language);
    }

    public void Dispose()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = _defaultCulture;
        _data.Dispose();
    }

    [Fact]
    public async Task Quick_payment_moves_balance_and_aging_and_cancelling_it_moves_them_back()
    {
        var student = _data.Add(new Student { RegistrationNumber = "2025/0042", FullName = "Karim Benali", FinalPrice = 40000m, RegistrationDate = AlgeriaBusinessTime.Today.AddDays(-40) })[0];
        await _payments.LoadAsync();
        Assert.Equal(40, Assert.Single(_payments.AgingCandidates).DaysPending);
        decimal proposed = 0;
        _payments.EditDialogHost = form => { proposed = form.Amount; return Task.FromResult(true); };

        await _payments.QuickPaymentCommand.ExecuteAsync(_payments.Profiles.Single());

        var profile = Assert.Single(_payments.Profiles);
        Assert.Equal(15000m, proposed);
        Assert.Equal((15000m, 25000m, 1, PaymentProfileState.Partial), (profile.PaidAmount, profile.RemainingAmount, profile.PaymentCount, profile.State));
        Assert.Equal(0, Assert.Single(_payments.AgingCandidates).DaysPending);

        _payments.CancellationReasonHost = _ => Task.FromResult<string?>("Saisie en double");
        _payments.ProfileWindowHost = async window =>
        {
            window.SelectedPayment = window.Payments.Single();
            await window.DeleteCommand.ExecuteAsync(null);
        };
        await _payments.OpenProfileAsync(student.Id);

        profile = Assert.Single(_payments.Profiles);
        Assert.Equal((0m, 0), (profile.PaidAmount, profile.PaymentCount));
        Assert.Equal(40, Assert.Single(_payments.AgingCandidates).DaysPending);
        await using var db = _data.Factory.CreateDbContext();
        Assert.Equal(["payment_added", "payment_cancelled"], await db.AuditLogs.OrderBy(log => log.Id).Where(log => log.ModuleKey == "payments").Select(log => log.ActionKey).ToArrayAsync());
        Assert.True((await db.Payments.SingleAsync()).IsCancelled);
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(55000, 55000)]
    public async Task Payment_form_refuses_zero_but_takes_more_than_the_balance(int amount, int paid)
    {
        _data.Add(new Student { RegistrationNumber = "R1", FullName = "Lina Haddad", FinalPrice = 40000m });
        await _payments.LoadAsync();
        _payments.EditDialogHost = form => { form.Amount = amount; return Task.FromResult(true); };

        await _payments.QuickPaymentCommand.ExecuteAsync(_payments.Profiles.Single());

        var profile = Assert.Single(_payments.Profiles);
        Assert.Equal(paid, profile.PaidAmount);
        Assert.Equal(paid < 40000, _payments.QuickPaymentCommand.CanExecute(profile));
        Assert.Equal(paid < 40000, _payments.HasAgingCandidates);
    }

    [Theory]
    [InlineData("Carburant", 1)]
    [InlineData("", 0)]
    public async Task New_expense_is_saved_and_listed_only_with_a_category(string category, int saved)
    {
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

        Assert.Equal(saved, expenses.Expenses.Count(item => item.CategoryLabel == "Carburant" && item.Amount == 6500m));
        await using var db = _data.Factory.CreateDbContext();
        Assert.Equal(saved, await db.Expenses.CountAsync(item => item.Category == "Carburant" && item.Method == "Especes" && item.PaidAt == AlgeriaBusinessTime.Today));
        Assert.Equal(saved, await db.AuditLogs.CountAsync(log => log.ActionKey == "expense_created"));
    }
}
