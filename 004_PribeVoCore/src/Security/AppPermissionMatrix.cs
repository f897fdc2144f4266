/*
 * Both public Evaluate overloads reduce their input to the same ten flags and hand them to the
 * private Evaluate, so a stored User and an IUserAccessState get identical rights. A null User
 * returns None without evaluation. Allows then answers for each AppPermission from the stored
 * flags.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Security;

/// <summary>
/// Effective rights of one account under the current licence state, one flag per AppPermission.
/// Administrators hold every right; a view-only account and a read-only licence keep reading but
/// lose every write.
/// </summary>
public sealed record AppPermissionMatrix(
    bool CanAccessApplication,
    bool CanEditRecords,
    bool CanExportRecords,
    bool CanDeleteRecords,
    bool CanManagePayments,
    bool CanManageExpenses,
    bool CanManageAdministration,
    bool CanViewBackups,
    bool CanManageBackups,
    bool CanViewAuditLog)
{
    /// <summary>
    /// Every flag is false; this is the result for a null user.
    /// </summary>
    public static AppPermissionMatrix None { get; } = new(false, false, false, false, false, false, false, false, false, false);

    /// <summary>
    /// isReadOnly passes straight through; a user object counts as authenticated, so only IsActive
    /// decides access.
    /// </summary>
    public static AppPermissionMatrix Evaluate(User? user, bool isReadOnly)
        => user is null
            ? None
            : Evaluate(true, user.IsActive, user.Role == Role.Admin, user.IsViewOnly, user.CanManagePayments,
                user.CanManageExpenses, user.CanDeleteRecords, user.CanManageBackups, user.CanViewAuditLog, isReadOnly);

    public static AppPermissionMatrix Evaluate(IUserAccessState access, bool isReadOnly)
        => Evaluate(access.IsAuthenticated, access.IsActive, access.IsAdmin, access.IsViewOnly, access.CanManagePayments,
            access.CanManageExpenses, access.CanDeleteRecords, access.CanManageBackups, access.CanViewAuditLog, isReadOnly);

    private static AppPermissionMatrix Evaluate(
        bool isAuthenticated,
        bool isActive,
        bool isAdmin,
        bool isViewOnly,
        bool canManagePayments,
        bool canManageExpenses,
        bool canDeleteRecords,
        bool canManageBackups,
        bool canViewAuditLog,
        bool isReadOnly)
    {
        // An unauthenticated or inactive account loses every right, export and audit log included,
        // since each flag below requires access.
        var access = isAuthenticated && isActive;
        // Administrators are never view-only, whatever the stored flag says.
        var write = access && !isReadOnly && (isAdmin || !isViewOnly);
        // Example: an active non-admin with only CanManageBackups under a read-only licence keeps
        // access, export and backup viewing, but CanManageBackups is false because write is false.
        // Viewing backups and the audit log, unlike managing them, ignores the licence and the
        // view-only flag.
        return new AppPermissionMatrix(
            CanAccessApplication: access,
            CanEditRecords: write,
            CanExportRecords: access,
            CanDeleteRecords: write && (isAdmin || canDeleteRecords),
            CanManagePayments: write && (isAdmin || canManagePayments),
            CanManageExpenses: write && (isAdmin || canManageExpenses),
            CanManageAdministration: write && isAdmin,
            CanViewBackups: access && (isAdmin || canManageBackups),
            CanManageBackups: write && (isAdmin || canManageBackups),
            CanViewAuditLog: access && (isAdmin || canViewAuditLog));
    }

    /// <summary>
    /// Any value without a case here is denied.
    /// </summary>
    public bool Allows(AppPermission permission) => permission switch
    {
        AppPermission.AccessApplication => CanAccessApplication,
        AppPermission.EditRecords => CanEditRecords,
        AppPermission.ExportRecords => CanExportRecords,
        AppPermission.DeleteRecords => CanDeleteRecords,
        AppPermission.ManagePayments => CanManagePayments,
        AppPermission.ManageExpenses => CanManageExpenses,
        AppPermission.ManageAdministration => CanManageAdministration,
        AppPermission.ViewBackups => CanViewBackups,
        AppPermission.ManageBackups => CanManageBackups,
        AppPermission.ViewAuditLog => CanViewAuditLog,
        _ => false,
    };
}
