/*
 * Merges field values read from several analyzed candidate documents into one advisory result that
 * a person must still accept. Analyze keeps only documents whose kind may contribute and only
 * non-blank fields mappable for that kind. It groups these values by field, then by the form
 * Normalize gives them. A field with one normalized value becomes a consensus suggestion, and a
 * field with several becomes a conflict. Warnings record reference-only documents, repeated
 * contributing kinds and any conflict.
 */
namespace PribeVo.Core.Intelligence.Documents;

/// <summary>
/// Built only when a field's values normalize to more than one distinct form; Analyze orders Values
/// by confidence, highest first.
/// </summary>
public sealed record CandidateDocumentConflict(
    DocumentField Field,
    IReadOnlyList<CandidateDocumentConflictValue> Values);

public sealed record CandidateDocumentBatchResult(
    IReadOnlyList<CandidateDocumentBatchItem> Items,
    IReadOnlyDictionary<DocumentField, DocumentFieldSuggestion> ConsensusFields,
    IReadOnlyList<CandidateDocumentConflict> Conflicts,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Batch extraction is advisory only. A person must accept clear values and resolve conflicts.</summary>
    public bool RequiresReview => true;

    /// <summary>
    /// Constant like RequiresReview, so no result can report that values were applied.
    /// </summary>
    public bool WasAppliedAutomatically => false;
}

public static class CandidateDocumentBatchAnalyzer
{
    public static CandidateDocumentBatchResult Analyze(
        IEnumerable<CandidateDocumentBatchItem> sourceItems)
    {
        ArgumentNullException.ThrowIfNull(sourceItems);

        // Materialized once because the items are filtered several times and returned in the
        // result.
        var items = sourceItems.ToArray();
        var warnings = new List<string>();
        var referenceOnly = items
            .Where(item => CandidateFileDocumentPolicy.IsReferenceOnly(item.Analysis.Kind))
            .ToArray();
        if (referenceOnly.Length > 0)
        {
            warnings.Add($"{referenceOnly.Length} document(s) are available for text/reference review only and cannot contribute candidate values.");
        }

        // Only contributing kinds are checked, so two documents of the same kind give one warning
        // for that kind.
        foreach (var duplicateKind in items
                     .Where(item => CandidateFileDocumentPolicy.CanContributeToCandidate(item.Analysis.Kind))
                     .GroupBy(item => item.Analysis.Kind)
                     .Where(group => group.Count() > 1)
                     .Select(group => group.Key))
        {
            warnings.Add($"More than one {duplicateKind} was supplied. Confirm that they belong to the same candidate.");
        }

        var consensus = new Dictionary<DocumentField, DocumentFieldSuggestion>();
        var conflicts = new List<CandidateDocumentConflict>();
        var observations = items
            .Where(item => CandidateFileDocumentPolicy.CanContributeToCandidate(item.Analysis.Kind))
            .SelectMany(item => item.Analysis.Fields
                .Where(field => CandidateDocumentFieldPolicy.IsMappable(item.Analysis.Kind, field.Field))
                .Where(field => !string.IsNullOrWhiteSpace(field.Value))
                .Select(field => new Observation(item.SourceId, item.Analysis.Kind, field)))
            .GroupBy(observation => observation.Suggestion.Field);

        foreach (var fieldGroup in observations)
        {
            // Values that normalize to empty are dropped, for example an ID number with no digits;
            // if every value drops, the field appears in neither consensus nor conflicts.
            var groups = fieldGroup
                .GroupBy(observation => Normalize(fieldGroup.Key, observation.Suggestion.Value), StringComparer.Ordinal)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .ToArray();

            if (groups.Length == 1)
            {
                // Ties on confidence go to the longer raw value: "O'Neil" and "ONeil" both
                // normalize to "ONEIL", and at equal confidence "O'Neil" is kept.
                var best = groups[0]
                    .OrderByDescending(item => item.Suggestion.Confidence)
                    .ThenByDescending(item => item.Suggestion.Value.Length)
                    .First()
                    .Suggestion;
                // The copy replaces the evidence with the distinct agreeing kinds and forces
                // review even if the source suggestion did not ask for it.
                consensus[fieldGroup.Key] = best with
                {
                    Evidence = $"Batch agreement: {string.Join(", ", groups[0].Select(item => item.Kind).Distinct())}",
                    RequiresReview = true
                };
            }
            else if (groups.Length > 1)
            {
                // Each normalized form yields one value: the raw text of its most confident
                // observation, its highest confidence, and its distinct sources and kinds.
                conflicts.Add(new CandidateDocumentConflict(
                    fieldGroup.Key,
                    groups
                        .Select(group => new CandidateDocumentConflictValue(
                            group.OrderByDescending(item => item.Suggestion.Confidence).First().Suggestion.Value,
                            group.Max(item => item.Suggestion.Confidence),
                            group.Select(item => item.SourceId).Distinct().ToArray(),
                            group.Select(item => item.Kind).Distinct().ToArray()))
                        .OrderByDescending(value => value.Confidence)
                        .ToArray()));
            }
        }

        if (conflicts.Count > 0)
        {
            warnings.Add("Conflicting candidate values were found. The operator must choose or enter the correct value.");
        }

        // Conflicts are sorted by field, and warnings are deduplicated with ordinal comparison.
        return new CandidateDocumentBatchResult(
            items,
            consensus,
            conflicts.OrderBy(item => item.Field).ToArray(),
            warnings.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Defines which raw values count as equal for grouping in Analyze; the result is only a
    /// grouping key and is never shown.
    /// </summary>
    private static string Normalize(DocumentField field, string value)
    {
        var text = value.Trim();
        // Parses with invariant culture, so "03/05/1990" and "1990-03-05" both become
        // "1990-03-05"; an unparseable date falls through to the general folding below.
        if (field == DocumentField.BirthDate
            && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        {
            return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        if (field == DocumentField.NationalIdNumber)
        {
            // Keeps digits only, so "123-456 7" becomes "1234567".
            return new string(text.Where(char.IsDigit).ToArray());
        }

        // Decomposes accented letters so the marks can be dropped; with punctuation and spaces
        // also removed and case raised, "José d'Ávila" becomes "JOSEDAVILA".
        var folded = text.Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(folded.Length);
        foreach (var character in folded)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) is not System.Globalization.UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpperInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keeps each suggestion together with its source and kind, so conflicts and consensus evidence
    /// can report where a value came from.
    /// </summary>
    private sealed record Observation(
        string SourceId,
        DocumentKind Kind,
        DocumentFieldSuggestion Suggestion);
}
