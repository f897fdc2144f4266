using PribeVo.Core.Models;
using PribeVo.Core.Security;

namespace PribeVo.Data;

/// <summary>
/// The signed-in account for the whole session. Apply copies the user's rights and Clear signs
/// out; an Admin role turns on every Can* flag, as AppDbContext's persisted check does. Values are
/// copied, so later edits of the User object change nothing until Apply runs again.
/// </summary>
public sealed class UserAccessState : IUserAccessStateUpdater
{
    private volatile Snapshot? _current;

    public bool IsAuthenticated => _current is not null;
    public bool IsActive => _current?.IsActive ?? false;
    public int? UserId => _current?.UserId;
    public bool IsAdmin => _current?.IsAdmin ?? false;
    public bool IsViewOnly => _current?.IsViewOnly ?? false;
    public bool CanManagePayments => _current?.CanManagePayments ?? false;
    public bool CanManageExpenses => _current?.CanManageExpenses ?? false;
    public bool CanDeleteRecords => _current?.CanDeleteRecords ?? false;
    public bool CanManageBackups => _current?.CanManageBackups ?? false;
    public bool CanViewAuditLog => _current?.CanViewAuditLog ?? false;

    public void Apply(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        var isAdmin = user.Role == Role.Admin;
        // One reference swap, so a reader never sees rights of two different users mixed.
        _current = new Snapshot(
            user.Id,
            user.IsActive,
            isAdmin,
            user.IsViewOnly,
            isAdmin || user.CanManagePayments,
            isAdmin || user.CanManageExpenses,
            isAdmin || user.CanDeleteRecords,
            isAdmin || user.CanManageBackups,
            isAdmin || user.CanViewAuditLog);
    }

    public void Clear() => _current = null;

    private sealed record Snapshot(
        int UserId,
        bool IsActive,
        bool IsAdmin,
        bool IsViewOnly,
        bool CanManagePayments,
        bool CanManageExpenses,
        bool CanDeleteRecords,
        bool CanManageBackups,
        bool CanViewAuditLog);
}
