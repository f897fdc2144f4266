/*
 * Recognises a '*'-separated civil-code QR payload and turns it into three birth-certificate field
 * suggestions, or returns null if any check fails. TryParse normalises the text, rejects control
 * characters other than CR, LF and tab, and splits it into whitespace-collapsed segments. It then
 * requires the last non-empty segment to look like a long signature-like token. Before it builds
 * the result, it checks fixed positions: numeric segments 0 to 3, birth date and time at 6 and 7,
 * a birthplace at 8 repeated at 21, Latin names at 13 and 14, and a document date and time at 16
 * and 17. The private helpers each judge one segment and share only read-only tables.
 */
using System.Globalization;
using System.Text;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>
/// Minimal non-authenticating recogniser for the Algerian electronic civil-code envelope.
/// It extracts only candidate identity fields; a staff member must review and save any candidate draft.
/// </summary>
internal static class AlgerianElectronicCivilCodeParser
{
    /// <summary>
    /// Compared with the raw length, before FormKC normalisation can change it.
    /// </summary>
    internal const int MaxPayloadCharacters = 8192;
    /// <summary>
    /// Counts every split piece, trailing empty ones included; 29 leaves room for 28 payload
    /// segments plus the signature.
    /// </summary>
    private const int MinimumSegments = 29;
    private const int MaximumSegments = 64;
    private const int MinimumSignatureCharacters = 160;
    private const int MaximumSignatureCharacters = 4096;

    private static readonly string[] DateFormats =
    [
        "yyyy/MM/dd", "yyyy-MM-dd", "yyyy.MM.dd", "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"
    ];
    private static readonly string[] TimeFormats = ["HH:mm", "H:mm", "HHmm"];
    private static readonly HashSet<string> AdministrativeNameStopWords =
        new(["ALGERIE", "ALGERIA", "REPUBLIQUE", "MINISTERE", "COMMUNE", "WILAYA",
            "NATIONAL", "NATIONALE", "ETAT", "CIVIL", "CERTIFICAT", "NAISSANCE"], StringComparer.OrdinalIgnoreCase);

    internal sealed record ElectronicCivilCodeResult(
        DocumentKind Kind,
        double KindConfidence,
        IReadOnlyList<DocumentFieldSuggestion> Fields)
    {
        /// <summary>
        /// Always false: the result carries unverified candidate values only.
        /// </summary>
        internal bool AuthenticityVerified => false;
    }

