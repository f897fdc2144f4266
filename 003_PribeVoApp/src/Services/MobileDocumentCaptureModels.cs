/*
 * Records that describe mobile document captures: an item's status, timing, content hash and
 * origin metadata, its batch membership, a locally staged copy with an optional download receipt,
 * acknowledgements that need a receipt, a versioned journal of those acknowledgements, and a
 * cursor. MobileDocumentCaptureItem is the shared core that every other record here embeds, and it
 * can project itself into a batch part.
 */
using System.Text.Json.Serialization;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Uses an explicit constructor and a hand-written Deconstruct instead of a positional parameter
/// list, but keeps the same twenty-member order. Positional construction and tuple-style
/// deconstruction therefore behave as they would for a positional record.
/// </summary>
internal sealed record MobileDocumentCaptureItem
{
    public MobileDocumentCaptureItem(
        string Id,
        string Status,
        DateTime CreatedOnUtc,
        DateTime? ReadyOnUtc,
        DateTime ExpiresOnUtc,
        string ContentType,
        long ContentLength,
        string Sha256,
        string DeviceLabel,
        string MemberId,
        string MobileSessionId,
        string Origin,
        string? BatchId,
        int ItemIndex,
        int ItemCount,
        string? OriginMemberDisplayName,
        string? OriginDeviceLabel,
        string? OriginPlatform,
        string? OriginPrincipalType,
        string? OriginPrincipalId)
    {
        this.Id = Id;
        this.Status = Status;
        this.CreatedOnUtc = CreatedOnUtc;
        this.ReadyOnUtc = ReadyOnUtc;
        this.ExpiresOnUtc = ExpiresOnUtc;
        this.ContentType = ContentType;
        this.ContentLength = ContentLength;
        this.Sha256 = Sha256;
        this.DeviceLabel = DeviceLabel;
        this.MemberId = MemberId;
        this.MobileSessionId = MobileSessionId;
        this.Origin = Origin;
        this.BatchId = BatchId;
        this.ItemIndex = ItemIndex;
        this.ItemCount = ItemCount;
        this.OriginMemberDisplayName = OriginMemberDisplayName;
        this.OriginDeviceLabel = OriginDeviceLabel;
        this.OriginPlatform = OriginPlatform;
        this.OriginPrincipalType = OriginPrincipalType;
        this.OriginPrincipalId = OriginPrincipalId;
    }

    public string Id { get; init; }
    public string Status { get; init; }
    public DateTime CreatedOnUtc { get; init; }
    public DateTime? ReadyOnUtc { get; init; }
    public DateTime ExpiresOnUtc { get; init; }
    public string ContentType { get; init; }
    public long ContentLength { get; init; }
    public string Sha256 { get; init; }
    public string DeviceLabel { get; init; }
    public string MemberId { get; init; }
    public string MobileSessionId { get; init; }
    public string Origin { get; init; }
    public string? BatchId { get; init; }
    public int ItemIndex { get; init; }
    public int ItemCount { get; init; }
    public string? OriginMemberDisplayName { get; init; }
    public string? OriginDeviceLabel { get; init; }
    public string? OriginPlatform { get; init; }
    public string? OriginPrincipalType { get; init; }
    public string? OriginPrincipalId { get; init; }

    /// <summary>
    /// Null, empty and whitespace-only identifiers all count as no batch, so " " is treated the
    /// same as null.
    /// </summary>
    public bool HasBatch => !string.IsNullOrWhiteSpace(BatchId);
    /// <summary>
    /// Needs both conditions. Origin "Mobile" with BatchId "b1" gives true because the comparison
    /// ignores case. Origin "mobile" with BatchId " " gives false, and so does any other origin
    /// with a batch.
    /// </summary>
    public bool UsesInstallationInbox =>
        string.Equals(Origin, "mobile", StringComparison.OrdinalIgnoreCase)
        && HasBatch;

    /// <summary>
    /// Copies only nine of the item's members; status, timing, content, hash and display fields are
    /// left out. The ! operators only suppress nullable warnings at compile time, so a null BatchId
    /// or principal value reaches the batch part unchanged.
    /// </summary>
    public MobileDocumentCaptureBatchPart ToBatchPart()
        => new(
            Id,
            Origin,
            BatchId!,
            ItemIndex,
            ItemCount,
            MemberId,
            MobileSessionId,
            OriginPrincipalType!,
            OriginPrincipalId!);

    /// <summary>
    /// Output order must stay aligned with the constructor's parameter order. A member added to one
    /// and not the other shifts every later position in callers' tuple patterns.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string Status,
        out DateTime CreatedOnUtc,
        out DateTime? ReadyOnUtc,
        out DateTime ExpiresOnUtc,
        out string ContentType,
        out long ContentLength,
        out string Sha256,
        out string DeviceLabel,
        out string MemberId,
        out string MobileSessionId,
        out string Origin,
        out string? BatchId,
        out int ItemIndex,
        out int ItemCount,
        out string? OriginMemberDisplayName,
        out string? OriginDeviceLabel,
        out string? OriginPlatform,
        out string? OriginPrincipalType,
        out string? OriginPrincipalId)
    {
        Id = this.Id;
        Status = this.Status;
        CreatedOnUtc = this.CreatedOnUtc;
        ReadyOnUtc = this.ReadyOnUtc;
        ExpiresOnUtc = this.ExpiresOnUtc;
        ContentType = this.ContentType;
        ContentLength = this.ContentLength;
        Sha256 = this.Sha256;
        DeviceLabel = this.DeviceLabel;
        MemberId = this.MemberId;
        MobileSessionId = this.MobileSessionId;
        Origin = this.Origin;
        BatchId = this.BatchId;
        ItemIndex = this.ItemIndex;
        ItemCount = this.ItemCount;
        OriginMemberDisplayName = this.OriginMemberDisplayName;
        OriginDeviceLabel = this.OriginDeviceLabel;
        OriginPlatform = this.OriginPlatform;
        OriginPrincipalType = this.OriginPrincipalType;
        OriginPrincipalId = this.OriginPrincipalId;
    }
}

/// <summary>
/// Pairs an item with its local file path; the receipt may be null here.
/// </summary>
internal sealed record MobileDocumentCaptureStagedItem(
    MobileDocumentCaptureItem Item,
    string LocalPath,
    string? DownloadReceipt);

/// <summary>
/// Unlike a staged item, an acknowledgement always carries a non-nullable receipt.
/// </summary>
internal sealed record MobileDocumentCaptureAcknowledgement(
    MobileDocumentCaptureItem Item,
    string DownloadReceipt);

/// <summary>
/// Versioned wrapper around the acknowledgement list, so the stored shape can be told apart by its
/// Version number.
/// </summary>
internal sealed record MobileDocumentCaptureAcknowledgementJournal(
    int Version,
    IReadOnlyList<MobileDocumentCaptureAcknowledgement> Items);

/// <summary>
/// Holds a timestamp and an item id together, so items that share the same UpdatedOnUtc can still
/// be told apart.
/// </summary>
internal sealed record MobileDocumentCaptureCursor(
    DateTime UpdatedOnUtc,
    string Id);
