/*
 * Carries one student's identity details and outstanding balance for scoring against a payment
 * proof.
 */
namespace PribeVo.Core.PaymentIntelligence;

public sealed record PaymentCandidateProfile(
    int StudentId,
    string? RegistrationNumber,
    string? FullName,
    string? Phone,
    decimal RemainingAmount,
    bool IsActive = true);
