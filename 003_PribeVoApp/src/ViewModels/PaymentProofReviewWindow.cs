using System;

namespace PribeVo.App.ViewModels;

public sealed record PaymentProofReviewMethodOption(string Value, string Label);

public sealed record PaymentProofReviewCandidateItem(
    int StudentId,
    string FullName,
    string RegistrationNumber,
    string Phone,
    int Score,
    string ScoreText,
    string WhyText,
    bool IsSuggested,
    string Initials);

/// <summary>
/// Holds the confirmed student, amount, date, method and reference, plus the match score and the
/// proof file's SHA-256.
/// </summary>
public sealed record PaymentProofConfirmedReviewResult(
    int StudentId,
    decimal Amount,
    DateTime PaidAt,
    string Method,
    string Reference,
    int MatchScore,
    string FileSha256);
