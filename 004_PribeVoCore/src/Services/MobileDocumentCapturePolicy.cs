namespace PribeVo.Core.Services;

/// <summary>
/// Governing metadata for one server-owned document captured by the mobile scanner.
/// This identifies the immutable capture lineage and its observed content without exposing raw filesystem details.
/// </summary>
public sealed record MobileDocumentCaptureApplicationPart(
    string CaptureId,
    string BatchId,
    int ItemIndex,
    int ItemCount,
    string ContentSha256);

/// <summary>
/// Pure ordered-batch projection for the explicit mobile scanner application boundary.
/// Storage supplies authoritative members; this value exposes only collision-free canonical identity.
/// </summary>
/// <param name="BatchId">Governing group for all ordered parts.</param>
/// <param name="Items">Ordered captures that belong to one application boundary.</param>
public sealed record MobileDocumentCaptureApplicationBatch(
    string BatchId,
    IReadOnlyList<MobileDocumentCaptureApplicationPart> Items);
