/*
 * Result of storing a capture locally; Invalid carries only an error code, with empty path and
 * digest.
 */
namespace PribeVo.Core.Services;

public sealed record MobileDocumentCaptureLocalReceipt(
    bool IsValid,
    string ErrorCode,
    string FullPath,
    string Sha256)
{
    public static MobileDocumentCaptureLocalReceipt Invalid(string code)
    {
        return new MobileDocumentCaptureLocalReceipt(false, code, string.Empty, string.Empty);
    }
}
