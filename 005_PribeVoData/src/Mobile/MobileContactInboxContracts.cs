/*
 * Immutable records carrying a recorded mobile contact action, the user importing it, and the
 * outcome of that import.
 */
namespace PribeVo.Data.Mobile;

public sealed record MobileContactInboxAction(
    string ActionId,
    long ServerSequence,
    string SourceSnapshotId,
    string CandidateId,
    string Channel,
    string Outcome,
    string? Note,
    DateTime ContactedOnUtc,
    DateTime? FollowUpOnUtc,
    DateTime RecordedOnUtc,
    string? PortalAccountReference,
    string? ActorDisplayName,
    string? SourceMobileSessionReference,
    string SourceDeviceLabel,
    string SourcePlatform
);

public sealed record MobileContactImportActor(
    int? UserId,
    string UserName,
    string UserDisplayName
);

/// <summary>
/// Receipt and rejection fields are both nullable, and nothing here ties either one to a particular
/// disposition.
/// </summary>
public sealed record MobileContactImportResult(
    string Disposition,
    string? ReceiptReference,
    string? RejectionReason,
    bool CreatedVisibleRecord
)
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so a disposition of "Applied" yields false.
    /// </summary>
    public bool IsApplied => string.Equals(Disposition, "applied", StringComparison.Ordinal);
}
