/*
 * Adds write methods to ILicenseAccessState, so one implementation serves both the readers and the
 * code that updates them.
 */
namespace PribeVo.Core.Licensing;

public interface ILicenseAccessStateUpdater : ILicenseAccessState
{
    void Apply(bool isReadOnly, string reason, DateTime? expiresOnUtc, string edition);
    void RefreshExpiration();
    void Clear();
}
