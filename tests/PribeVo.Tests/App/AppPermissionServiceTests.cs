/*
 * Checks the static permission service's seven rights and its admin flag against a table of users
 * and licence states. Each case first installs a licence state and then a user in the shared
 * service. It then reads the rights back in a fixed order and compares them with the expected row.
 */
using PribeVo.App.Services;
using PribeVo.Core.Models;

namespace PribeVo.Tests.App;

/// <summary>
/// The signed-in user is process-wide, so this runs apart from the tests that sign one in.
/// </summary>
[Collection("Data")]
public sealed class AppPermissionServiceTests
{
    /// <summary>
    /// The rows cover these cases: an admin gets every right. A plain user with payments allowed
    /// gets edit, payments and export. View-only removes every write right but keeps the audit log
    /// and export. A read-only licence cuts even an admin down to the audit log and export. An
    /// inactive admin gets nothing.
    /// </summary>
    public static TheoryData<User, bool, bool[]> Cases => new()
    {
        // user, licence read-only → edit, delete, payments, expenses, backups, audit log, export
        { new User { Role = Role.Admin }, false, [true, true, true, true, true, true, true] },
        { new User { Role = Role.User, CanManagePayments = true }, false, [true, false, true, false, false, false, true] },
        { new User { Role = Role.User, IsViewOnly = true, CanManagePayments = true, CanViewAuditLog = true }, false, [false, false, false, false, false, true, true] },
        { new User { Role = Role.Admin }, true, [false, false, false, false, false, true, true] },
        { new User { Role = Role.Admin, IsActive = false }, false, [false, false, false, false, false, false, false] },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Rights_follow_the_role_the_account_flags_and_the_licence(User user, bool licenceReadOnly, bool[] expected)
    {
        var licence = new LicenseAccessState();
        // Only the read-only flag varies; the other arguments are left empty.
        licence.Apply(licenceReadOnly, string.Empty, null, string.Empty);
        AppPermissionService.SetLicenseAccessState(licence);
        AppPermissionService.SetCurrentUser(user);

        // The same order as the comment on Cases, so each expected array lines up with the values
        // read.
        bool[] actual =
        [
            AppPermissionService.CanEdit, AppPermissionService.CanDeleteRecords, AppPermissionService.CanManagePayments,
            AppPermissionService.CanManageExpenses, AppPermissionService.CanManageBackups, AppPermissionService.CanViewAuditLog,
            AppPermissionService.CanExportRecords
        ];

        Assert.Equal(expected, actual);
        // The expected admin flag depends only on the account's role and active flag; the licence
        // column does not enter it.
        Assert.Equal(user is { Role: Role.Admin, IsActive: true }, AppPermissionService.IsAdmin);
    }
}