    internal static ElectronicCivilCodeResult? TryParse(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload) || payload.Length > MaxPayloadCharacters) return null;

        // FormKC folds compatibility forms, such as full-width letters and digits, into their
        // plain forms before the letter and digit tests run.
        var normalized = payload.Normalize(NormalizationForm.FormKC);
        if (normalized.Any(character => char.IsControl(character) && character is not '\r' and not '\n' and not '\t'))
            return null;

        // For example, "12*Oran  Ville*" yields "12", "Oran Ville" and "".
        var segments = normalized.Split('*').Select(NormalizeSegment).ToArray();
        if (segments.Length is < MinimumSegments or > MaximumSegments) return null;

        // Searching backwards past empty segments lets a payload that ends in '*' still find its
        // signature.
        var signatureIndex = Array.FindLastIndex(segments, static segment => segment.Length > 0);
        if (signatureIndex < 0 || !HasStrongSignatureLikeTail(segments[signatureIndex])) return null;

        var payloadSegments = segments[..signatureIndex];
        // Needed because trailing empties can put the signature early even when the total count
        // passes, which would leave indices up to 21 unreachable.
        if (payloadSegments.Length < 28 || payloadSegments.Count(static segment => segment.Length > 0) < 12)
            return null;

        // The birth date must be at least 14 years before today (UTC). The document date must fall
        // strictly after the birth date and no more than two years past today.
        var today = DateOnly.FromDateTime(DateTime.UtcNow.Date);
        if (!payloadSegments[..4].All(IsNumericAdministrativeSegment)
            || !TryParseDate(payloadSegments[6], out var birthDate)
            || birthDate.Year < 1900 || birthDate > today.AddYears(-14)
            || !TryParseTime(payloadSegments[7])
            || !IsPlausiblePlaceSegment(payloadSegments[8])
            || !payloadSegments[8].Equals(payloadSegments[21], StringComparison.OrdinalIgnoreCase)
            || !IsPlausibleLatinNameSegment(payloadSegments[13])
            || !IsPlausibleLatinNameSegment(payloadSegments[14])
            || !TryParseDate(payloadSegments[16], out var documentDate)
            || documentDate <= birthDate || documentDate > today.AddYears(2)
            || !TryParseTime(payloadSegments[17]))
        {
            return null;
        }

        var givenName = payloadSegments[13];
        var surname = payloadSegments[14];
        var birthPlace = payloadSegments[8];
        // FullName puts segment 14 before segment 13, joined by one space.
        DocumentFieldSuggestion[] fields =
        [
            new(DocumentField.FullName, surname + " " + givenName, 0.99,
                "QR civil envelope: adjacent surname-then-given-name Latin segments", true),
            new(DocumentField.BirthDate, birthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 0.99,
                "QR civil envelope: candidate birth-date segment paired with birth time", true),
            new(DocumentField.BirthPlace, birthPlace, 0.99,
                "QR civil envelope: repeated birthplace segments", true),
        ];
        return new(DocumentKind.BirthCertificate, 0.99, fields);
    }

    private static bool HasStrongSignatureLikeTail(string value)
    {
        // Over-long or short values and any whitespace fail before the counts are taken.
        if (value.Length is < MinimumSignatureCharacters or > MaximumSignatureCharacters
            || value.Any(char.IsWhiteSpace))
        {
            return false;
        }
        var letters = value.Count(static character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z');
        var digits = value.Count(char.IsDigit);
        var density = (letters + digits) / (double)value.Length;
        // Letters count ASCII only, while char.IsDigit accepts any Unicode decimal digit. A
        // 200-character value with 150 letters and 35 digits has density 185/200 = 0.925, so it
        // passes.
        return letters >= 80 && digits >= 16 && density >= .90 && value.Distinct().Count() >= 20;
    }

    private static bool IsPlausibleLatinNameSegment(string value)
    {
        // Allows Latin letters from U+00C0 to U+024F plus space, hyphen and both apostrophe forms,
        // in 2 to 40 characters.
        if (value.Length is < 2 or > 40
            || value.Any(character => !IsLatinLetter(character) && character != ' ' && character != '-'
                && character != '\'' && character != '’'))
        {
            return false;
        }
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length is >= 1 and <= 4
            && value.Count(IsLatinLetter) >= 2
            && !words.Any(word => AdministrativeNameStopWords.Contains(RemoveDiacritics(word)));
    }

    private static bool IsPlausiblePlaceSegment(string value)
    {
        if (value.Length is < 2 or > 60) return false;
        var letters = 0;
        foreach (var character in value)
        {
            // Unlike names, places may also contain Arabic letters.
            if (IsLatinLetter(character) || IsArabicLetter(character)) letters++;
            else if (character is not (' ' or '-' or '\'' or '’')) return false;
        }
        return letters >= 2;
    }

    private static bool TryParseDate(string value, out DateOnly date)
        => DateOnly.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);

    private static bool TryParseTime(string value)
        => TimeOnly.TryParseExact(value, TimeFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);

    private static bool IsNumericAdministrativeSegment(string value)
        => value.Length is >= 1 and <= 12 && value.All(char.IsDigit);

    private static string NormalizeSegment(string value)
        => string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static bool IsLatinLetter(char character)
        => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '\u00C0' and <= '\u024F';

    private static bool IsArabicLetter(char character)
        => character is >= '\u0600' and <= '\u06FF' && char.IsLetter(character);

    private static string RemoveDiacritics(string value)
    {
        // Decomposing separates accents into non-spacing marks, which are then dropped before
        // recomposing, turning "é" into "e".
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                builder.Append(character);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
