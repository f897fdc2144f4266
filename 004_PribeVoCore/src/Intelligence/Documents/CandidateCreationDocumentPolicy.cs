using System.Collections.Frozen;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>
/// Administrative boundary for candidate-creation uploads: decides which fields each
/// document kind may contribute to a new candidate draft.
/// </summary>
public static class CandidateCreationDocumentPolicy
{
    private static readonly FrozenSet<DocumentField> IdentityFields = new[]
    {
        DocumentField.FullName,
        DocumentField.BirthDate,
        DocumentField.BirthPlace,
        DocumentField.NationalIdNumber
    }.ToFrozenSet();

    private static readonly FrozenSet<DocumentField> PassportIdentityFields = new[]
    {
        DocumentField.FullName,
        DocumentField.BirthDate,
        DocumentField.BirthPlace
    }.ToFrozenSet();

    /// <summary>
    /// One shared empty set means callers never receive null for an unknown kind.
    /// </summary>
    private static readonly FrozenSet<DocumentField> NoFields = FrozenSet.ToFrozenSet(Array.Empty<DocumentField>());

    /// <summary>
    /// Passports never contribute NationalIdNumber. Any kind not listed gets the empty set, so
    /// CanContribute returns false for it.
    /// </summary>
    public static IReadOnlySet<DocumentField> MappableFieldsFor(DocumentKind kind) => kind switch
    {
        DocumentKind.NationalIdentityCard => IdentityFields,
        DocumentKind.Passport => PassportIdentityFields,
        DocumentKind.BirthCertificate
            or DocumentKind.ResidenceCertificate
            or DocumentKind.MedicalCertificate
            or DocumentKind.BloodTypeCard => CandidateDocumentFieldPolicy.MappableFieldsFor(kind),
        _ => NoFields
    };

    public static bool CanContribute(DocumentKind kind) => MappableFieldsFor(kind).Count > 0;

    public static bool IsMappable(DocumentKind kind, DocumentField field)
        => MappableFieldsFor(kind).Contains(field);

    /// <summary>
    /// Keeps only the values whose field is mappable for the given document kind.
    /// </summary>
    public static IReadOnlyDictionary<DocumentField, string> KeepMappableValues(
        DocumentKind kind,
        IEnumerable<KeyValuePair<DocumentField, string>> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // Duplicate keys are ambiguous. Choose the latest at this boundary rather
        // than letting ToDictionary throw on a duplicate key.
        return values
            .Where(item => IsMappable(kind, item.Key))
            .GroupBy(static item => item.Key)
            .ToDictionary(static group => group.Key, static group => group.Last().Value);
    }
}
