/*
 * A status awaits the phone when it is "pending", "accepted" or "uploading", ignoring case and
 * outer spaces; null does not.
 */
namespace PribeVo.Core.Services;

public static class MobileDocumentCaptureStatusPolicy
{
    public static bool IsAwaitingPhone(string status)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "pending" or "accepted" or "uploading";
    }
}
