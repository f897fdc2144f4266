namespace PribeVo.Core.Intelligence.Documents;

/// <summary>One analysed source within a candidate-document batch.</summary>
public sealed record CandidateDocumentBatchItem(
    string SourceId,
    string FileName,
    DocumentAnalysisResult Analysis);

/// <summary>One value reported by several source documents, with its sources and document kinds.</summary>
public sealed record CandidateDocumentConflictValue(
    string Value,
    double Confidence,
    IReadOnlyList<string> SourceIds,
    IReadOnlyList<DocumentKind> DocumentKinds);
