using PribeVo.Core.Licensing;

namespace PribeVo.Core.Security;

/// <summary>
/// Decides each operation from the licence state and the account's rights. Demand throws
/// LicenseReadOnlyException when only the read-only licence stands in the way, and
/// DataPermissionException when the account lacks the right.
/// </summary>
public sealed class OperationAuthorizationGate : IOperationAuthorizationGate
{
    private readonly ILicenseAccessState _licenseAccessState;
    private readonly IUserAccessState _userAccessState;

    public OperationAuthorizationGate(ILicenseAccessState licenseAccessState, IUserAccessState userAccessState)
    {
        _licenseAccessState = licenseAccessState;
        _userAccessState = userAccessState;
    }

    public bool Can(AppOperation operation) => Can(ToPermission(operation));

    public void Demand(AppOperation operation) => Demand(ToPermission(operation));

    public bool Can(AppPermission permission)
        => AppPermissionMatrix.Evaluate(_userAccessState, _licenseAccessState.IsReadOnly).Allows(permission);

    public void Demand(AppPermission permission)
    {
        if (Can(permission))
        {
            return;
        }

        // Read-only licence is reported only when the account itself would have been allowed.
        if (_licenseAccessState.IsReadOnly
            && AppPermissionMatrix.Evaluate(_userAccessState, isReadOnly: false).Allows(permission))
        {
            throw new LicenseReadOnlyException(_licenseAccessState.Reason);
        }

        throw new DataPermissionException($"The signed-in account is not allowed to perform {permission}.");
    }

    private static AppPermission ToPermission(AppOperation operation) => operation switch
    {
        AppOperation.Create or AppOperation.Edit => AppPermission.EditRecords,
        AppOperation.Delete => AppPermission.DeleteRecords,
        AppOperation.ManagePayments => AppPermission.ManagePayments,
        AppOperation.ManageExpenses => AppPermission.ManageExpenses,
        AppOperation.ManageAdministration => AppPermission.ManageAdministration,
        AppOperation.Backup or AppOperation.Restore => AppPermission.ManageBackups,
        AppOperation.Export => AppPermission.ExportRecords,
        _ => AppPermission.ManageAdministration,
    };
}
