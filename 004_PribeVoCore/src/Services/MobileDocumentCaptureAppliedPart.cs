namespace PribeVo.Core.Services;

/// <summary>
/// Truthful local scanner acknowledgement. Values describe immutable server capture identity,
/// not settlement outcome, finance/grade decisions, or generic asset-ingest side effects.
/// </summary>
public sealed record MobileDocumentCaptureAppliedPart(
    string CaptureId,
    string BatchId,
    int ItemIndex,
    int ItemCount,
    string ContentSha256);
