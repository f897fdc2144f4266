namespace PribeVo.Core.Security;

/// <summary>
/// Derives from UnauthorizedAccessException, so handlers that catch that type also catch account
/// permission refusals.
/// </summary>
public sealed class DataPermissionException : UnauthorizedAccessException
{
    public DataPermissionException(string message) : base(message)
    {
    }
}
