/*
 * Entity classes for receipts from the mobile workspace: accepted payment proofs, applied document
 * captures, and contact actions, plus the per-snapshot sync position for contact actions. They
 * hold data only, and nothing here validates or links the values. Defaulted timestamps are set in
 * UTC when an instance is constructed and can be overwritten afterwards.
 */
using System.ComponentModel.DataAnnotations;
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

/// <summary>
/// Links a proof file hash and transaction reference to a student, and optionally to a payment. The
/// nullable detected amount and date keep "not detected" distinct from zero.
/// </summary>
public sealed class PaymentProofRecord
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public int? PaymentId { get; set; }
    public string FileSha256 { get; set; } = string.Empty;
    public string TransactionReferenceKey { get; set; } = string.Empty;
    public decimal? DetectedAmount { get; set; }
    public DateTime? DetectedPaidAt { get; set; }
    public string DetectedMethod { get; set; } = string.Empty;
    /// <summary>
    /// MatchScore has no range enforced here.
    /// </summary>
    public int MatchScore { get; set; }
    public string IntelligenceVersion { get; set; } = string.Empty;
    public DateTime AcceptedAtUtc { get; set; } = DateTime.UtcNow;
    public string AcceptedBy { get; set; } = string.Empty;
}

/// <summary>
/// Receipt for one item of a capture batch, located by BatchItemIndex within BatchItemCount.
/// Nothing here checks that the index is below the count.
/// </summary>
public sealed class MobileDocumentCaptureApplicationReceipt
{
    public int Id { get; set; }
    public string CaptureId { get; set; } = string.Empty;
    public string BatchId { get; set; } = string.Empty;
    public int BatchItemIndex { get; set; }
    public int BatchItemCount { get; set; }
    public string ContentSha256 { get; set; } = string.Empty;
    public int CandidateId { get; set; }
    public DateTime AppliedAtUtc { get; set; } = DateTime.UtcNow;
    public int? AppliedByUserId { get; set; }
}

/// <summary>
/// Receipt for one contact action, keyed by external id and server sequence within a source
/// snapshot. Disposition defaults to "applied" and RejectionReason to empty.
/// </summary>
public sealed class MobileContactActionReceipt
{
    public int Id { get; set; }
    public string ExternalActionId { get; set; } = string.Empty;
    public string SourceSnapshotId { get; set; } = string.Empty;
    public long ServerSequence { get; set; }
    public string CandidateOpaqueId { get; set; } = string.Empty;
    public string PortalAccountReference { get; set; } = string.Empty;
    public string ActorDisplayName { get; set; } = string.Empty;
    public string SourceMobileSessionReference { get; set; } = string.Empty;
    public string SourceDeviceLabel { get; set; } = string.Empty;
    public string SourcePlatform { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public int? CandidateCallLogId { get; set; }
    public DateTime? FollowUpOnUtc { get; set; }
    public string Disposition { get; set; } = "applied";
    public string RejectionReason { get; set; } = string.Empty;
    /// <summary>
    /// Unlike AppliedAtUtc, RecordedOnUtc has no default and stays DateTime.MinValue unless it is
    /// set.
    /// </summary>
    public DateTime RecordedOnUtc { get; set; }
    public DateTime AppliedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Sync position for one source snapshot: the last server sequence seen and an opaque cursor.
/// </summary>
public sealed class MobileContactSyncState
{
    public int Id { get; set; }
    public string SourceSnapshotId { get; set; } = string.Empty;
    public long LastServerSequence { get; set; }
    public string Cursor { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
