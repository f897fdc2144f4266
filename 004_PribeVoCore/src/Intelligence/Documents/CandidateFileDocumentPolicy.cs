using System.Collections.Frozen;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>Applies the dossier policy: residence, birth, medical and blood-card documents may
/// contribute to a candidate; every other kind is reference-only.</summary>
public static class CandidateFileDocumentPolicy
{
    /// <summary>
    /// Each kind here must also have a non-empty allowlist in CandidateDocumentFieldPolicy, or it
    /// contributes nothing.
    /// </summary>
    private static readonly FrozenSet<DocumentKind> CandidateDossierKinds = new[]
    {
        DocumentKind.ResidenceCertificate,
        DocumentKind.BirthCertificate,
        DocumentKind.MedicalCertificate,
        DocumentKind.BloodTypeCard
    }.ToFrozenSet();

    public static IReadOnlySet<DocumentKind> SupportedKinds => CandidateDossierKinds;

    /// <summary>
    /// Same test as CanContributeToCandidate.
    /// </summary>
    public static bool IsSupported(DocumentKind kind) => CanContributeToCandidate(kind);
    public static bool CanContributeToCandidate(DocumentKind kind) => CandidateDossierKinds.Contains(kind);
    public static bool IsReferenceOnly(DocumentKind kind) => !CanContributeToCandidate(kind);
}
