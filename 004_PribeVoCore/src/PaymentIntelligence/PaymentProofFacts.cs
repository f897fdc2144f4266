/*
 * Holds the values extracted from one payment proof and exposes its transaction reference in the
 * normalized form used for duplicate lookups.
 */
using System;
using System.Collections.Generic;

namespace PribeVo.Core.PaymentIntelligence;

public sealed record PaymentProofFacts(
    string? FileSha256,
    decimal? Amount,
    DateTime? PaidAt,
    string? PaymentMethod,
    string? TransactionReference,
    string? CandidateRegistrationNumber,
    string? CandidatePhone,
    string? CandidateName,
    int ExtractionConfidence,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// The key is recomputed on every read, not cached.
    /// </summary>
    public string TransactionReferenceKey => PaymentProofNormalization.NormalizeReference(TransactionReference);
}
