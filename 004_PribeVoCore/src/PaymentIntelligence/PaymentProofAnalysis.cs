/*
 * Labels for payment-proof analysis: the kind of duplicate found, a duplicate recommendation, the
 * signals behind a candidate match and a match recommendation.
 */
namespace PribeVo.Core.PaymentIntelligence;

public enum PaymentProofDuplicateKind
{
    None,
    ExactFile,
    SameTransaction,
    ReferenceCollision,
}

public enum PaymentProofDuplicateRecommendation
{
    NoDuplicateSignal,
    ReviewReferenceCollision,
    LikelyDuplicate,
}

/// <summary>
/// This enum has no neutral member, so a default PaymentProofMatchSignal is
/// ExactRegistrationNumber.
/// </summary>
public enum PaymentProofMatchSignal
{
    ExactRegistrationNumber,
    ExactPhone,
    StrongName,
    SimilarName,
    ExactRemainingAmount,
    PlausibleAmount,
}

public enum PaymentProofMatchRecommendation
{
    Unmatched,
    NeedsReview,
    LikelyMatch,
}
