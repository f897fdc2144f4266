/*
 * Fills in wilaya and commune suggestions on a document analysis by checking the extracted fields
 * against the official Algerian geography list, and falls back to OCR text only when one of the
 * two is still missing. Enrich resolves the fields first, then builds a filtered context from the
 * address field and labelled OCR lines, and hands it to Resolve. Resolve matches normalized place
 * aliases from a catalog that is built once and shared. All matching runs on NormalizePhrase
 * output through ContainsPhrase, so names match as whole words. When places are ambiguous, a
 * conflict warning is added and no place is guessed.
 */
using System.Globalization;
using System.Text;
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.Services;

public sealed class AlgerianOcrGeoResolver
{
    public const string GeographyConflictWarning = "Geography OCR found conflicting or ambiguous places. Wilaya and commune require manual review.";
    public const string GeographyUnresolvedWarning = "A reviewed OCR location could not be matched safely to the official Algerian geography list.";

    /// <summary>
    /// Built on first access and shared by every instance; Lazy's default mode runs BuildCatalog
    /// only once, even under concurrent first calls.
    /// </summary>
    private static readonly Lazy<Catalog> OfficialCatalog = new(BuildCatalog);

    /// <summary>
    /// Returns a new record through `with` and never changes the input; fields and warnings are
    /// copied into lists before any edit.
    /// </summary>
    public DocumentAnalysisResult Enrich(DocumentAnalysisResult analysis, string? ocrText)
    {
        ArgumentNullException.ThrowIfNull(analysis);

        var wilayaField = analysis.Find(DocumentField.Wilaya);
        var communeField = analysis.Find(DocumentField.Commune);
        var fields = analysis.Fields.ToList();
        var warnings = analysis.Warnings.ToList();
        var selectedWilaya = string.Empty;
        // selectedWilaya holds the official name only when the OCR wilaya value resolves.
        var hasSelectedWilaya = wilayaField is not null
            && AlgeriaGeoData.TryResolveWilaya(wilayaField.Value, out selectedWilaya);

        var selectedCommune = string.Empty;
        var hasSelectedCommune = false;
        if (communeField is not null)
        {
            if (hasSelectedWilaya)
            {
                hasSelectedCommune = AlgeriaGeoData.TryResolveCommune(
                    selectedWilaya,
                    communeField.Value,
                    out selectedCommune);
                // A commune that does not resolve inside the resolved wilaya ends enrichment at
                // once, with the original fields and a conflict warning.
                if (!hasSelectedCommune)
                {
                    AddWarning(warnings, GeographyConflictWarning);
                    return analysis with { Warnings = warnings };
                }
            }
            else if (AlgeriaGeoData.TryResolveUniqueCommune(communeField.Value, out var derivedWilaya, out selectedCommune))
            {
                // With no usable wilaya, a commune name that is unique nationwide supplies its
                // wilaya as well.
                selectedWilaya = derivedWilaya;
                hasSelectedWilaya = true;
                hasSelectedCommune = true;
            }
        }

        // A field that was present but did not resolve leaves its old suggestion untouched and
        // adds the unresolved warning.
        if ((wilayaField is not null && !hasSelectedWilaya)
            || (communeField is not null && !hasSelectedCommune))
        {
            AddWarning(warnings, GeographyUnresolvedWarning);
        }

        // Confidence falls back from the wilaya field to the commune field, which holds when the
        // wilaya was derived from the commune, and then to 0.82.
        if (hasSelectedWilaya)
            ReplaceSuggestion(fields, DocumentField.Wilaya, selectedWilaya, wilayaField?.Confidence ?? communeField?.Confidence ?? 0.82,
                wilayaField?.Evidence ?? "official geography from reviewed commune");
        if (hasSelectedCommune)
            ReplaceSuggestion(fields, DocumentField.Commune, selectedCommune, communeField?.Confidence ?? 0.82,
                communeField?.Evidence ?? "official commune match");

        // Both places came from the fields, so the OCR text is not consulted.
        if (hasSelectedWilaya && hasSelectedCommune)
        {
            return analysis with
            {
                Fields = fields,
                Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
            };
        }

        // Returns an empty string when there is no address field and no labelled OCR line; in that
        // case only the field-based results are kept.
        var text = BuildSafeGeographyContext(analysis, ocrText);
        if (string.IsNullOrWhiteSpace(text))
        {
            return analysis with
            {
                Fields = fields,
                Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
            };
        }

        var resolution = Resolve(text);
        if (resolution.HasConflict)
        {
            AddWarning(warnings, GeographyConflictWarning);
            return analysis with
            {
                Fields = fields,
                Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
            };
        }

        if (!resolution.HasLocation)
        {
            return analysis with
            {
                Fields = fields,
                Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
            };
        }

        // The fields gave a wilaya but the OCR names another one: field results stay, and the
        // disagreement is flagged rather than chosen between.
        if (hasSelectedWilaya &&
            !string.Equals(selectedWilaya, resolution.Wilaya, StringComparison.OrdinalIgnoreCase))
        {
            AddWarning(warnings, GeographyConflictWarning);
            return analysis with
            {
                Fields = fields,
                Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
            };
        }

        // Field-based values always win; OCR inference only fills whichever of wilaya or commune
        // is still missing.
        if (!hasSelectedWilaya && !string.IsNullOrWhiteSpace(resolution.Wilaya))
            ReplaceSuggestion(fields, DocumentField.Wilaya, resolution.Wilaya, resolution.Confidence, "official geography inferred from address or labelled OCR line");
        if (!hasSelectedCommune && !string.IsNullOrWhiteSpace(resolution.Commune))
            ReplaceSuggestion(fields, DocumentField.Commune, resolution.Commune, resolution.Confidence, "official commune inferred from address or labelled OCR line");

        return analysis with
        {
            Fields = fields,
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Returns Empty when nothing usable matches, a conflict when more than one place fits, and
    /// otherwise a location whose confidence depends on whether place labels appear.
    /// </summary>
    public AlgerianOcrGeoResolution Resolve(string? ocrText)
    {
        var normalized = NormalizePhrase(ocrText);
        if (string.IsNullOrWhiteSpace(normalized)) return AlgerianOcrGeoResolution.Empty;

        var catalog = OfficialCatalog.Value;
        // Lines are normalized one by one so label detection and alias matching see the same form
        // as the catalog aliases.
        var lines = (ocrText ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(NormalizePhrase).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        if (lines.Length == 0) lines = [normalized];

        // The labels pass through NormalizePhrase as well, so "ولاية" is compared in its folded
        // form.
        var wilayaLines = lines.Where(line => ContainsAnyLabel(line,
            "wilaya", "province", "state", "governorate", "administrative region",
            "ولاية", "محافظة")).ToArray();
        var communeLines = lines.Where(line => ContainsAnyLabel(line,
            "commune", "municipalite", "municipality", "locality", "بلدية")).ToArray();
        // With no labelled lines, every line is searched except daira lines, so a daira name is
        // not mistaken for a wilaya or commune. Wilaya lines are also left out of the commune
        // search, so a wilaya name is not read as a same-named commune.
        var wilayaSearchText = wilayaLines.Length > 0 ? string.Join(' ', wilayaLines) : string.Join(' ', lines.Where(line => !ContainsAnyLabel(line, "daira", "district", "دائرة")));
        var communeSearchText = communeLines.Length > 0 ? string.Join(' ', communeLines) : string.Join(' ', lines.Where(line => !ContainsAnyLabel(line, "daira", "district", "دائرة") && !wilayaLines.Contains(line)));

        // A wilaya counts as a hit when any of its aliases appears as a whole phrase; canonical
        // names are deduplicated case-insensitively.
        var wilayaHits = catalog.Wilayas
            .Where(item => item.Aliases.Any(alias => ContainsPhrase(wilayaSearchText, alias)))
            .Select(item => item.Canonical)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var communeHits = catalog.Communes
            .Where(item => item.Aliases.Any(alias => ContainsPhrase(communeSearchText, alias)))
            .Select(item => item.Location)
            .Distinct()
            .ToArray();

        // These flags look at the whole text, not only the search lines, and they raise confidence
        // or allow a daira to be reported.
        var hasWilayaLabel = ContainsAnyLabel(normalized,
            "wilaya", "province", "state", "governorate", "administrative region",
            "ولاية", "محافظة");
        var hasCommuneLabel = ContainsAnyLabel(normalized, "commune", "municipalite", "municipality", "locality", "بلدية");
        var hasDairaLabel = ContainsAnyLabel(normalized, "daira", "district", "دائرة");
        // Two distinct wilayas named in the search text make the result ambiguous.
        if (wilayaHits.Length > 1) return Conflict(wilayaHits, communeHits, "multiple-wilayas");

        if (wilayaHits.Length == 1)
        {
            var wilaya = wilayaHits[0];
            // Only communes of the matched wilaya count here, so a same-named commune in another
            // wilaya does not block the match.
            var scoped = communeHits.Where(item => item.Wilaya.Equals(wilaya, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Two or more communes inside the wilaya are a conflict, even when they share a daira.
            if (scoped.Length > 1) return Conflict(wilayaHits, scoped, "multiple-communes");
            if (scoped.Length == 1)
            {
                var location = scoped[0];
                var daira = ResolveDaira(normalized, location, hasDairaLabel);
                return new AlgerianOcrGeoResolution(
                    location.Wilaya,
                    location.Commune,
                    daira,
                    hasWilayaLabel || hasCommuneLabel ? 0.96 : 0.86,
                    false,
                    ["official-wilaya", "official-commune"]);
            }

            // Communes matched, but none belongs to the matched wilaya, so the two readings
            // disagree.
            if (communeHits.Length > 0) return Conflict(wilayaHits, communeHits, "wilaya-commune-conflict");
            // The wilaya stands alone with no commune; confidence is 0.9 when labelled and 0.74
            // otherwise.
            return new AlgerianOcrGeoResolution(
                wilaya,
                string.Empty,
                ResolveDaira(normalized, wilaya, hasDairaLabel),
                hasWilayaLabel ? 0.9 : 0.74,
                false,
                ["official-wilaya"]);
        }

        // No wilaya name was found, so a single commune hit supplies the wilaya through its
        // official location.
        if (communeHits.Length == 1)
        {
            var location = communeHits[0];
            return new AlgerianOcrGeoResolution(
                location.Wilaya,
                location.Commune,
                ResolveDaira(normalized, location, hasDairaLabel),
                hasCommuneLabel ? 0.92 : 0.82,
                false,
                ["unique-official-commune", "derived-wilaya"]);
        }

        // Several commune hits with no wilaya to narrow them are ambiguous; no hits at all give
        // Empty.
        return communeHits.Length > 1 ? Conflict([], communeHits, "ambiguous-commune") : AlgerianOcrGeoResolution.Empty;
    }

    /// <summary>
    /// Keeps the wilaya name only when exactly one was found; confidence is 0 and the conflict flag
    /// is set.
    /// </summary>
    private static AlgerianOcrGeoResolution Conflict(
        IReadOnlyCollection<string> wilayas,
        IReadOnlyCollection<AlgerianGeoLocation> communes,
        string evidence) =>
        new(wilayas.Count == 1 ? wilayas.Single() : string.Empty, string.Empty, string.Empty, 0, true, [evidence]);

    /// <summary>
    /// The address field value comes first; OCR lines follow, trimmed but not normalized, because
    /// Resolve normalizes them later. Duplicates are dropped without regard to case.
    /// </summary>
    private static string BuildSafeGeographyContext(DocumentAnalysisResult analysis, string? ocrText)
    {
        var lines = new List<string>();
        var explicitAddress = analysis.Find(DocumentField.Address);
        if (!string.IsNullOrEmpty(explicitAddress?.Value)) lines.Add(explicitAddress!.Value);

        if (!string.IsNullOrWhiteSpace(ocrText))
        {
            foreach (var rawLine in ocrText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var normalized = NormalizePhrase(rawLine);
                // Birth lines are skipped before the label test, so a "lieu de naissance" line
                // that also names a commune never reaches the context.
                if (IsBirthContextLine(normalized)) continue;
                if (!ContainsAnyLabel(normalized,
                    "wilaya", "province", "state", "governorate", "administrative region",
                    "commune", "municipalite", "municipality", "locality", "daira", "district",
                    "ولاية", "محافظة", "بلدية", "دائرة")) continue;
                lines.Add(rawLine.Trim());
            }
        }
        return string.Join(Environment.NewLine, lines.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Labels are normalized first, so "né à" in the OCR becomes "ne a" and matches.
    /// </summary>
    private static bool IsBirthContextLine(string line) =>
        ContainsAnyLabel(line, "birth", "born", "naissance", "ne a", "nee a", "lieu de naissance", "مولود", "مولوده", "مكان الميلاد", "مسقط الراس");

    private static void ReplaceSuggestion(
        List<DocumentFieldSuggestion> fields,
        DocumentField field,
        string value,
        double confidence,
        string evidence)
    {
        // Any earlier suggestion for the field is removed, so each field keeps one suggestion; the
        // new one goes to the end of the list, with confidence clamped to [0, 1].
        fields.RemoveAll(item => item.Field == field);
        fields.Add(new DocumentFieldSuggestion(field, value, Math.Clamp(confidence, 0, 1), evidence, true));
    }

    private static void AddWarning(ICollection<string> warnings, string warning)
    {
        // Duplicates are checked with ordinal comparison, so repeated calls keep a single copy of
        // each warning.
        if (!warnings.Contains(warning, StringComparer.Ordinal)) warnings.Add(warning);
    }

    /// <summary>
    /// Returns the location's daira when its Latin or Arabic name appears, or when any daira label
    /// appears, even if that label names a different daira.
    /// </summary>
    private static string ResolveDaira(string normalizedText, AlgerianGeoLocation selected, bool hasDairaLabel)
    {
        if (string.IsNullOrWhiteSpace(selected.Daira)) return string.Empty;
        var latinDaira = NormalizePhrase(selected.Daira);
        var arabicDaira = NormalizePhrase(selected.DairaArabic);
        return (ContainsPhrase(normalizedText, latinDaira) || ContainsPhrase(normalizedText, arabicDaira) || hasDairaLabel)
            ? selected.Daira
            : string.Empty;
    }

    /// <summary>
    /// With only a wilaya known, a daira is reported only when a daira label is present and exactly
    /// one daira of that wilaya is named; Take(2) is enough to tell one match from several.
    /// </summary>
    private static string ResolveDaira(string normalizedText, string wilaya, bool hasDairaLabel)
    {
        if (!hasDairaLabel) return string.Empty;

        var dairas = AlgeriaGeoData.GetOfficialLocations()
            .Where(item => item.Wilaya.Equals(wilaya, StringComparison.OrdinalIgnoreCase))
            .Where(item => ContainsPhrase(normalizedText, NormalizePhrase(item.Daira))
                || ContainsPhrase(normalizedText, NormalizePhrase(item.DairaArabic)))
            .Select(item => item.Daira)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToArray();
        return dairas.Length == 1 ? dairas[0] : string.Empty;
    }

    private static bool ContainsAnyLabel(string text, params string[] labels) =>
        labels.Select(NormalizePhrase).Any(label => ContainsPhrase(text, label));

    /// <summary>
    /// Padding both sides with spaces makes the match whole-word. For example, "oran" is found in
    /// "wilaya oran" but not in "orange". Both arguments must already be normalized.
    /// </summary>
    private static bool ContainsPhrase(string text, string phrase) =>
        !string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(phrase) &&
        $" {text} ".Contains($" {phrase} ", StringComparison.Ordinal);

    private static Catalog BuildCatalog()
    {
        var locations = AlgeriaGeoData.GetOfficialLocations();
        // Each wilaya gets its normalized Latin name and its normalized Arabic localization as
        // aliases.
        var wilayas = AlgeriaGeoData.Wilayas.Select(wilaya => new PlaceAliases(
            wilaya,
            new[] { NormalizePhrase(wilaya), NormalizePhrase(AlgeriaGeoData.Localize(wilaya, "ar")) }
                .Where(IsUsefulAlias).Distinct(StringComparer.Ordinal).ToArray())).ToArray();

        var communes = locations.Select(location => new LocationAliases(
            location,
            new[] { NormalizePhrase(location.Commune), NormalizePhrase(location.CommuneArabic) }
                .Where(IsUsefulAlias).Distinct(StringComparer.Ordinal).ToArray())).ToArray();

        return new Catalog(wilayas, communes);
    }

    /// <summary>
    /// An alias needs at least 4 letters once spaces are removed; shorter aliases are dropped so
    /// that short tokens do not produce hits.
    /// </summary>
    private static bool IsUsefulAlias(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Replace(" ", string.Empty, StringComparison.Ordinal).Length >= 4;

    private static string NormalizePhrase(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // FormD splits accented letters into a base letter and its marks, so the NonSpacingMark
        // check below strips the accents. For example, "Béjaïa" becomes "bejaia".
        var normalized = value.Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        var separator = false;
        foreach (var raw in normalized)
        {
            // Arabic diacritics are nonspacing marks and are dropped here, along with the tatweel;
            // the switch then folds alef, yeh, waw and teh marbuta variants to one letter each.
            if (CharUnicodeInfo.GetUnicodeCategory(raw) == UnicodeCategory.NonSpacingMark || raw == '\u0640') continue;
            var canonical = raw switch
            {
                'آ' or 'أ' or 'إ' => 'ا',
                'ى' or 'ئ' => 'ي',
                'ؤ' => 'و',
                'ة' => 'ه',
                '\u0671' => 'ا',
                _ => raw
            };
            // Any run of non-alphanumerics becomes one space, added only between letters. For
            // example, " Wilaya: Sidi--Bel " gives "wilaya sidi bel", with no leading or trailing
            // space.
            if (char.IsLetterOrDigit(canonical))
            {
                if (separator && builder.Length > 0) builder.Append(' ');
                builder.Append(char.ToLowerInvariant(canonical));
                separator = false;
            }
            else separator = true;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Each alias list holds normalized, deduplicated alias strings, ready for ContainsPhrase.
    /// </summary>
    private sealed record PlaceAliases(string Canonical, IReadOnlyList<string> Aliases);
    private sealed record LocationAliases(AlgerianGeoLocation Location, IReadOnlyList<string> Aliases);
    private sealed record Catalog(IReadOnlyList<PlaceAliases> Wilayas, IReadOnlyList<LocationAliases> Communes);
}
