/*
 * Decides from a local document analysis whether a cloud OCR pass should be tried. An Unknown
 * kind, a kind confidence under 0.7, no fields or a low average field confidence each return true;
 * otherwise the answer depends on key fields for the detected kind.
 */
using PribeVo.Core;
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Decides whether the paid-service path is warranted.
/// </summary>
internal static class CloudOcrRecoveryPolicy
{
    internal static bool ShouldAttempt(DocumentAnalysisResult analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        // Example: a Passport with KindConfidence 0.69 returns true before any field is looked at.
        if (analysis.Kind == DocumentKind.Unknown || analysis.KindConfidence < 0.7)
            return true;

        // Count is checked first, so Average only runs over a non-empty list; fields at 0.8 and
        // 0.6 average 0.7, below 0.72, so the cloud is tried.
        if (analysis.Fields.Count == 0 || analysis.Fields.Average(item => item.Confidence) < 0.72)
            return true;

        // For NationalIdentityCard, && binds tighter than ||: the cloud is tried when FullName is
        // missing, or when NationalIdNumber, OfficeCode and OfficeCenter are all missing.
        return analysis.Kind switch
        {
            DocumentKind.Passport or DocumentKind.ResidencePermit =>
                Missing(analysis, DocumentField.FullName) ||
                Missing(analysis, DocumentField.BirthDate) ||
                (Missing(analysis, DocumentField.DocumentNumber) && Missing(analysis, DocumentField.ExpiryDate)),

            DocumentKind.DriversLicense =>
                Missing(analysis, DocumentField.FullName) || Missing(analysis, DocumentField.BirthDate),

            DocumentKind.NationalIdentityCard =>
                Missing(analysis, DocumentField.FullName) ||
                Missing(analysis, DocumentField.NationalIdNumber) &&
                Missing(analysis, DocumentField.OfficeCode) &&
                Missing(analysis, DocumentField.OfficeCenter),

            _ => false
        };
    }

    /// <summary>
    /// A field is missing when Find gives null or an empty or null Value, or when its confidence is
    /// under 0.65, so a weak reading at 0.6 still counts as missing.
    /// </summary>
    private static bool Missing(DocumentAnalysisResult analysis, DocumentField field)
    {
        var suggestion = analysis.Find(field);
        return suggestion is not { Value.Length: > 0 } || suggestion.Confidence < 0.65;
    }
}
