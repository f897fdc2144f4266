/*
 * Read view of license access: a read-only flag, a reason, a UTC expiry, an edition and a Changed
 * event.
 */
namespace PribeVo.Core.Licensing;

public interface ILicenseAccessState
{
    event EventHandler? Changed;
    bool IsReadOnly { get; }
    string Reason { get; }
    DateTime? ExpiresOnUtc { get; }
    string Edition { get; }
}
