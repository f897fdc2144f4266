/*
 * Immutable records for matching a payment proof to students: each candidate keeps its score,
 * per-signal points and identity-anchor flag, and the result may name one suggested student.
 */
using System.Collections.Generic;

namespace PribeVo.Core.PaymentIntelligence;

public sealed record PaymentProofMatchSignalScore(
    PaymentProofMatchSignal Signal,
    int Points);

public sealed record PaymentProofCandidateMatch(
    int StudentId,
    string RegistrationNumber,
    string FullName,
    int Score,
    bool HasStrongIdentityAnchor,
    IReadOnlyList<PaymentProofMatchSignalScore> Signals);

public sealed record PaymentProofMatchResult(
    PaymentProofMatchRecommendation Recommendation,
    int? SuggestedStudentId,
    IReadOnlyList<PaymentProofCandidateMatch> Candidates,
    string ReasonCode)
{
    /// <summary>
    /// Constant true, so operator confirmation is needed even when SuggestedStudentId is set.
    /// </summary>
    public bool RequiresOperatorConfirmation => true;
}
