using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Loader;
using System.Text.Json;
using PribeVo.Core;
using PribeVo.Core.Intelligence.Documents;
using ZXing;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Fractions of the page: Left, Top, Width and Height.
/// </summary>
internal readonly record struct NormalizedOcrRegion(double Left, double Top, double Width, double Height);

/// <summary>
/// One bounded field plan: an optional administrative band and an optional
/// identity band to read again when those fields are still missing.
/// </summary>
internal sealed record CivilFocusedOcrPlan(
    NormalizedOcrRegion? AdministrativeRegion,
    NormalizedOcrRegion? IdentityRegion)
{
    /// <summary>True when at least one band is to be read again.</summary>
    public bool HasRegions => AdministrativeRegion is not null || IdentityRegion is not null;
}

internal static class CivilDocumentFocusedOcrPolicy
{
    /// <summary>
    /// The administrative band covers x 0.36–0.97 and y 0.01–0.35. The identity band covers x
    /// 0.06–0.94 and y 0.16–0.74.
    /// </summary>
    private static readonly NormalizedOcrRegion AdministrativeBand = new(0.36, 0.01, 0.61, 0.34);
    private static readonly NormalizedOcrRegion IdentityBand = new(0.06, 0.16, 0.88, 0.58);

    public static CivilFocusedOcrPlan CreatePlan(DocumentAnalysisResult analysis)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        // Other document kinds get an empty plan, so no region is read again.
        if (analysis.Kind is not (DocumentKind.DriversLicense or DocumentKind.NationalIdentityCard))
            return new CivilFocusedOcrPlan(null, null);

        // Only whether a field is present counts here; its value and confidence are ignored.
        var presentFields = analysis.Fields.Select(field => field.Field).ToHashSet();
        bool officeMissing =
            !presentFields.Contains(DocumentField.OfficeCode) ||
            !presentFields.Contains(DocumentField.OfficeCenter);
        // The number field checked depends on the kind: DocumentNumber for licences,
        // NationalIdNumber for ID cards.
        bool identityMissing =
            !presentFields.Contains(DocumentField.FullName) ||
            !presentFields.Contains(DocumentField.BirthDate) ||
            (analysis.Kind == DocumentKind.DriversLicense && !presentFields.Contains(DocumentField.DocumentNumber)) ||
            (analysis.Kind == DocumentKind.NationalIdentityCard && !presentFields.Contains(DocumentField.NationalIdNumber));

        return new CivilFocusedOcrPlan(
            officeMissing ? AdministrativeBand : null,
            identityMissing ? IdentityBand : null);
    }
}
