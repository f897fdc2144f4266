/*
 * Restricts which extracted document fields may be copied into a candidate, depending on the kind
 * of document they came from. Each kind maps to one frozen allowlist through MappableFieldsFor,
 * and IsMappable and both KeepMappableValues overloads are built on that mapping. The single-kind
 * overload filters values against one kind's list. The multi-kind overload first keeps only kinds
 * that CandidateFileDocumentPolicy lets contribute, then merges their lists. Both collapse
 * repeated fields to the last value supplied.
 */
using System.Collections.Frozen;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>Defines the only document fields a file workflow may copy into a candidate.</summary>
/// <remarks>Every kind is restricted to its own close allowlist. Medical and blood-card documents
/// only supply the name needed to associate the extracted result with an existing selected
/// profile.</remarks>
public static class CandidateDocumentFieldPolicy
{
    /// <summary>
    /// Superset of every per-kind list below, exposed only through MappableFields;
    /// MappableFieldsFor never returns it directly.
    /// </summary>
    private static readonly FrozenSet<DocumentField> CandidateRegistrationFields = new[]
    {
        DocumentField.FullName,
        DocumentField.BirthDate,
        DocumentField.BirthPlace,
        DocumentField.NationalIdNumber,
        DocumentField.Address,
        DocumentField.Wilaya,
        DocumentField.Commune
    }.ToFrozenSet();

    private static readonly FrozenSet<DocumentField> IdentityFields = new[]
    {
        DocumentField.FullName,
        DocumentField.BirthDate,
        DocumentField.BirthPlace,
        DocumentField.NationalIdNumber
    }.ToFrozenSet();

    private static readonly FrozenSet<DocumentField> ResidenceFields = new[]
    {
        DocumentField.FullName,
        DocumentField.BirthDate,
        DocumentField.BirthPlace,
        DocumentField.Address,
        DocumentField.Wilaya,
        DocumentField.Commune
    }.ToFrozenSet();

    private static readonly FrozenSet<DocumentField> NameOnlyFields = new[] { DocumentField.FullName }.ToFrozenSet();
    /// <summary>
    /// Returned for every kind not named in the switch, such as a passport, so IsMappable is false
    /// for all fields of those kinds.
    /// </summary>
    private static readonly FrozenSet<DocumentField> NoFields = Array.Empty<DocumentField>().ToFrozenSet();

    public static IReadOnlySet<DocumentField> MappableFields => CandidateRegistrationFields;

    /// <summary>
    /// Medical certificates and blood-type cards share the name-only list, so only FullName can
    /// pass the filters for them.
    /// </summary>
    public static IReadOnlySet<DocumentField> MappableFieldsFor(DocumentKind kind) => kind switch
    {
        DocumentKind.BirthCertificate => IdentityFields,
        DocumentKind.ResidenceCertificate => ResidenceFields,
        DocumentKind.MedicalCertificate or DocumentKind.BloodTypeCard => NameOnlyFields,
        _ => NoFields
    };

    public static bool IsMappable(DocumentKind kind, DocumentField field) =>
        MappableFieldsFor(kind).Contains(field);

    public static IReadOnlyDictionary<DocumentField, string> KeepMappableValues(
        DocumentKind kind,
        IEnumerable<KeyValuePair<DocumentField, string>> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // GroupBy keeps the input order inside each group, so a repeated field keeps its last
        // value; for example FullName "A" followed by FullName "B" yields "B".
        return values
            .Where(item => IsMappable(kind, item.Key))
            .GroupBy(item => item.Key)
            .ToDictionary(group => group.Key, group => group.Last().Value);
    }

    public static IReadOnlyDictionary<DocumentField, string> KeepMappableValues(
        IEnumerable<DocumentKind> acceptedKinds,
        IEnumerable<KeyValuePair<DocumentField, string>> values)
    {
        ArgumentNullException.ThrowIfNull(acceptedKinds);
        ArgumentNullException.ThrowIfNull(values);
        // The allowed set is the union of the accepted kinds' lists; for example, BirthCertificate
        // plus ResidenceCertificate allows all seven registration fields. An empty or fully
        // rejected kind list produces an empty set, and therefore an empty result.
        var allowedFields = acceptedKinds
            .Where(CandidateFileDocumentPolicy.CanContributeToCandidate)
            .SelectMany(MappableFieldsFor)
            .ToFrozenSet();
        // A value passes if any accepted kind allows its field, regardless of which document
        // actually supplied it.
        return values
            .Where(item => allowedFields.Contains(item.Key))
            .GroupBy(item => item.Key)
            .ToDictionary(group => group.Key, group => group.Last().Value);
    }
}
