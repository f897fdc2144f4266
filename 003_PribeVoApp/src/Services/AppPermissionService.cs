/*
 * Holds the signed-in user and the license access state in static fields, and answers permission
 * questions from them. Most Can* flags come from AppPermissionMatrix.Evaluate, which is run again
 * on every read with the current user and whether the license is read-only. Mobile access uses
 * MobileAccessManagementPolicy with the same two inputs. Until the setters run, the user is null
 * and the license counts as not read-only, because only an explicit true passes.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Licensing;
using PribeVo.Core.Security;

namespace PribeVo.App.Services;

public static class AppPermissionService
{
    private static User? currentUser;
    private static ILicenseAccessState? licenseAccessState;

    public static void SetCurrentUser(User user) => currentUser = user;

    public static void SetLicenseAccessState(ILicenseAccessState state)
        => licenseAccessState = state;

    public static void ClearCurrentUser() => currentUser = null;

    private static AppPermissionMatrix EffectivePermissions
        => AppPermissionMatrix.Evaluate(currentUser, licenseAccessState?.IsReadOnly == true);

    /// <summary>
    /// Checks the user record directly and ignores the license state, so an inactive admin is not
    /// an admin.
    /// </summary>
    public static bool IsAdmin => currentUser is { IsActive: true, Role: PribeVo.Core.Models.Role.Admin };

    /// <summary>
    /// Vrai quand l'utilisateur courant est en mode consultation seule.
    /// </summary>
    public static bool IsViewOnly => currentUser?.IsViewOnly == true;

    public static bool CanEdit => EffectivePermissions.CanEditRecords;
    public static bool CanExportRecords => EffectivePermissions.CanExportRecords;
    public static bool CanManageMobileAccess
        => PribeVo.Core.Services.MobileAccessManagementPolicy.CanManage(
            currentUser,
            licenseAccessState?.IsReadOnly == true);
    public static bool CanDeleteRecords => EffectivePermissions.CanDeleteRecords;
    public static bool CanManagePayments => EffectivePermissions.CanManagePayments;
    public static bool CanManageExpenses => EffectivePermissions.CanManageExpenses;
    public static bool CanManageBackups => EffectivePermissions.CanManageBackups;
    public static bool CanViewBackups => EffectivePermissions.CanViewBackups;
    public static bool CanViewAuditLog => EffectivePermissions.CanViewAuditLog;
}
