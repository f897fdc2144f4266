using System.Globalization;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// The shell's side that runs without WPF: the dashboard over a seeded database, and which modules
/// an account may open. ShellViewModel, MainViewModel and LoginViewModel build DispatcherTimers,
/// which have no runtime off Windows, so they are not constructed here.
/// </summary>
[Collection("Data")]
public sealed class ShellTests : IDisposable
{
    private readonly TestDatabase _data = new();
    /// <summary>
    /// The default cultures are process-wide, so the value seen at construction is restored in
    /// Dispose.
    /// </summary>
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    private readonly AppLanguageService _language = new();

    public void Dispose()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = _defaultCulture;
        _data.Dispose();
    }

    [Theory]
    [InlineData(true, 2, 33000, new[] { "Echoue", "En attente", "En attente", "En attente", "Planifie", "Planifiee" })]
    [InlineData(false, 0, 0, new[] { "Planifie", "Planifiee" })]
    public async Task Dashboard_counts_and_alerts_come_from_the_database_and_finance_only_for_admins(
        bool admin, int pendingCount, int pendingAmount, string[] alertStatuses)
    {
        // The fixed clock is 10:00 Algerian business time and is given to the dashboard as UTC.
        var now = new DateTime(2030, 3, 12, 10, 0, 0);
        var today = now.Date;
        // Yacine is archived, so 3 students are active. For admins the pending amount is (30 000 −
        // 12 000) + (20 000 − 5 000) = 33 000 across 2 students; Nadia has paid in full.
        var students = _data.Add(
            new Student { RegistrationNumber = "A", FullName = "Amine", FinalPrice = 30000m, PaidAmount = 12000m },
            new Student { RegistrationNumber = "B", FullName = "Sara", FinalPrice = 20000m, PaidAmount = 5000m },
            new Student { RegistrationNumber = "C", FullName = "Yacine", FinalPrice = 10000m, Status = "Archive" },
            new Student { RegistrationNumber = "D", FullName = "Nadia", FinalPrice = 10000m, PaidAmount = 10000m });
        var instructor = _data.Add(new Instructor { FullName = "Moniteur Un" })[0];
        // Only the 14:00 lesson counts for today: the 15:00 one is cancelled and the third is
        // tomorrow.
        _data.Add(
            new Lesson { StudentId = students[0].Id, InstructorId = instructor.Id, StartsAt = today.AddHours(14) },
            new Lesson { StudentId = students[1].Id, InstructorId = instructor.Id, StartsAt = today.AddHours(15), Status = "Annulee" },
            new Lesson { StudentId = students[1].Id, InstructorId = instructor.Id, StartsAt = today.AddDays(1).AddHours(9) });
        // One exam is earlier today, before the 10:00 clock, one is tomorrow and one is ten days
        // out. Together they give an upcoming count of 1.
        _data.Add(
            new Exam { StudentId = students[1].Id, ScheduledAt = today.AddDays(1).AddHours(9) },
            new Exam { StudentId = students[0].Id, ScheduledAt = today.AddHours(8) },
            new Exam { StudentId = students[0].Id, ScheduledAt = today.AddDays(10) });
        _data.Add(new Vehicle { PlateNumber = "12345-120-16", InsuranceExpiresOn = today.AddDays(-1), TechnicalControlExpiresOn = today.AddDays(10) });
        // The admin flag is passed both as a value and as a callback, and the test sets both the
        // same way.
        var dashboard = new DashboardViewModel(_data.Factory, _language, admin, () => admin, () => AlgeriaBusinessTime.ToUtc(now));

        await dashboard.LoadAsync();

        Assert.Equal((1, 3, 1), (dashboard.TodayLessonsCount, dashboard.ActiveStudentsCount, dashboard.UpcomingExamsCount));
        Assert.Equal((pendingCount, (decimal)pendingAmount), (dashboard.PendingPaymentsCount, dashboard.PendingPaymentsAmount));
        Assert.Equal(alertStatuses, dashboard.AlertItems.Select(alert => alert.Status));
        Assert.Equal("Amine", Assert.Single(dashboard.TodayItems).Title);
    }

    public static TheoryData<User, bool[]> Accounts => new()
    {
        // account → dashboard, settings (admin only), payments, expenses, archives, audit log, backups
        { new User { Role = Role.Admin }, [true, true, true, true, true, true, true] },
        { new User { Role = Role.Admin, IsActive = false }, [true, false, false, false, false, false, false] },
        { new User { Role = Role.User }, [true, false, false, false, false, false, false] },
        { new User { Role = Role.User, CanManagePayments = true, CanDeleteRecords = true, CanViewAuditLog = true }, [true, false, true, false, true, true, false] },
        { new User { Role = Role.User, IsViewOnly = true, CanManagePayments = true, CanManageBackups = true }, [true, false, false, false, false, false, true] },
    };

    [Theory]
    [MemberData(nameof(Accounts))]
    public void Modules_open_only_to_the_accounts_whose_role_and_rights_allow_them(User user, bool[] expected)
    {
        ModuleItemViewModel[] modules =
        [
            new("dashboard", "Dashboard", PackIconKind.ViewDashboardOutline),
            new("settings", "Settings", PackIconKind.Cog, true),
            new("payments", "Payments", PackIconKind.CashMultiple, PermissionKey: "payments"),
            new("expenses", "Expenses", PackIconKind.CashMinus, PermissionKey: "expenses"),
            new("archives", "Archives", PackIconKind.ArchiveOutline, PermissionKey: "archives"),
            new("auditlogs", "AuditLogs", PackIconKind.ClipboardArrowUp, PermissionKey: "audit"),
            new("backups", "Backups", PackIconKind.CloudUploadOutline, PermissionKey: "backups"),
        ];

        // The expected flags follow the module order of the array above.
        Assert.Equal(expected, modules.Select(module => module.IsVisibleFor(user)));
    }
}
