/*
 * Outcome of MobileDocumentCaptureFilePolicy.Validate; Invalid keeps only the error code and
 * blanks extension and content type.
 */
namespace PribeVo.Core.Services;

public sealed record MobileDocumentCaptureValidation(
    bool IsValid,
    string ErrorCode,
    string Extension,
    string ContentType)
{
    public static MobileDocumentCaptureValidation Invalid(string code)
    {
        return new MobileDocumentCaptureValidation(false, code, string.Empty, string.Empty);
    }
}
