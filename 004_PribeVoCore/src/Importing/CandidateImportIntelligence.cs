using System.Globalization;
using PribeVo.Core.PaymentIntelligence;

namespace PribeVo.Core.Importing;

/// <summary>
/// Suggests which candidate field each column of an imported sheet holds, from French and Arabic
/// header wording checked against the column's values. Every suggestion is for review only.
/// </summary>
public static class CandidateImportIntelligence
{
    /// <summary>
    /// Phrases are compared after PaymentProofNormalization.NormalizeName, so case, accents and
    /// punctuation do not matter ("N° dossier" reads as "N DOSSIER").
    /// </summary>
    private static readonly (SmartImportField Field, string[] Phrases)[] HeaderPhrases =
    [
        (SmartImportField.RegistrationNumber, ["numero dossier", "num dossier", "n dossier", "dossier", "matricule",
            "matricule candidat", "رقم الملف", "رقم التسجيل"]),
        (SmartImportField.FirstName, ["prenom", "prenoms", "الاسم"]),
        (SmartImportField.LastName, ["nom", "nom de famille", "اللقب"]),
        (SmartImportField.FullName, ["nom et prenom", "nom prenom", "nom complet", "nom candidat", "nom du candidat",
            "candidat", "الاسم واللقب", "اللقب والاسم", "اسم المترشح", "الاسم الكامل", "المترشح"]),
        (SmartImportField.BirthDate, ["date naissance", "date de naissance", "ne le", "تاريخ الميلاد", "تاريخ الازدياد"]),
        (SmartImportField.BirthPlace, ["lieu naissance", "lieu de naissance", "ne a", "مكان الميلاد", "مكان الازدياد"]),
        (SmartImportField.NationalIdNumber, ["nin", "numero identite", "numero d identification national", "cni",
            "رقم التعريف الوطني", "رقم بطاقة التعريف"]),
        (SmartImportField.Phone, ["telephone", "tel", "mobile", "portable", "numero de telephone", "الهاتف", "رقم الهاتف"]),
        (SmartImportField.Address, ["adresse", "domicile", "العنوان"]),
        (SmartImportField.Wilaya, ["wilaya", "الولاية"]),
        (SmartImportField.Commune, ["commune", "البلدية"]),
        (SmartImportField.LicenseCategory, ["categorie", "categorie permis", "type permis", "permis", "صنف الرخصة",
            "نوع الرخصة", "الصنف"]),
        (SmartImportField.BasePrice, ["prix", "prix de base", "tarif", "السعر"]),
        (SmartImportField.ReductionAmount, ["reduction", "remise", "التخفيض"]),
        (SmartImportField.FinalPrice, ["prix final", "net a payer", "montant total", "السعر النهائي"]),
        (SmartImportField.OpeningBalance, ["solde", "reste", "reste a payer", "الباقي", "الباقي للدفع", "المتبقي"]),
        (SmartImportField.RegistrationDate, ["date inscription", "date d inscription", "تاريخ التسجيل"]),
        (SmartImportField.Status, ["statut", "etat", "الحالة"]),
        (SmartImportField.Notes, ["notes", "observations", "remarques", "ملاحظات"]),
    ];

    private static readonly (SmartImportField Field, string Phrase)[] NormalizedPhrases = HeaderPhrases
        .SelectMany(entry => entry.Phrases.Select(phrase => (entry.Field, PaymentProofNormalization.NormalizeName(phrase))))
        .ToArray();

    /// <summary>
    /// Returns one suggestion per column, in column order. An exact header scores 0.95 and a header
    /// containing a known phrase 0.80 (the longest phrase wins); values that mostly contradict the
    /// field take 0.45 off. A field goes to its best column only; other columns and unknown headers
    /// get Ignore.
    /// </summary>
    public static IEnumerable<SmartImportColumnSuggestion> SuggestMappings(SmartImportTable table)
    {
        ArgumentNullException.ThrowIfNull(table);
        var suggestions = table.Headers.Select((header, column) =>
        {
            string[] values = table.Rows
                .Select(row => column < row.Cells.Count ? row.Cells[column]?.Trim() ?? string.Empty : string.Empty)
                .Where(value => value.Length > 0)
                .ToArray();
            string[] samples = values.Take(3).ToArray();
            string normalized = PaymentProofNormalization.NormalizeName(header ?? string.Empty);
            var match = NormalizedPhrases
                .Where(item => normalized == item.Phrase || $" {normalized} ".Contains($" {item.Phrase} ", StringComparison.Ordinal))
                .OrderByDescending(item => normalized == item.Phrase)
                .ThenByDescending(item => item.Phrase.Length)
                .FirstOrDefault();
            if (match.Phrase is null)
            {
                return new SmartImportColumnSuggestion(column, header ?? string.Empty, SmartImportField.Ignore, 0d,
                    "No known header wording.", samples);
            }

            double confidence = normalized == match.Phrase ? 0.95d : 0.80d;
            string reason = $"Header matches '{match.Phrase}'.";
            if (values.Length > 0 && values.Count(value => FitsField(match.Field, value)) * 2 < values.Length)
            {
                confidence -= 0.45d;
                reason += " Most values do not fit this field.";
            }

            return new SmartImportColumnSuggestion(column, header ?? string.Empty, match.Field, confidence, reason, samples);
        }).ToArray();

        var bestColumn = suggestions.Where(suggestion => suggestion.Field != SmartImportField.Ignore)
            .GroupBy(suggestion => suggestion.Field)
            .ToDictionary(group => group.Key, group => group.MaxBy(suggestion => suggestion.Confidence)!.ColumnIndex);
        return suggestions.Select(suggestion => suggestion.Field == SmartImportField.Ignore || bestColumn[suggestion.Field] == suggestion.ColumnIndex
            ? suggestion
            : suggestion with { Field = SmartImportField.Ignore, Confidence = 0d, Reason = $"{suggestion.Field} is already mapped to a better column." });
    }

    /// <summary>
    /// Same rule as payment proofs: digits only, with a 00213 or 213 prefix turned into a leading
    /// 0. Null gives an empty string.
    /// </summary>
    public static string NormalizePhone(string? value) => PaymentProofNormalization.NormalizePhone(value ?? string.Empty);

    /// <summary>
    /// Only fields with a recognisable value shape are checked; the rest always fit.
    /// </summary>
    private static bool FitsField(SmartImportField field, string value) => field switch
    {
        SmartImportField.Phone => NormalizePhone(value) is { Length: 9 or 10 } phone && phone[0] == '0',
        SmartImportField.NationalIdNumber => value.Count(char.IsDigit) is >= 16 and <= 18,
        SmartImportField.BirthDate or SmartImportField.RegistrationDate => DateTime.TryParse(
            PaymentProofNormalization.NormalizeDigits(value), CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.AllowWhiteSpaces, out _),
        SmartImportField.BasePrice or SmartImportField.ReductionAmount or SmartImportField.FinalPrice
            or SmartImportField.OpeningBalance => value.Any(char.IsDigit),
        SmartImportField.FirstName or SmartImportField.LastName or SmartImportField.FullName => !value.Any(char.IsDigit),
        _ => true,
    };
}
