/*
 * Records for offline document analysis: field suggestions with confidence and evidence, a
 * detected document kind with warnings, and candidate matches ranked by score. The analysis and
 * match results fix their local-only, review and authenticity flags as constants, so no result can
 * claim verification or an automatic merge.
 */
namespace PribeVo.Core.Intelligence.Documents;

/// <summary>
/// Offline document structuring for PribeVo.
/// Results are never marked as authenticated.
/// </summary>
public sealed record DocumentFieldSuggestion(
    DocumentField Field,
    string? Value,
    double Confidence,
    string Evidence,
    bool RequiresReview = true);

public sealed record DocumentAnalysisResult(
    DocumentKind Kind,
    double KindConfidence,
    IReadOnlyList<DocumentFieldSuggestion> Fields,
    IReadOnlyList<string> Warnings)
{
    public bool IsLocalOnly => true;
    public bool AuthenticityVerified => false;

    /// <summary>
    /// Returns the first suggestion for the field, so any later duplicates are ignored; gives null
    /// when none exists.
    /// </summary>
    public DocumentFieldSuggestion? Find(DocumentField field) =>
        Fields.FirstOrDefault(item => item.Field == field);
}

public sealed record CandidateDocumentProfile(
    int CandidateId,
    string FullName,
    DateTime? BirthDate,
    string BirthPlace,
    string NationalIdNumber,
    string Phone = "");

public sealed record CandidateDocumentMatchScore(
    int CandidateId,
    double Score,
    bool HasStrongIdentityAnchor,
    IReadOnlyList<string> Reasons);

public sealed record CandidateDocumentMatchResult(
    int? RecommendedCandidateId,
    IReadOnlyList<CandidateDocumentMatchScore> RankedCandidates,
    string ReviewReason)
{
    /// <summary>
    /// Stays true even when a candidate is recommended.
    /// </summary>
    public bool RequiresReview => true;
    public bool WasMergedAutomatically => false;
    public bool AuthenticityVerified => false;
}
