/*
 * Analyze gathers field suggestions into one list through AddMissing, which adds a field only
 * while it has no non-blank value, so the order of calls decides which source wins: civil code
 * fields, then machine-readable zone fields, then labelled lines. Labelled lines are read before
 * the zone is merged because they also serve to check the zone for disagreement. The document kind
 * comes from the first source that names one, with phrase counting on the folded text as the
 * fallback. MergeReviewOnlySpatialSuggestions applies the same first-value rule to suggestions
 * found later by position.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PribeVo.Core.PaymentIntelligence;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>
/// Reads the document kind and candidate field suggestions from local OCR output: the electronic
/// civil code of a QR payload first, then a passport machine-readable zone, then labelled French
/// and Arabic text lines. Nothing here verifies authenticity; every value is a suggestion to review.
/// </summary>
public static class AlgerianDocumentIntelligence
{
    /// <summary>
    /// MergeReviewOnlySpatialSuggestions removes NoFieldWarning by comparing its text, so each
    /// message also serves as its own identifier.
    /// </summary>
    public const string ReviewWarning = "Values were extracted locally and must be reviewed before saving.";
    public const string AuthenticityWarning = "PribeVo does not verify document authenticity.";
    public const string NoFieldWarning = "No supported field could be extracted confidently.";
    public const string NoTextWarning = "No readable text was available. Review the image quality and enter values manually.";
    public const string LowConfidenceWarning = "The OCR confidence is low. Retake the photo straight-on with sharper light.";
    public const string CheckDigitWarning = "The machine-readable zone was found, but one or more OCR check digits did not match.";
    public const string ZoneDisagreementWarning = "The visual zone and machine-readable zone disagree. Review the highlighted identity fields.";
    public const string InferredBirthYearWarning = "The birth year was inferred from the passport MRZ. Confirm it against the printed date.";

    /// <summary>
    /// A value whose MRZ check digit failed keeps this confidence: below the 0.75 the candidate
    /// matcher trusts and in the low review band.
    /// </summary>
    private const double UntrustedCheckConfidence = 0.4;
    /// <summary>
    /// Below this mean OCR confidence, Analyze adds LowConfidenceWarning, but only when some text
    /// was read.
    /// </summary>
    private const double LowOcrConfidence = 0.6;

    /// <summary>
    /// The first kind with the most phrases found in the folded text wins.
    /// </summary>
    private static readonly (DocumentKind Kind, string[] Phrases)[] KindPhrases =
    [
        (DocumentKind.NationalIdentityCard, ["carte nationale d'identité", "carte d'identité", "بطاقة التعريف الوطنية", "بطاقة التعريف"]),
        (DocumentKind.Passport, ["passeport", "passport", "جواز السفر"]),
        (DocumentKind.BirthCertificate, ["acte de naissance", "عقد الميلاد", "شهادة الميلاد", "شهادة ميلاد"]),
        (DocumentKind.ResidenceCertificate, ["certificat de résidence", "شهادة الإقامة", "شهادة السكن"]),
        (DocumentKind.MedicalCertificate, ["certificat médical", "شهادة طبية"]),
        (DocumentKind.BloodTypeCard, ["groupe sanguin", "carte de groupage", "فصيلة الدم", "الزمرة الدموية"]),
        (DocumentKind.PaymentProof, ["reçu", "baridimob", "versement", "وصل"]),
    ];

    /// <summary>
    /// NamePart 1 is a surname and 2 given names; both are joined into FullName, surname first. Labels
    /// are compared on letters and digits only, longest first, so "Nom et prénom" wins over "Nom".
    /// </summary>
    private static readonly (DocumentField Field, int NamePart, string Key)[] Labels = new (DocumentField Field, int NamePart, string[] Phrases)[]
    {
        (DocumentField.FullName, 0, ["nom et prénom", "nom et prénoms", "nom complet", "الاسم واللقب", "اللقب والاسم"]),
        (DocumentField.FullName, 1, ["nom", "nom de famille", "اللقب"]),
        (DocumentField.FullName, 2, ["prénom", "prénoms", "الاسم"]),
        (DocumentField.BirthDate, 0, ["date de naissance", "né le", "née le", "né(e) le", "تاريخ الميلاد", "تاريخ الازدياد"]),
        (DocumentField.BirthPlace, 0, ["lieu de naissance", "né à", "née à", "né(e) à", "commune de naissance", "مكان الميلاد", "مكان الازدياد"]),
        (DocumentField.NationalIdNumber, 0, ["nin", "numéro d'identification nationale", "numéro d'identification national", "رقم التعريف الوطني"]),
        (DocumentField.DocumentNumber, 0, ["numéro de la carte", "n° de la carte", "numéro du passeport", "n° du passeport", "رقم البطاقة", "رقم جواز السفر"]),
        (DocumentField.Address, 0, ["adresse", "domicile", "العنوان"]),
        (DocumentField.Wilaya, 0, ["wilaya", "الولاية"]),
        (DocumentField.Commune, 0, ["commune", "البلدية"]),
        (DocumentField.Nationality, 0, ["nationalité", "الجنسية"]),
        (DocumentField.Sex, 0, ["sexe", "الجنس"]),
        (DocumentField.IssueDate, 0, ["date de délivrance", "délivré le", "délivrée le", "تاريخ الإصدار"]),
        (DocumentField.ExpiryDate, 0, ["date d'expiration", "valable jusqu'au", "تاريخ الانتهاء", "تاريخ انتهاء الصلاحية"]),
        (DocumentField.IssuingAuthority, 0, ["autorité de délivrance", "délivré par", "délivrée par", "سلطة الإصدار"]),
    }.SelectMany(label => label.Phrases.Select(phrase => (label.Field, label.NamePart, Key: LettersAndDigits(phrase))))
        .OrderByDescending(label => label.Key.Length)
        .ToArray();

    /// <summary>
    /// Accepts a day, a month and a 19xx or 20xx year separated by '.', '/' or '-', with spaces
    /// allowed around the separators, e.g. '05 / 03 / 1999'. The lookarounds stop a match inside a
    /// longer run of digits.
    /// </summary>
    private static readonly Regex DayFirstDate = new(
        @"(?<!\d)(?<d>\d{1,2})\s*[./\-]\s*(?<m>\d{1,2})\s*[./\-]\s*(?<y>(?:19|20)\d{2})(?!\d)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Year-first fallback, with no spaces allowed, e.g. '1999-03-05'.
    /// </summary>
    private static readonly Regex YearFirstDate = new(
        @"(?<!\d)(?<y>(?:19|20)\d{2})[./\-](?<m>\d{1,2})[./\-](?<d>\d{1,2})(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Upper-cases, drops accents, Arabic diacritics and the tatweel, folds ى to ي and ة to ه, and
    /// turns each run of other characters into one space, so words stay apart. Null gives "".
    /// </summary>
    public static string FoldForComparison(string? value) =>
        PaymentProofNormalization.NormalizeName(value ?? string.Empty).Replace('ى', 'ي').Replace('ة', 'ه');

    /// <summary>
    /// Scans the text and every text block as one set of sources, with null entries read as empty;
    /// machine-readable blocks are tried only as civil code payloads. Null text is accepted, but
    /// null block lists throw. The returned warnings always start with the review and authenticity
    /// notes.
    /// </summary>
    public static DocumentAnalysisResult Analyze(
        string text,
        double meanConfidence,
        IEnumerable<string> textBlocks,
        IEnumerable<string> machineReadableBlocks)
    {
        ArgumentNullException.ThrowIfNull(textBlocks);
        ArgumentNullException.ThrowIfNull(machineReadableBlocks);
        // The text comes first, so its lines are read before block lines and its labels win when
        // both carry a field.
        string[] sources = new[] { text ?? string.Empty }.Concat(textBlocks.Select(block => block ?? string.Empty)).ToArray();
        var warnings = new List<string> { ReviewWarning, AuthenticityWarning };
        var fields = new List<DocumentFieldSuggestion>();
        var kind = DocumentKind.Unknown;
        double kindConfidence = 0;

        // FirstOrDefault stops at the first block that parses, so later blocks are not parsed at
        // all.
        var civil = machineReadableBlocks.Select(block => AlgerianElectronicCivilCodeParser.TryParse(block ?? string.Empty))
            .FirstOrDefault(result => result is not null);
        if (civil is not null)
        {
            (kind, kindConfidence) = (civil.Kind, civil.KindConfidence);
            fields.AddRange(civil.Fields);
        }

        // Labelled confidence grows from 0.5 to 0.9 with the mean OCR confidence, which is clamped
        // to 0..1 first: a mean of 0.75 gives 0.8, and a mean of 1.3 gives 0.9.
        var labelled = ReadLabelledFields(sources, Math.Round(0.5 + 0.4 * Math.Clamp(meanConfidence, 0, 1), 3));
        // The zone is searched in the text sources, not in the machine-readable blocks; the first
        // source that parses wins.
        var mrz = sources.Select(MachineReadableZoneParser.TryParse).FirstOrDefault(result => result is not null);
        if (mrz is not null)
        {
            if (kind == DocumentKind.Unknown) (kind, kindConfidence) = (mrz.Kind, mrz.Confidence);
            // A date or document number whose check digit failed drops to
            // UntrustedCheckConfidence; name, nationality and sex are added at the zone's
            // confidence without a check flag.
            double Checked(bool passed) => passed ? mrz.Confidence : UntrustedCheckConfidence;
            // Fields the civil code already filled keep their values, since AddMissing skips them.
            AddMissing(fields, DocumentField.FullName, mrz.FullName, mrz.Confidence, mrz.Format);
            AddMissing(fields, DocumentField.BirthDate, IsoDate(mrz.BirthDate), Checked(mrz.BirthDateCheckPassed), mrz.Format);
            AddMissing(fields, DocumentField.DocumentNumber, mrz.DocumentNumber, Checked(mrz.DocumentNumberCheckPassed), mrz.Format);
            AddMissing(fields, DocumentField.Nationality, mrz.Nationality, mrz.Confidence, mrz.Format);
            AddMissing(fields, DocumentField.Sex, mrz.Sex, mrz.Confidence, mrz.Format);
            AddMissing(fields, DocumentField.ExpiryDate, IsoDate(mrz.ExpiryDate), Checked(mrz.ExpiryDateCheckPassed), mrz.Format);
            if (mrz.HasCheckDigitWarning) warnings.Add(CheckDigitWarning);
            if (mrz.BirthYearInferred) warnings.Add(InferredBirthYearWarning);
            // Dates must match exactly as ISO text. Names agree when they share any folded word,
            // so 'BENALI AHMED' and 'Ahmed Benali' agree. A blank value on either side counts as
            // no disagreement.
            if (Disagrees(labelled, DocumentField.BirthDate, IsoDate(mrz.BirthDate), (left, right) => left == right)
                || Disagrees(labelled, DocumentField.FullName, mrz.FullName,
                    (left, right) => FoldForComparison(left).Split(' ').Intersect(FoldForComparison(right).Split(' ')).Any()))
            {
                warnings.Add(ZoneDisagreementWarning);
            }
        }

        // Labelled values go last and only fill the fields that the civil code and the zone left
        // empty.
        foreach (var suggestion in labelled) AddMissing(fields, suggestion.Field, suggestion.Value, suggestion.Confidence, suggestion.Evidence);

        if (kind == DocumentKind.Unknown)
        {
            // Padding with spaces on both sides, here and around each phrase, makes Contains match
            // whole words only.
            string folded = " " + string.Join(" ", sources.Select(FoldForComparison)) + " ";
            var best = KindPhrases
                .Select(entry => (entry.Kind, Count: entry.Phrases.Count(phrase => folded.Contains(" " + FoldForComparison(phrase) + " ", StringComparison.Ordinal))))
                .MaxBy(entry => entry.Count);
            // One phrase found gives 0.75, two give 0.9, and more stay capped at 0.9; with no
            // phrase found the kind stays Unknown at confidence 0.
            if (best.Count > 0) (kind, kindConfidence) = (best.Kind, Math.Min(0.9, 0.6 + 0.15 * best.Count));
        }

        bool hasText = sources.Any(source => !string.IsNullOrWhiteSpace(source));
        // A civil code parse counts as content, so blank text alone does not add NoTextWarning in
        // that case; the low-confidence warning needs some text.
        if (!hasText && civil is null) warnings.Add(NoTextWarning);
        else if (hasText && meanConfidence < LowOcrConfidence) warnings.Add(LowConfidenceWarning);
        if (fields.Count == 0) warnings.Add(NoFieldWarning);
        return new DocumentAnalysisResult(kind, kindConfidence, fields, warnings);
    }

    /// <summary>
    /// Adds the spatial suggestions only for fields the analysis has no value for, each marked for
    /// review; existing values are never replaced.
    /// </summary>
    public static DocumentAnalysisResult MergeReviewOnlySpatialSuggestions(
        DocumentAnalysisResult result,
        IReadOnlyList<DocumentFieldSuggestion> spatialSuggestions)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(spatialSuggestions);
        var fields = result.Fields.ToList();
        foreach (var suggestion in spatialSuggestions)
            AddMissing(fields, suggestion.Field, suggestion.Value, suggestion.Confidence, suggestion.Evidence);
        // With nothing added, the same result instance comes back; otherwise NoFieldWarning no
        // longer holds and is dropped.
        return fields.Count == result.Fields.Count
            ? result
            : result with { Fields = fields, Warnings = result.Warnings.Where(warning => warning != NoFieldWarning).ToArray() };
    }

    /// <summary>
    /// A line counts when it starts with a label followed by a non-letter; its value is the rest of
    /// the line. The first readable value of each field wins.
    /// </summary>
    private static List<DocumentFieldSuggestion> ReadLabelledFields(IEnumerable<string> sources, double confidence)
    {
        var found = new List<DocumentFieldSuggestion>();
        var nameParts = new string?[3];
        // Lines are split on '\n' and trimmed, which also removes a trailing '\r'. Distinct keeps
        // text repeated across sources from being read twice.
        var lines = sources.SelectMany(source => source.Split('\n')).Select(line => line.Trim()).Where(line => line.Length > 0).Distinct();
        foreach (string line in lines)
        {
            // Labels are sorted longest key first, so the first label that matches a line is its
            // most specific one.
            foreach (var label in Labels)
            {
                int end = LabelEnd(line, label.Key);
                if (end < 0) continue;
                // The separators between label and value are trimmed, including the Arabic comma.
                string? value = CleanValue(label.Field, line[end..].Trim(' ', '\t', ':', '-', '.', '/', '|', '،'));
                // An unreadable value stops the line without trying shorter labels. For example,
                // 'Nom et prénom :' with nothing after it must not fall back to 'Nom' and read 'et
                // prénom' as a surname.
                if (value is null) break;
                if (label.Field == DocumentField.FullName) nameParts[label.NamePart] ??= value;
                else AddMissing(found, label.Field, value, confidence, "Labelled text line");
                break;
            }
        }

        // A labelled full name wins. Otherwise the surname and given names are joined, e.g.
        // 'BENALI' and 'Ahmed' give 'BENALI Ahmed', and one part alone is used as it is after
        // Trim.
        string? fullName = nameParts[0] ?? (nameParts[1] is null && nameParts[2] is null ? null : $"{nameParts[1]} {nameParts[2]}".Trim());
        AddMissing(found, DocumentField.FullName, fullName, confidence, "Labelled text line");
        return found;
    }

    /// <summary>
    /// Returns where the value starts, or -1 when the line does not begin with the label's letters
    /// and digits as a whole word.
    /// </summary>
    private static int LabelEnd(string line, string key)
    {
        // Each line character is folded on its own, and characters that fold to nothing, such as
        // spaces and punctuation, are skipped while the key is matched. Example: the key
        // 'NOMDEFAMILLE' against 'Nom de famille: Benali' returns 14, the index of ':'. Against
        // 'Nomade', the key 'NOM' is followed by a letter, which gives -1.
        int matched = 0;
        for (int index = 0; index < line.Length; index++)
        {
            string folded = LettersAndDigits(line[index].ToString());
            if (matched == key.Length)
                return folded.Length == 0 ? index : -1;
            if (folded.Length == 0) continue;
            if (string.CompareOrdinal(key, matched, folded, 0, folded.Length) != 0) return -1;
            matched += folded.Length;
        }

        // A line that is only the label returns its length, which leaves an empty value.
        return matched == key.Length ? line.Length : -1;
    }

    /// <summary>
    /// Returns the value in its stored form, or null when it does not look like the field. Dates,
    /// numbers and the digit test use the NormalizeDigits form, while names keep the raw text.
    /// </summary>
    private static string? CleanValue(DocumentField field, string value)
    {
        string digits = PaymentProofNormalization.NormalizeDigits(value);
        switch (field)
        {
            case DocumentField.BirthDate or DocumentField.IssueDate or DocumentField.ExpiryDate:
                var match = DayFirstDate.Match(digits) is { Success: true } dayFirst ? dayFirst : YearFirstDate.Match(digits);
                // Rebuilding the date as yyyy-MM-dd with padded parts lets TryParseExact reject
                // impossible dates: '5/3/1999' becomes '1999-03-05', while '31/02/2001' gives
                // null.
                return match.Success && DateTime.TryParseExact(
                    $"{match.Groups["y"].Value}-{match.Groups["m"].Value.PadLeft(2, '0')}-{match.Groups["d"].Value.PadLeft(2, '0')}",
                    "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? IsoDate(date)
                    : null;
            case DocumentField.NationalIdNumber:
                // Only ASCII digits are kept, so spaces or dashes inside the number do not matter;
                // 16 to 18 digits are accepted.
                string nin = new(digits.Where(char.IsAsciiDigit).ToArray());
                return nin.Length is >= 16 and <= 18 ? nin : null;
            case DocumentField.DocumentNumber:
                string number = new(digits.Where(char.IsAsciiLetterOrDigit).ToArray());
                return number.Length is >= 5 and <= 20 ? number.ToUpperInvariant() : null;
            case DocumentField.FullName or DocumentField.BirthPlace or DocumentField.Nationality:
                // Names, places and nationality need two letters and no digit at all.
                return value.Count(char.IsLetter) >= 2 && !digits.Any(char.IsDigit) ? value : null;
            default:
                // Any other field, such as sex or address, needs one letter.
                return value.Count(char.IsLetter) >= 1 ? value : null;
        }
    }

    private static bool Disagrees(
        IEnumerable<DocumentFieldSuggestion> labelled,
        DocumentField field,
        string? mrzValue,
        Func<string, string, bool> agrees)
    {
        // Only the first labelled suggestion for the field is compared.
        string? visual = labelled.FirstOrDefault(suggestion => suggestion.Field == field)?.Value;
        return !string.IsNullOrWhiteSpace(visual) && !string.IsNullOrWhiteSpace(mrzValue) && !agrees(visual, mrzValue);
    }

    private static void AddMissing(List<DocumentFieldSuggestion> fields, DocumentField field, string? value, double confidence, string evidence)
    {
        // A field counts as present only with a non-blank value, so a blank entry does not block a
        // later one; values are stored trimmed.
        if (!string.IsNullOrWhiteSpace(value) && fields.All(existing => existing.Field != field || string.IsNullOrWhiteSpace(existing.Value)))
            fields.Add(new DocumentFieldSuggestion(field, value.Trim(), confidence, evidence));
    }

    /// <summary>
    /// A null date gives null, which AddMissing then skips.
    /// </summary>
    private static string? IsoDate(DateTime? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Label keys and each line character go through this same fold, so both sides of LabelEnd
    /// compare alike.
    /// </summary>
    private static string LettersAndDigits(string value) => FoldForComparison(value).Replace(" ", string.Empty, StringComparison.Ordinal);
}
