/*
 * Adds admin-only staff account creation and dashboard-alert navigation to the shell view model.
 * Account creation finds a free sequential user name and stores a BCrypt hash of a generated
 * temporary password. It then refreshes the account list, writes an audit entry and raises an
 * event carrying the plain password, with a busy flag set for the whole operation. Alert handling
 * navigates to the alert's module, reloads that module's data with filters reset, then selects the
 * record the alert points at.
 */
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using Microsoft.EntityFrameworkCore;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Main shell view model coordinating navigation, module data, and UI state.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    private enum PhoneManagementRefreshState
    {
        None,
        Loading,
        Ready,
        Unavailable,
        PendingUserChanges,
        PermissionDenied
    }


    /// <summary>
    /// Returns without effect for non-admins; the busy flag is set only after that check, so an
    /// early return leaves it untouched.
    /// </summary>
    public async Task CreateStaffAccountAsync()
    {
        if (!IsAdmin) return;
        IsUserPermissionsBusy = true;

        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            string userName;
            // Probes employee1, employee2 and so on against the database until a name is unused.
            // With employee1 and employee2 taken, the loop queries three times and settles on
            // employee3.
            var suffix = 1;
            do
            {
                userName = $"employee{suffix}";
                suffix++;
            }
            while (await db.Users.AnyAsync(user => user.UserName == userName));
            var temporaryPassword = PasswordPolicy.GenerateTemporary(16);
            // New accounts start as active ordinary users with every optional permission switched
            // off and MustChangePassword set.
            var user = new Core.Models.User
            {
                FullName = Language["NewEmployee"],
                UserName = userName,
                PasswordHash = BCrypt.Net.BCrypt.HashPassword(temporaryPassword),
                Role = Role.User,
                IsActive = true,
                IsViewOnly = false,
                CanManagePayments = false,
                CanManageExpenses = false,
                CanDeleteRecords = false,
                CanManageBackups = false,
                CanViewAuditLog = false,
                MustChangePassword = true
            };
            db.Users.Add(user);
            // Saving before reloading gives the entity its database Id and makes the reloaded list
            // contain it, which the selection below depends on.
            await db.SaveChangesAsync();
            await LoadUserAccountsAsync();
            SelectedUserAccount = UserAccounts.FirstOrDefault(account => account.Id == user.Id);
            await AuditLogService.RecordAsync(
                _dbContextFactory, "user_created", "system", userName, user.Id, "");
            UserPermissionsStatus = string.Format(Language["UserCreatedWithPassword"], userName);
            // Only the hash is persisted and the audit entry gets an empty detail, so this event
            // is the one place the plain temporary password leaves the method.
            TemporaryCredentialIssued?.Invoke(
                this, new TemporaryCredentialIssuedEventArgs(user.FullName, userName, temporaryPassword));
        }
        finally
        {
            // Runs even if a database call throws, so the busy flag is cleared after a failure
            // too.
            IsUserPermissionsBusy = false;
        }
    }

    /// <summary>
    /// NavigateTo is called first; when the module is not viewable, the method stops there without
    /// loading or selecting anything.
    /// </summary>
    [RelayCommand]
    private async Task OpenDashboardAlertAsync(DashboardAlertItem item)
    {
        NavigateTo(item.ModuleKey);
        if (!CanViewModule(item.ModuleKey)) return;

        switch (item.ModuleKey)
        {
            // Each module branch resets filters before loading so the alerted record is not hidden
            // by a filter. FirstOrDefault leaves the selection null if the Id is still absent.
            case "vehicles":
                await Vehicles.ResetFiltersAndLoadAsync();
                Vehicles.SelectedVehicle = Vehicles.Vehicles.FirstOrDefault(
                    vehicle => vehicle.Id == item.EntityId);
                break;
            case "lessons":
                await Lessons.ResetFiltersAndLoadAsync();
                Lessons.SelectedLesson = Lessons.Lessons.FirstOrDefault(
                    lesson => lesson.Id == item.EntityId);
                break;
            case "exams":
                await Exams.ResetFiltersAndLoadAsync();
                Exams.SelectedExam = Exams.Exams.FirstOrDefault(
                    exam => exam.Id == item.EntityId);
                break;
            case "payments":
                // Payments also need the payment permission. The alert's Id is a payment Id,
                // looked up untracked to find the student whose payment profile is opened. Nothing
                // opens if the payment no longer exists.
                if (!CanManagePayments) return;
                await Payments.LoadAsync();
                await using (var db = _dbContextFactory.CreateDbContext())
                {
                    var payment = await db.Payments.AsNoTracking()
                        .FirstOrDefaultAsync(p => p.Id == item.EntityId);
                    if (payment != null)
                    {
                        await Payments.OpenProfileAsync(payment.StudentId);
                    }
                }
                break;
            case "students":
                await Students.ResetFiltersAndLoadAsync();
                Students.SelectedStudent = Students.Students.FirstOrDefault(
                    student => student.Id == item.EntityId);
                break;
            // Modules with no record to select are simply navigated to again.
            default:
                NavigateTo(item.ModuleKey);
                break;
        }
    }
}
