namespace PribeVo.Core.Security;

/// <summary>
/// Read view of the signed-in account that the data-write guard and the operation gate decide from.
/// </summary>
public interface IUserAccessState
{
    bool IsAuthenticated { get; }
    bool IsActive { get; }
    int? UserId { get; }
    bool IsAdmin { get; }
    bool IsViewOnly { get; }
    bool CanManagePayments { get; }
    bool CanManageExpenses { get; }
    bool CanDeleteRecords { get; }
    bool CanManageBackups { get; }
    bool CanViewAuditLog { get; }
}
