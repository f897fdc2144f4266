/*
 * Pulls passport fields out of OCR text by reading a TD3 machine-readable zone whose first line
 * carries the DZA issuer code. The text is normalized and cut into MRZ-like lines, then each line
 * that aligns as a first line is paired with one of the next three lines that aligns as a second
 * line. Fields are sliced at fixed positions, repaired for common letter-for-digit misreads,
 * checked against their check digits and scored. The first pair that yields a name, birth date or
 * document number is returned, otherwise null; the class holds no state beyond CheckWeights.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PribeVo.Core.Intelligence.Documents;

internal static class MachineReadableZoneParser
{
    /// <summary>
    /// Weights cycle by character index, so index 3 uses 7 again.
    /// </summary>
    private static readonly int[] CheckWeights = [7, 3, 1];

    public static Result? TryParse(string ocrText)
    {
        if (string.IsNullOrWhiteSpace(ocrText))
            return null;

        return TryParseTd3(ExtractCandidateLines(ocrText));
    }

    private static Result? TryParseTd3(IReadOnlyList<string> lines)
    {
        for (var first = 0; first < lines.Count; first++)
        {
            var firstLine = AlignTd3FirstLine(lines[first]);
            if (firstLine is null)
                continue;

            // The window covers the next three lines, so up to two stray lines between the pair
            // are tolerated.
            for (var second = first + 1; second < Math.Min(lines.Count, first + 4); second++)
            {
                var secondLine = AlignTd3SecondLine(lines[second]);
                if (secondLine is null)
                    continue;

                // Positions 0–4 hold the aligned P<DZA prefix; positions 5–43 are the 39-character
                // name field.
                var fullName = DecodeName(firstLine[5..44]);
                // Second-line layout: 0–8 number, 9 check, 10–12 nationality, 13–18 birth, 19
                // check, 20 sex, 21–26 expiry, 27 check, 28–41 optional data, 42 check, 43
                // composite check.
                var documentNumber = DecodeValue(secondLine[..9]);
                var nationality = DecodeValue(secondLine[10..13]);
                var birthRaw = NormalizeNumericField(secondLine[13..19]);
                var birthDate = ResolveBirthDate(birthRaw);
                var sex = DecodeSex(secondLine[20]);
                var expiryRaw = NormalizeNumericField(secondLine[21..27]);
                var expiryDate = ResolveExpiryDate(expiryRaw);
                var checks = new List<bool>(6);

                // The number and its check character are used as read, without digit repair; a
                // non-digit check character makes AddCheck return false without recording a check.
                var documentNumberOk = AddCheck(checks, secondLine[..9], secondLine[9]);
                // Birth and expiry are checked on their repaired form, so an O read in place of 0
                // still validates.
                var birthOk = AddCheck(checks, birthRaw, NormalizeCheckDigit(secondLine[19]));
                var expiryOk = AddCheck(checks, expiryRaw, NormalizeCheckDigit(secondLine[27]));
                AddCheck(checks, secondLine[28..42], NormalizeCheckDigit(secondLine[42]));
                // The composite check uses the unrepaired birth and expiry slices, so a letter
                // misread there can fail this check while the single-field checks pass.
                AddCheck(
                    checks,
                    secondLine[..10] + secondLine[13..20] + secondLine[21..43],
                    NormalizeCheckDigit(secondLine[43]));

                // Only recorded checks count, so checks.Count is below five when some check
                // characters were not digits.
                var passed = checks.Count(value => value);
                var confidence = MrzConfidence(passed, checks.Count, nationality, fullName, birthDate);
                // A pair that decodes nothing useful is skipped and the search moves to the next
                // second-line candidate.
                if (string.IsNullOrWhiteSpace(fullName) && birthDate is null && string.IsNullOrWhiteSpace(documentNumber))
                    continue;

                return new Result(
                    DocumentKind.Passport,
                    fullName,
                    documentNumber,
                    birthDate,
                    nationality,
                    sex,
                    expiryDate,
                    confidence,
                    documentNumberOk,
                    birthOk,
                    expiryOk,
                    birthDate is not null,
                    passed,
                    checks.Count,
                    "ICAO TD3 MRZ");
            }
        }

        return null;
    }

    private static IReadOnlyList<string> ExtractCandidateLines(string text)
    {
        // NFKC folds compatibility forms such as fullwidth letters to ASCII, and bracket-like
        // glyphs become the '<' filler before line splitting and filtering.
        return text
            .Normalize(NormalizationForm.FormKC)
            .Replace('«', '<')
            .Replace('‹', '<')
            .Replace('⟨', '<')
            .Replace('〈', '<')
            .Replace('|', 'I')
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(NormalizeLine)
            .Where(line => line.Length >= 24 && LooksLikeMrz(line))
            .ToArray();
    }

    private static string NormalizeLine(string value)
    {
        var builder = new StringBuilder(value.Length);
        // Uppercases and drops everything except A–Z, 0–9 and '<', so "p< dza" becomes "P<DZA".
        foreach (var character in value.ToUpperInvariant())
        {
            if (character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '<')
                builder.Append(character);
        }

        return builder.ToString();
    }

    private static bool LooksLikeMrz(string value)
    {
        if (value.Length < 24)
            return false;

        var fillerCount = value.Count(character => character == '<');
        var digitCount = value.Count(char.IsDigit);
        return fillerCount >= 2
            || digitCount >= 12
            || ((value.StartsWith('P') || value.StartsWith('I'))
                && value.Contains("DZA", StringComparison.Ordinal));
    }

    private static string? AlignTd3FirstLine(string raw)
    {
        var start = raw.IndexOf("P<DZA", StringComparison.Ordinal);
        if (start < 0)
            start = raw.IndexOf("PKDZA", StringComparison.Ordinal);
        if (start < 0)
            return null;

        var line = raw[start..];
        // The second character is forced to '<', so a PKDZA match decodes exactly like P<DZA.
        if (line.Length >= 2)
            line = line[..1] + "<" + line[2..];
        return FitLine(line, 44);
    }

    private static string? AlignTd3SecondLine(string raw)
    {
        // Nationality sits at position 10, so a DZA at index 13 means three leading noise
        // characters are dropped.
        var nationalityPosition = raw.IndexOf("DZA", StringComparison.Ordinal);
        if (nationalityPosition >= 10)
            return FitLine(raw[(nationalityPosition - 10)..], 44);

        // Without a usable DZA anchor, the line is kept only if its length is already near 44.
        return raw.Length is >= 40 and <= 48 ? FitLine(raw, 44) : null;
    }

    private static string? FitLine(string value, int requiredLength)
    {
        // Lines of 40–43 characters are padded with '<' to 44, longer ones are truncated, and
        // shorter ones are rejected.
        if (value.Length < requiredLength - 4)
            return null;
        if (value.Length > requiredLength)
            value = value[..requiredLength];
        return value.PadRight(requiredLength, '<');
    }

    private static string DecodeName(string raw)
    {
        // Splits at the first "<<" only; "SURNAME<<GIVEN<NAMES<<<" decodes to "GIVEN NAMES
        // SURNAME".
        var parts = raw.Split("<<", 2, StringSplitOptions.None);
        var surname = DecodeNamePart(parts[0]);
        var given = parts.Length > 1 ? DecodeNamePart(parts[1]) : string.Empty;
        return string.Join(' ', new[] { given, surname }.Where(value => value.Length > 0));
    }

    private static string DecodeNamePart(string value)
    {
        var tokens = value
            .Split('<', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(token => token.Length > 0)
            .ToList();

        var removedFillerToken = false;
        // Trailing tokens that look like misread filler runs are dropped before the string is
        // rebuilt.
        while (tokens.Count > 0 && IsStrongFillerArtifact(tokens[^1]))
        {
            tokens.RemoveAt(tokens.Count - 1);
            removedFillerToken = true;
        }

        // OCR commonly reads the final TD3 filler group as a tiny group of
        // capital I/K/L characters immediately after a strong artifact run.
        // Ordinary names still keep an isolated I/K/L initial.
        if (removedFillerToken)
        {
            // The loop keeps at least one token, so a name is never emptied by this step.
            while (tokens.Count > 1 && IsShortFillerArtifact(tokens[^1]))
                tokens.RemoveAt(tokens.Count - 1);
        }

        return string.Join(' ', tokens);
    }

    private static bool IsStrongFillerArtifact(string token)
    {
        if (Regex.IsMatch(token, "L{4,}", RegexOptions.CultureInvariant))
            return true;

        // Seven or more characters with at most one outside I/K/L, e.g. "IKLKIKLA", count as
        // filler noise.
        return token.Length >= 7 && token.Count(character => character is 'I' or 'K' or 'L') >= token.Length - 1;
    }

    private static bool IsShortFillerArtifact(string token)
    {
        return token.Length <= 2 && token.All(character => character is 'I' or 'K' or 'L');
    }

    /// <summary>
    /// Only leading and trailing fillers are trimmed; inner '&lt;' characters remain.
    /// </summary>
    private static string DecodeValue(string value) => value.Trim('<', ' ');

    private static string DecodeSex(char value) =>
        value switch
        {
            'M' or 'm' => "M",
            'F' or 'f' => "F",
            '<' or 'X' or 'x' => "X",
            _ => string.Empty,
        };

    private static string NormalizeNumericField(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Only letters commonly confused with digits are mapped, so "8SO1O2" becomes "850102";
            // other characters pass through and are rejected later by the date parsers.
            builder.Append(
                character switch
                {
                    'O' or 'D' or 'Q' => '0',
                    'I' or 'L' => '1',
                    'Z' => '2',
                    'S' => '5',
                    'G' => '6',
                    'B' => '8',
                    _ => character,
                });
        }

        return builder.ToString();
    }

    private static char NormalizeCheckDigit(char value) =>
        NormalizeNumericField(value.ToString())[0];

    private static bool AddCheck(ICollection<bool> checks, string value, char checkDigit)
    {
        // Returning before Add leaves the field out of AvailableCheckDigits instead of counting it
        // as failed.
        if (!char.IsDigit(checkDigit))
            return false;
        var ok = ComputeCheckDigit(value) == checkDigit - '0';
        checks.Add(ok);
        return ok;
    }

    /// <summary>
    /// Example: "520727" gives 35+6+0+49+6+7 = 103, so the check digit is 3.
    /// </summary>
    private static int ComputeCheckDigit(string value)
    {
        var sum = 0;
        for (var index = 0; index < value.Length; index++)
            sum += CharacterValue(value[index]) * CheckWeights[index % CheckWeights.Length];
        return sum % 10;
    }

    /// <summary>
    /// Letters map A=10 through Z=35; '&lt;' and any other character count as 0.
    /// </summary>
    private static int CharacterValue(char value) =>
        value switch
        {
            >= 'A' and <= 'Z' => value - 'A' + 10,
            >= '0' and <= '9' => value - '0',
            '<' => 0,
            _ => 0,
        };

    private static DateTime? ResolveBirthDate(string value)
    {
        if (value.Length != 6 || value.Any(character => !char.IsDigit(character)))
            return null;
        if (!int.TryParse(value[..2], System.Globalization.CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(value[2..4], System.Globalization.CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(value[4..], System.Globalization.CultureInfo.InvariantCulture, out var day))
        {
            return null;
        }

        var today = DateTime.Today;
        // 20YY is tried first, and 19YY is used when that year or date lies after today; for YY=85
        // the 20YY year is ahead of the current year, so 1985 is returned.
        foreach (var century in new[] { 2000 + year, 1900 + year })
        {
            if (century > today.Year)
                continue;
            try
            {
                // An impossible month or day throws; the catch moves on to the next century, and a
                // date invalid in both gives null.
                var candidate = new DateTime(century, month, day);
                if (candidate <= today)
                    return candidate;
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        return null;
    }

    private static DateTime? ResolveExpiryDate(string value)
    {
        if (value.Length != 6 || value.Any(character => !char.IsDigit(character)))
            return null;
        if (!int.TryParse(value[..2], System.Globalization.CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(value[2..4], System.Globalization.CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(value[4..], System.Globalization.CultureInfo.InvariantCulture, out var day))
        {
            return null;
        }

        try
        {
            // Expiry always resolves to 20YY, with no past or future test.
            return new DateTime(2000 + year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static double MrzConfidence(
        int passedChecks,
        int availableChecks,
        string nationality,
        string fullName,
        DateTime? birthDate)
    {
        // Base 0.70, plus up to 0.20 by pass ratio, 0.04 for DZA, 0.025 for a name and 0.015 for a
        // birth date. Four of five checks, DZA and a name with no birth date give 0.925, and the
        // 0.98 cap is reached only when every part is present.
        var value = 0.70;
        if (availableChecks > 0)
            value += 0.20 * passedChecks / availableChecks;
        if (string.Equals(nationality, "DZA", StringComparison.Ordinal))
            value += 0.04;
        if (!string.IsNullOrWhiteSpace(fullName))
            value += 0.025;
        if (birthDate is not null)
            value += 0.015;

        return Math.Round(Math.Clamp(value, 0.0, 0.98), 3);
    }

    internal sealed record Result(
        DocumentKind Kind,
        string FullName,
        string DocumentNumber,
        DateTime? BirthDate,
        string Nationality,
        string Sex,
        DateTime? ExpiryDate,
        double Confidence,
        bool DocumentNumberCheckPassed,
        bool BirthDateCheckPassed,
        bool ExpiryDateCheckPassed,
        bool BirthYearInferred,
        int PassedCheckDigits,
        int AvailableCheckDigits,
        string Format)
    {
        /// <summary>
        /// No warning is raised when no check digit could be recorded at all.
        /// </summary>
        public bool HasCheckDigitWarning =>
            AvailableCheckDigits > 0 && PassedCheckDigits < AvailableCheckDigits;
    }
}
