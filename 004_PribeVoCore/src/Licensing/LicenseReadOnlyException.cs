/*
 * Exception derived from UnauthorizedAccessException that carries only a caller-supplied message.
 */
namespace PribeVo.Core.Licensing;

public sealed class LicenseReadOnlyException : UnauthorizedAccessException
{
    public LicenseReadOnlyException(string message) : base(message)
    {
    }
}
