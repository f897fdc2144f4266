/*
 * Compares a new payment proof with already accepted proofs to flag resubmissions. Assess checks
 * in a fixed order: identical file hash first, then a normalized transaction reference of at least
 * six characters, then whether those reference matches also agree on amount and date. The first
 * stage that finds records decides the kind, recommendation and reason. AmountCompatible and
 * DateCompatible treat missing values as agreeing, and None builds the shared empty result for the
 * early exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeVo.Core.PaymentIntelligence;

public sealed class PaymentProofDuplicateDetector
{
    public PaymentProofDuplicateAssessment Assess(
        PaymentProofFacts proof,
        IEnumerable<AcceptedPaymentProofMetadata> acceptedProofs)
    {
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(acceptedProofs);

        var hash = PaymentProofNormalization.NormalizeSha256(proof.FileSha256);
        // The input is materialized once because the accepted proofs may be scanned twice.
        var accepted = acceptedProofs.ToArray();
        // Stored hashes that fail normalization are skipped rather than compared.
        var exact = accepted
            .Where(record =>
                PaymentProofNormalization.TryNormalizeSha256(record.FileSha256, out var recordHash) &&
                recordHash == hash)
            .ToArray();
        if (exact.Length > 0)
        {
            return new PaymentProofDuplicateAssessment(
                PaymentProofDuplicateKind.ExactFile,
                PaymentProofDuplicateRecommendation.LikelyDuplicate,
                exact,
                "accepted_file_hash_already_exists");
        }

        var reference = proof.TransactionReferenceKey;
        // Shorter keys, including empty ones, return None without any reference comparison.
        if (reference.Length < 6)
        {
            return None();
        }

        // Stored keys are normalized here so they compare in the same form as the proof's key.
        var sameReference = accepted
            .Where(record => PaymentProofNormalization.NormalizeReference(record.TransactionReferenceKey) == reference)
            .ToArray();
        if (sameReference.Length == 0)
        {
            return None();
        }

        // Only records that agree on both amount and date count as the same transaction. When any
        // exist, only those are returned.
        var strong = sameReference
            .Where(record => AmountCompatible(proof.Amount, record.DetectedAmount) &&
                             DateCompatible(proof.PaidAt, record.DetectedPaidAt))
            .ToArray();
        if (strong.Length > 0)
        {
            return new PaymentProofDuplicateAssessment(
                PaymentProofDuplicateKind.SameTransaction,
                PaymentProofDuplicateRecommendation.LikelyDuplicate,
                strong,
                "accepted_transaction_reference_already_exists");
        }

        // The reference matches but amount or date conflicts, so every record with that reference
        // goes back for review.
        return new PaymentProofDuplicateAssessment(
            PaymentProofDuplicateKind.ReferenceCollision,
            PaymentProofDuplicateRecommendation.ReviewReferenceCollision,
            sameReference,
            "transaction_reference_conflicts_with_accepted_proof");
    }

    /// <summary>
    /// Allows a tolerance of one unit: 100 against 101 passes, 100 against 101.5 fails.
    /// </summary>
    private static bool AmountCompatible(decimal? current, decimal? existing) =>
        current is null || existing is null || Math.Abs(current.Value - existing.Value) <= 1;

    /// <summary>
    /// Times are dropped before comparing, so 23:59 on the 1st and 00:01 on the 2nd pass, while the
    /// 1st and the 3rd fail.
    /// </summary>
    private static bool DateCompatible(DateTime? current, DateTime? existing) =>
        current is null || existing is null || Math.Abs((current.Value.Date - existing.Value.Date).TotalDays) <= 1;

    private static PaymentProofDuplicateAssessment None() =>
        new PaymentProofDuplicateAssessment(
            PaymentProofDuplicateKind.None,
            PaymentProofDuplicateRecommendation.NoDuplicateSignal,
            Array.Empty<AcceptedPaymentProofMetadata>(),
            "no_duplicate_signal");
}
