/*
 * Exercises administration against a test database: permission rows and how a temporary-password
 * sign-in applies them through the operation gate, the activity journal grouped by day and hidden
 * from users without the right, keyboard shortcut rebinding stored per user id, and form display
 * scale stored per form and per user. The class sits in the "Data" xUnit collection, so its tests
 * do not run in parallel with the other tests of that collection. Each test owns one TestDatabase,
 * which Dispose removes.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// Accounts and rights, the activity journal, and the per-user shortcut and form scale settings.
/// </summary>
[Collection("Data")]
public sealed class AdministrationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so these hold the process-wide default cultures
    /// from before that test, and Dispose puts them back so a culture set during one test cannot
    /// reach the next.
    /// </summary>
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    private readonly CultureInfo? _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;
    private readonly TestDatabase _data = new();

    public void Dispose()
    {
        CultureInfo.DefaultThreadCurrentCulture = _defaultCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUiCulture;
        _data.Dispose();
    }

    [Fact]
    public async Task Temporary_account_gets_the_rights_of_its_row_and_is_refused_the_rest()
    {
        // The account gets a generated 16-character password stored only as a BCrypt hash, so the
        // later sign-in has to verify against that hash.
        var password = PasswordPolicy.GenerateTemporary(16);
        var employee = _data.Add(new User
        {
            UserName = "employee1", FullName = "Nouvel employé", MustChangePassword = true,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password)
        })[0];
        // Setting Role to Admin turns on delete and journal rights. Setting it back to User with
        // only payments granted gives the summary key for a selection of sensitive actions and
        // marks the row as changed.
        var row = UserPermissionItem.FromUser(employee, _data.Admin.Id);
        row.Role = Role.Admin;
        Assert.True(row.CanDeleteRecords && row.CanViewAuditLog);
        row.Role = Role.User;
        row.CanManagePayments = true;
        Assert.Equal("SelectedSensitiveActionsAllowed", row.ActionPermissionSummaryKey);
        Assert.True(row.HasPendingChanges);
        // Only role, payments and delete are copied onto the stored user and saved, so the sign-in
        // reads the rights from the database rather than from the row object.
        await using (var db = _data.Factory.CreateDbContext())
        {
            var stored = await db.Users.SingleAsync(user => user.Id == employee.Id);
            (stored.Role, stored.CanManagePayments, stored.CanDeleteRecords) = (row.Role, row.CanManagePayments, row.CanDeleteRecords);
            await db.SaveChangesAsync();
        }

        var signIn = await new AuthService(_data.Factory, _data.License).SignInAsync("employee1", password);
        // Sign-in succeeds even though the account still has to change its password; applying the
        // user to the session is what lets the gate see its rights.
        Assert.True(signIn.Succeeded && signIn.User!.MustChangePassword);
        _data.Session.Apply(signIn.User);
        var gate = new OperationAuthorizationGate(_data.License, _data.Session);
        Assert.True(gate.Can(AppOperation.ManagePayments));
        // Can reports a right as a bool, while Demand throws DataPermissionException for an
        // operation the user lacks, here deletion.
        Assert.Throws<DataPermissionException>(() => gate.Demand(AppOperation.Delete));

        // Smart import stays an administrator's operation: refused before any backup or write.
        var folder = Directory.CreateTempSubdirectory("pribevo-import-").FullName;
        // The view model is built for the signed-in non-administrator, so the import has to be
        // refused for that user's rights.
        var import = SmartImportTests.CreateViewModel(_data, signIn.User, () => Task.CompletedTask);
        await import.HandleDroppedFileAsync(SmartImportTests.WriteCsv(folder, [["Nom et prénom", "Catégorie", "N° dossier"], ["Karim Benali", "B", "R-1"]]));
        await import.ImportCommand.ExecuteAsync(null);
        // The folder is removed as soon as the import command returns; the assertions below need
        // only the view model and the database.
        Directory.Delete(folder, recursive: true);

        Assert.Null(import.LastResult);
        Assert.StartsWith("L’import n’a pas eu lieu", import.StatusMessage);
        await using var check = _data.Factory.CreateDbContext();
        // No student row exists, which shows the refusal came before any write.
        Assert.False(await check.Students.AnyAsync());
    }

    [Fact]
    public async Task Journal_lists_what_saves_wrote_by_day_for_those_allowed_to_read_it()
    {
        // Records carry the current user, which is why the payment item below shows "Admin" as its
        // user label.
        AuditLogService.SetCurrentUser(_data.Admin);
        await AuditLogService.RecordAsync(_data.Factory, "payment_added", "payments", "Benali Karim", 7, "5 000 DA - Espèces");
        await AuditLogService.RecordAsync(_data.Factory, "vehicle_created", "vehicles", "Clio 12345-116-16");
        var journal = new AuditLogsViewModel(_data.Factory, new AppLanguageService(), new OperationAuthorizationGate(_data.License, _data.Session));

        await journal.EnsureLoadedAsync();

        // Both records fall in a single group labelled today, newest first: the vehicle record,
        // written second, comes before the payment.
        var today = Assert.Single(journal.DayGroups);
        Assert.Equal("Aujourd’hui", today.Label);
        Assert.Equal(["Véhicule ajouté", "Paiement ajouté"], today.Items.Select(item => item.Title));
        // The payment's area is shown localised, and its description joins the subject and the
        // detail with an em dash.
        Assert.Equal(("Paiements", "Admin", "Benali Karim — 5 000 DA - Espèces"),
            (today.Items[1].Area, today.Items[1].UserLabel, today.Items[1].Description));
        // The lowercase search still matches the vehicle record, so only 1 of the 2 items stays
        // visible.
        journal.SearchText = "clio";
        Assert.Equal(1, journal.VisibleCount);

        // A user created with only a name replaces the administrator in the session; after the
        // refresh the journal has no groups for that user.
        _data.Session.Apply(_data.Add(new User { UserName = "clerk" })[0]);
        await journal.RefreshCommand.ExecuteAsync(null);
        Assert.Empty(journal.DayGroups);
    }

    [Fact]
    public void Shortcut_rebinding_is_kept_for_its_user_only()
    {
        // Profiles are keyed by user id: user 41 is rebound here, and user 42 is read below.
        var profile = KeyboardShortcutPreferenceService.Load(41);
        Assert.True(profile.TryRebind("new", "Ctrl+J", out _));

        Assert.True(KeyboardShortcutPreferenceService.TrySave(41, profile));

        Assert.Equal("Ctrl+J", KeyboardShortcutPreferenceService.Load(41).GetGesture("new"));
        // User 42 still gets the gesture of a default profile, so the rebinding did not leak past
        // user 41.
        Assert.Equal(new KeyboardShortcutProfile().GetGesture("new"), KeyboardShortcutPreferenceService.Load(42).GetGesture("new"));
    }

    [Fact]
    public void Form_scale_is_saved_per_form_and_per_user()
    {
        var language = new AppLanguageService();
        // Choosing an option stores the scale at once, as the status text confirms; the using
        // block disposes this view model before the reopen below.
        using (var settings = new FormDisplayScaleSettingsViewModel(language, 7))
        {
            settings.SelectedForm = settings.Forms.Single(form => form.Key == "lessons");
            settings.SelectedScaleOption = settings.ScaleOptions.Single(option => option.Mode == "110");
            Assert.Equal("Taille de « Leçon » enregistrée : 110 %.", settings.StatusText);
        }

        using var reopened = new FormDisplayScaleSettingsViewModel(language, 7);
        using var otherUser = new FormDisplayScaleSettingsViewModel(language, 8);
        // The first form, left untouched, stays at 100 while "lessons" keeps 110, and user 8 sees
        // 100 on every form.
        Assert.Equal(("100", "110"), (reopened.Forms[0].Mode, reopened.Forms.Single(form => form.Key == "lessons").Mode));
        Assert.All(otherUser.Forms, form => Assert.Equal("100", form.Mode));
    }
}
