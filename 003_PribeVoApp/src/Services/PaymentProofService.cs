/*
 * Declares immutable records for committing a payment proof: the request pairs stated payment
 * details with optionally detected values and a file hash.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using TesseractOCR;
using TesseractOCR.Enums;
using ZXing;
using ZXing.Common;

namespace PribeVo.App.Services;

public sealed record PaymentProofCommitRequest(
    int StudentId,
    decimal Amount,
    DateTime PaidAt,
    string PaymentMethod,
    string TransactionReference,
    int MatchScore,
    string FileSha256,
    decimal? DetectedAmount,
    DateTime? DetectedPaidAt,
    string? DetectedMethod);

/// <summary>
/// The payment ID is nullable, so it can be left empty.
/// </summary>
public sealed record PaymentProofCommitResult(
    bool Created,
    bool DuplicateDetected,
    int? PaymentId,
    string Message);
