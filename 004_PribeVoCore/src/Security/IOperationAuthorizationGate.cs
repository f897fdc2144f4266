namespace PribeVo.Core.Security;

/// <summary>
/// Each check comes as a pair: a bool Can query and a void Demand, for both operations and
/// permissions.
/// </summary>
public interface IOperationAuthorizationGate
{
    bool Can(AppOperation operation);
    void Demand(AppOperation operation);

    bool Can(AppPermission permission);
    void Demand(AppPermission permission);
}
