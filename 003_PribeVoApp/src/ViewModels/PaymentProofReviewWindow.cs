/*
 * Immutable record holding a confirmed payment's details, match score and file hash.
 */
using System;

namespace PribeVo.App.ViewModels;

public sealed record PaymentProofConfirmedReviewResult(
    int StudentId,
    decimal Amount,
    DateTime PaidAt,
    string Method,
    string Reference,
    int MatchScore,
    string FileSha256);
