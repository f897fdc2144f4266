/*
 * An account with its role, state flags and per-area rights, which AppPermissionMatrix.Evaluate
 * reads to work out what the account may do.
 */
namespace PribeVo.Core.Models;

public sealed class User
{
    public int Id { get; set; }
    /// <summary>
    /// Each new instance gets a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string PublicId { get; set; } = Guid.NewGuid().ToString("N");
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// BCrypt hash, never the password itself.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    /// <summary>
    /// The Can flags matter only for non-admins, because AppPermissionMatrix treats an admin as
    /// holding all of them.
    /// </summary>
    public Role Role { get; set; } = Role.User;
    public bool IsActive { get; set; } = true;
    public bool IsViewOnly { get; set; }
    public bool MustChangePassword { get; set; }
    public bool CanManagePayments { get; set; }
    public bool CanManageExpenses { get; set; }
    public bool CanDeleteRecords { get; set; }
    public bool CanManageBackups { get; set; }
    public bool CanViewAuditLog { get; set; }
    public string MobileTeamMemberId { get; set; } = string.Empty;
    public string PreferredMobileSessionId { get; set; } = string.Empty;
}
