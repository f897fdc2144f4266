/*
 * Immutable records describe an awaited capture with its UTC expiry and an inbox change, plus an
 * exception carrying a code.
 */
namespace PribeVo.App.Services;

internal sealed record MobileDocumentCaptureAwaiting(
    string Id,
    DateTime ExpiresOnUtc,
    string MemberId,
    string MobileSessionId);

internal sealed record MobileDocumentCaptureInboxChangedEventArgs(
    int PendingCount,
    MobileDocumentCaptureItem? NextReady,
    bool HasNewReadyItems);

internal sealed class MobileDocumentCaptureException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Set once from the constructor; the message goes to the base Exception.
    /// </summary>
    public string Code { get; } = code;
}
