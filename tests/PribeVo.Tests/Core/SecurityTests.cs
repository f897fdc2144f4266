/*
 * Checks the password rules, temporary password generation, and the permission gate and matrix.
 * Licence and Account are fixed stubs of the access interfaces, so only the read-only, admin,
 * view-only and payment flags vary between rows.
 */
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;

namespace PribeVo.Tests.Core;

public sealed class SecurityTests
{
    private sealed record Licence(bool IsReadOnly) : ILicenseAccessState
    {
        /// <summary>
        /// The change event ignores subscribers; the licence state never changes during a row.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        public string Reason => "expired";
        public DateTime? ExpiresOnUtc => null;
        public string Edition => "Standard";
    }

    /// <summary>
    /// The account is always authenticated and active, so refusals come only from its flags or from
    /// the licence.
    /// </summary>
    private sealed record Account(bool IsAdmin, bool IsViewOnly, bool CanManagePayments = false) : IUserAccessState
    {
        public bool IsAuthenticated => true;
        public bool IsActive => true;
        public int? UserId => 1;
        public bool CanManageExpenses => false;
        public bool CanDeleteRecords => false;
        public bool CanManageBackups => false;
        public bool CanViewAuditLog => false;
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("12345", false)]
    [InlineData("abcdef", true)]
    public void Password_is_accepted_from_six_characters(string? password, bool acceptable)
    {
        // Six characters is the minimum; null and a five-character password are refused.
        Assert.Equal(acceptable, PasswordPolicy.IsAcceptable(password));
    }

    [Fact]
    public void Temporary_password_mixes_every_class_without_look_alikes()
    {
        // Even with an argument of 4, the password has MinimumLength characters and passes every
        // check reported by Evaluate.
        var password = PasswordPolicy.GenerateTemporary(4);

        Assert.Equal(PasswordPolicy.MinimumLength, password.Length);
        Assert.Equal(new PasswordPolicy.Result(true, true, true, true, true), PasswordPolicy.Evaluate(password));
        Assert.DoesNotContain(password, "0O1lI".Contains);
    }

    [Theory]
    [InlineData(true, false, false, AppPermission.ManageAdministration, null)]
    [InlineData(true, true, false, AppPermission.DeleteRecords, null)]
    [InlineData(false, false, false, AppPermission.EditRecords, null)]
    [InlineData(false, false, false, AppPermission.ManagePayments, typeof(DataPermissionException))]
    [InlineData(false, true, false, AppPermission.EditRecords, typeof(DataPermissionException))]
    [InlineData(false, true, false, AppPermission.ExportRecords, null)]
    [InlineData(true, false, true, AppPermission.EditRecords, typeof(LicenseReadOnlyException))]
    [InlineData(false, true, true, AppPermission.EditRecords, typeof(DataPermissionException))]
    [InlineData(true, false, true, AppPermission.ViewBackups, null)]
    public void Gate_refuses_writes_to_view_only_accounts_and_read_only_licences(bool admin, bool viewOnly, bool readOnlyLicence,
        AppPermission permission, Type? refusal)
    {
        // The rows fix precedence. A view-only account gets DataPermissionException even under a
        // read-only licence, and a read-only licence gets LicenseReadOnlyException for edits but
        // allows ViewBackups. A plain user may edit records but not manage payments.
        var gate = new OperationAuthorizationGate(new Licence(readOnlyLicence), new Account(admin, viewOnly));

        var error = Record.Exception(() => gate.Demand(permission));

        Assert.Equal(refusal, error?.GetType());
        // Can is true exactly when Demand throws nothing.
        Assert.Equal(refusal is null, gate.Can(permission));
    }

    [Fact]
    public void Signed_out_or_inactive_user_gets_no_right()
    {
        // A null user and an inactive admin both get None, while the payment right comes from its
        // own flag without the admin role.
        Assert.Equal(AppPermissionMatrix.None, AppPermissionMatrix.Evaluate((User?)null, isReadOnly: false));
        Assert.Equal(AppPermissionMatrix.None, AppPermissionMatrix.Evaluate(new User { Role = Role.Admin, IsActive = false }, isReadOnly: false));
        Assert.True(AppPermissionMatrix.Evaluate(new User { CanManagePayments = true }, isReadOnly: false).CanManagePayments);
    }
}
