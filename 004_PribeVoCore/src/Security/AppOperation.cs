/*
 * Actions whose authorization is checked through IOperationAuthorizationGate.
 */
namespace PribeVo.Core.Security;

public enum AppOperation
{
    Create,
    Edit,
    Delete,
    ManagePayments,
    ManageExpenses,
    ManageAdministration,
    Backup,
    Restore,
    Export,
}
