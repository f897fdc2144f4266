/*
 * Permissions that IOperationAuthorizationGate checks alongside AppOperation; AccessApplication is
 * value zero, the default.
 */
namespace PribeVo.Core.Security;

public enum AppPermission
{
    AccessApplication,
    EditRecords,
    ExportRecords,
    DeleteRecords,
    ManagePayments,
    ManageExpenses,
    ManageAdministration,
    ViewBackups,
    ManageBackups,
    ViewAuditLog,
}
