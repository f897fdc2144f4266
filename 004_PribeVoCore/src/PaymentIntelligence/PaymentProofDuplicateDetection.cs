/*
 * Immutable records that describe proofs already accepted for a student and the outcome of
 * checking a new proof against them: the matching records, a kind, a recommendation and a reason
 * code.
 */
using System;
using System.Collections.Generic;

namespace PribeVo.Core.PaymentIntelligence;

public sealed record AcceptedPaymentProofMetadata(
    int RecordId,
    int StudentId,
    int? PaymentId,
    string? FileSha256,
    string? TransactionReferenceKey,
    decimal? DetectedAmount,
    DateTime? DetectedPaidAt);

public sealed record PaymentProofDuplicateAssessment(
    PaymentProofDuplicateKind Kind,
    PaymentProofDuplicateRecommendation Recommendation,
    IReadOnlyList<AcceptedPaymentProofMetadata> Matches,
    string ReasonCode)
{
    public bool HasDuplicateSignal => Kind != PaymentProofDuplicateKind.None;

    /// <summary>
    /// Constant true, so even an assessment of kind None asks for operator confirmation.
    /// </summary>
    public bool RequiresOperatorConfirmation => true;
}
