/*
 * Immutable positional records carry candidate, risk and payment data as flat values with record
 * value equality; candidate and payment rows link back to a candidate through CandidateId strings.
 */
namespace PribeVo.Data.Mobile;

public sealed record MobileCandidateSnapshot(
    string Id,
    string DossierNumber,
    string DisplayName,
    string Phone,
    string PermitCategory,
    string Status,
    DateTime RegisteredOnUtc,
    decimal BalanceDue,
    string CodeStatus,
    string DrivingStatus,
    DateTime? UpdatedOnUtc)
{
    public int DossierReceivedDocumentCount { get; init; }

    /// <summary>
    /// Defaults to 5 unless an object initializer sets another value.
    /// </summary>
    public int DossierRequiredDocumentCount { get; init; } = 5;

    /// <summary>
    /// Defaults to an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> MissingDocumentKeys { get; init; } = [];

    /// <summary>
    /// Stored as given, never computed from the document counts.
    /// </summary>
    public bool DossierIsComplete { get; init; }
}

public sealed record MobileCandidateRiskSnapshot(
    string Id,
    string CandidateId,
    string Type,
    string Severity,
    int WaitingDays,
    int? MissingDocumentCount,
    decimal? Amount,
    string? Currency,
    string? ExamType,
    int AttemptCount,
    DateTime? LastActivityOnUtc);

public sealed record MobilePaymentSnapshot(
    string Id,
    string CandidateId,
    string CandidateName,
    decimal Amount,
    string Currency,
    string Method,
    string Category,
    string Status,
    DateTime PaidOnUtc);
