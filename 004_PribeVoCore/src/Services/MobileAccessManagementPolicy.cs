using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

/// <summary>
/// Pure authorization policy for mobile team-access management.
/// Keep this independent from WPF and App.Services so every entry point can share it.
/// </summary>
public static class MobileAccessManagementPolicy
{
    public static bool CanManage(User? operatorUser, bool isApplicationReadOnly)
    {
        // Every condition must hold. A null operator, a non-admin, a view-only or inactive admin,
        // or a read-only application each deny.
        return operatorUser is not null
            && operatorUser.Role == Role.Admin
            && operatorUser.IsActive
            && !operatorUser.IsViewOnly
            && !isApplicationReadOnly;
    }
}
