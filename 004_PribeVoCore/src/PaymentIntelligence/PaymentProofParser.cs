/*
 * Turns OCR text from a payment proof into structured facts: amount, payment time, method,
 * transaction reference, candidate registration number, phone and name, plus a confidence score
 * and warnings. PaymentProofNormalization holds the shared cleanup rules for hashes, digits,
 * references, phones and names; the parser uses them, and they are public. Parse checks the file
 * hash first, then truncates and normalizes the text, then runs each extractor on that same
 * string. Amounts and dates are chosen among several regex matches by a context score, while the
 * other fields take the first match that passes. Warnings and the score depend only on which
 * fields came out empty.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeVo.Core.PaymentIntelligence;

public static class PaymentProofNormalization
{
    /// <summary>
    /// Trims and uppercases the value, then requires exactly 64 characters in 0-9 or A-F; null
    /// becomes empty and so fails. Lowercase input passes because uppercasing happens before IsHex.
    /// </summary>
    public static string NormalizeSha256(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized.Length != 64 || normalized.Any(character => !IsHex(character)))
        {
            throw new FormatException("A payment-proof SHA-256 value must contain exactly 64 hexadecimal characters.");
        }

        return normalized;
    }

    /// <summary>
    /// Wraps NormalizeSha256 and turns its FormatException into false with an empty output.
    /// </summary>
    public static bool TryNormalizeSha256(string value, out string normalized)
    {
        try
        {
            normalized = NormalizeSha256(value);
            return true;
        }
        catch (FormatException)
        {
            normalized = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased, after converting Arabic-Indic digits and applying
    /// NFKC, so 'ref 12-ab/3' becomes 'REF12AB3'. Null or whitespace gives empty.
    /// </summary>
    public static string NormalizeReference(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = NormalizeDigits(value).Normalize(NormalizationForm.FormKC);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToUpperInvariant(character));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Registration numbers follow the reference rule, so 'AB-2024-X1' and 'ab 2024 x1' both become
    /// 'AB2024X1'.
    /// </summary>
    public static string NormalizeRegistrationNumber(string value) => NormalizeReference(value);

    /// <summary>
    /// Keeps digits only, then rewrites an international prefix as a leading zero: '+213 555 12 34
    /// 56' gives '213555123456' and then '0555123456'. The length checks leave a bare '213'
    /// unchanged, and no other length rule applies.
    /// </summary>
    public static string NormalizePhone(string value)
    {
        var digits = new string(NormalizeDigits(value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00213", StringComparison.Ordinal) && digits.Length > 5)
        {
            digits = "0" + digits[5..];
        }
        else if (digits.StartsWith("213", StringComparison.Ordinal) && digits.Length > 3)
        {
            digits = "0" + digits[3..];
        }

        return digits;
    }

    /// <summary>
    /// Decomposes to NFD and drops combining marks and the Arabic tatweel (U+0640), so accents
    /// disappear; each run of other non-alphanumeric characters becomes one space between words.
    /// Example: ' café-au lait ' becomes 'CAFE AU LAIT'.
    /// </summary>
    public static string NormalizeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var decomposed = NormalizeDigits(value).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var separatorPending = false;

        foreach (var character in decomposed)
        {
            // Marks are dropped before the separator test, so a mark never splits a word into two.
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark
                || character == '\u0640')
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                // The builder length check stops a leading separator from producing a leading
                // space; a trailing separator only sets the flag and adds nothing.
                if (separatorPending && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(char.ToUpperInvariant(character));
                separatorPending = false;
            }
            else
            {
                separatorPending = true;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Maps Arabic-Indic (U+0660 to U+0669) and Extended Arabic-Indic (U+06F0 to U+06F9) digits to
    /// ASCII one for one and keeps every other character, so the length does not change; null or
    /// empty gives empty.
    /// </summary>
    public static string NormalizeDigits(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(character switch
            {
                '٠' or '۰' => '0',
                '١' or '۱' => '1',
                '٢' or '۲' => '2',
                '٣' or '۳' => '3',
                '٤' or '۴' => '4',
                '٥' or '۵' => '5',
                '٦' or '۶' => '6',
                '٧' or '۷' => '7',
                '٨' or '۸' => '8',
                '٩' or '۹' => '9',
                _ => character
            });
        }

        return builder.ToString();
    }

    /// <summary>
    /// Accepts uppercase hex only, so it depends on NormalizeSha256 uppercasing first.
    /// </summary>
    private static bool IsHex(char character)
        => character is >= '0' and <= '9' or >= 'A' and <= 'F';
}

public sealed class PaymentProofParser
{
    public const string Version = "payment-proof-parser/1";
    /// <summary>
    /// Every regex in this class, including the one inside ExtractTransactionReference, uses this
    /// two-second limit, so text that is too costly to match raises RegexMatchTimeoutException
    /// instead of hanging.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Matches a number followed by a currency marker (DZD, DA or Arabic dinar forms). Between its
    /// first and last digit the value may contain spaces, tabs, non-breaking spaces, dots, commas
    /// and apostrophes, 26 characters at most, and the digit lookarounds keep it from starting or
    /// ending inside a longer digit run.
    /// </summary>
    private static readonly Regex CurrencyAmountRegex = CreateRegex(
        "(?<value>(?<!\\d)(?:\\d[\\d \\t\\u00A0.,'’]{0,24}\\d|\\d)(?!\\d))\\s*(?:DZD|DA\\b|د\\s*\\.?\\s*ج|دينار(?:\\s+جزائري)?)");

    /// <summary>
    /// Matches a number after an amount label in French, English or Arabic, with an optional ':',
    /// '#' or '-' between them; the value has the same shape as in CurrencyAmountRegex but no
    /// lookarounds.
    /// </summary>
    private static readonly Regex LabelledAmountRegex = CreateRegex(
        "(?:montant(?:\\s+(?:pay[eé]|vers[eé]|transf[eé]r[eé]))?|amount|total\\s+pay[eé]|المبلغ|القيمة)\\s*[:#\\-]?\\s*(?<value>(?:\\d[\\d \\t\\u00A0.,'’]{0,24}\\d|\\d))");

    /// <summary>
    /// Year-first dates in the 2000s with '.', '/' or '-' separators, optionally followed by hh:mm
    /// after a space, 'T' or a comma; seconds may be present but are not captured.
    /// </summary>
    private static readonly Regex IsoDateRegex = CreateRegex(
        "(?<!\\d)(?<year>20\\d{2})[./\\-](?<month>0?[1-9]|1[0-2])[./\\-](?<day>0?[1-9]|[12]\\d|3[01])(?:[ T،,]+(?<hour>[01]?\\d|2[0-3]):(?<minute>[0-5]\\d)(?::[0-5]\\d)?)?(?!\\d)");

    /// <summary>
    /// Day-first dates with a two- or four-digit year. The ranges only bound each field alone, so
    /// '31.02.2024' still matches and ParseDate rejects it later.
    /// </summary>
    private static readonly Regex LocalDateRegex = CreateRegex(
        "(?<!\\d)(?<day>0?[1-9]|[12]\\d|3[01])[./\\-](?<month>0?[1-9]|1[0-2])[./\\-](?<year>\\d{2}|20\\d{2})(?:[ T،,]+(?<hour>[01]?\\d|2[0-3]):(?<minute>[0-5]\\d)(?::[0-5]\\d)?)?(?!\\d)");

    /// <summary>
    /// Captures a token of 6 to 48 characters after a reference label. IgnoreCase lets [A-Z0-9]
    /// match lowercase too, which is why Parse uppercases the result.
    /// </summary>
    private static readonly Regex TransactionReferenceRegex = CreateRegex(
        "(?:transaction\\s*(?:id|n[°o])?|r[eé]f[eé]rence(?:\\s+(?:transaction|op[eé]ration))?|ref\\.?|n[°o]\\s*(?:op[eé]ration|transaction)|num[eé]ro\\s+d['’]op[eé]ration|رقم\\s*(?:العملية|المعاملة|التحويل)|مرجع(?:\\s*العملية)?)\\s*[:#\\-]?\\s*(?<value>[A-Z0-9][A-Z0-9/_\\-]{5,47})");

    /// <summary>
    /// Matches a labelled registration such as 'Dossier: AB-2024-X1F'; each separator may be a
    /// space, a hyphen or nothing.
    /// </summary>
    private static readonly Regex LabelledRegistrationRegex = CreateRegex(
        "(?:dossier|matricule|candidat(?:e)?\\s*(?:id|n[°o])?|رقم\\s*الملف|ملف)\\s*[:#\\-]?\\s*(?<value>[A-Z]{1,4}[\\s\\-]?\\d{4}[\\s\\-]?[A-Z0-9]{3,12})");

    /// <summary>
    /// Fallback for an unlabelled registration: hyphens are required, and it may not start or end
    /// inside another alphanumeric run.
    /// </summary>
    private static readonly Regex RegistrationRegex = CreateRegex(
        "(?<![A-Z0-9])(?<value>[A-Z]{1,4}-\\d{4}-[A-Z0-9]{3,12})(?![A-Z0-9])");

    /// <summary>
    /// Mobile-style numbers: a 213, +213, 00213 or 0 prefix, then 5, 6 or 7 and eight more digits,
    /// each optionally preceded by one space, dot or hyphen.
    /// </summary>
    private static readonly Regex PhoneRegex = CreateRegex(
        "(?<!\\d)(?<value>(?:\\+?213|00213|0)[\\s.\\-]?[5-7](?:[\\s.\\-]?\\d){8})(?!\\d)");

    /// <summary>
    /// A ':', '#' or '-' after the label is required; the value takes 3 to 80 characters up to the
    /// end of the line, and ExtractCandidateName checks what it gets.
    /// </summary>
    private static readonly Regex LabelledNameRegex = CreateRegex(
        "(?:nom(?:\\s+(?:et\\s+pr[eé]nom|du\\s+candidat))?|client|candidat(?:e)?|الاسم(?:\\s+واللقب)?|صاحب\\s+الحساب)\\s*[:#\\-]\\s*(?<value>[^\\r\\n]{3,80})");

    /// <summary>
    /// Longest text that is scanned; longer input is cut and flagged.
    /// </summary>
    private const int MaximumTextLength = 100_000;

    /// <summary>
    /// Throws ArgumentNullException for null text and FormatException for a malformed hash before
    /// any extraction. Score example: amount 25 + date 15 + reference 20 + phone 10 + known method
    /// 10 = 80; all seven fields together add up to 110, which Math.Min caps at 100.
    /// </summary>
    public PaymentProofFacts Parse(string extractedText, string fileSha256)
    {
        ArgumentNullException.ThrowIfNull(extractedText);
        var normalizedSha256 = PaymentProofNormalization.NormalizeSha256(fileSha256);
        var warnings = new List<string>();
        var text = NormalizeText(extractedText, warnings);

        var amount = ExtractAmount(text);
        var paidAt = ExtractPaidAt(text);
        var method = DetectPaymentMethod(text);
        var reference = ExtractTransactionReference(text);
        // A labelled registration wins over the bare pattern, and only the first match of either
        // is used.
        var registration = ExtractGroup(LabelledRegistrationRegex, text, "value");
        if (string.IsNullOrWhiteSpace(registration))
        {
            registration = ExtractGroup(RegistrationRegex, text, "value");
        }

        // Only the first phone-shaped match is used; it is rewritten to the 0-prefixed form, and
        // no match gives empty.
        var phone = PaymentProofNormalization.NormalizePhone(ExtractGroup(PhoneRegex, text, "value"));
        var name = ExtractCandidateName(text);

        // Paid time and method get no warning; they only change the score.
        if (amount is null) warnings.Add("missing_amount");
        if (reference.Length == 0) warnings.Add("missing_transaction_reference");
        // Identity counts as missing only when registration, phone and name are all empty.
        if (registration.Length == 0 && phone.Length == 0 && name.Length == 0)
        {
            warnings.Add("missing_candidate_identity");
        }

        var score = 0;
        if (amount is not null) score += 25;
        if (paidAt is not null) score += 15;
        if (reference.Length > 0) score += 20;
        if (registration.Length > 0) score += 20;
        if (phone.Length > 0) score += 10;
        if (name.Length > 0) score += 10;
        if (method != "Unknown") score += 10;

        // Reference and registration are only trimmed and uppercased, not passed through
        // NormalizeReference, so their hyphens and slashes stay.
        return new PaymentProofFacts(
            normalizedSha256,
            amount,
            paidAt,
            method,
            reference.Trim().ToUpperInvariant(),
            registration.Trim().ToUpperInvariant(),
            phone,
            name,
            Math.Min(100, score),
            warnings.AsReadOnly());
    }

    /// <summary>
    /// Truncation runs before normalization, so the limit counts raw characters. Digits become
    /// ASCII, NFKC folds compatibility forms, non-breaking spaces become spaces, the Arabic comma
    /// and thousands separator become ',' and the Arabic decimal separator becomes '.', so the
    /// regexes only need ASCII punctuation.
    /// </summary>
    private static string NormalizeText(string text, ICollection<string> warnings)
    {
        if (text.Length > MaximumTextLength)
        {
            text = text[..MaximumTextLength];
            warnings.Add("ocr_text_truncated");
        }

        var normalized = PaymentProofNormalization.NormalizeDigits(text)
            .Normalize(NormalizationForm.FormKC)
            .Replace('\u00A0', ' ')
            .Replace('،', ',')
            .Replace('٬', ',')
            .Replace('٫', '.');

        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // Left-to-right and right-to-left marks and the embedding and override controls U+202A
            // to U+202E are removed, so they cannot sit between a label and a value and stop a
            // match.
            var control = character is '\u200E' or '\u200F' or '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E';
            if (!control)
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Currency-marked matches start at 80 and labelled ones at 70, then AmountContextScore adds 20
    /// or takes away 40. Amounts outside the range above 0 up to 100,000,000 are dropped, the
    /// highest total wins, ties go to the earliest position, and null means nothing qualified.
    /// Example: '1 500 DA' after 'Solde:' scores 80 - 40 = 40, which loses to '2 000' after
    /// 'Montant:' at 70 + 20 = 90.
    /// </summary>
    private static decimal? ExtractAmount(string text)
    {
        var candidates = new List<(decimal Amount, int Score, int Index)>();
        AddAmountCandidates(CurrencyAmountRegex, text, 80, candidates);
        AddAmountCandidates(LabelledAmountRegex, text, 70, candidates);

        return candidates
            .Where(candidate => candidate.Amount > 0 && candidate.Amount <= 100_000_000m)
            .OrderByDescending(candidate => candidate.Score + AmountContextScore(text, candidate.Index))
            .ThenBy(candidate => candidate.Index)
            .Select(candidate => (decimal?)candidate.Amount)
            .FirstOrDefault();
    }

    /// <summary>
    /// Index is the position of the value group, not of the match, so context is always measured
    /// back from the number itself.
    /// </summary>
    private static void AddAmountCandidates(
        Regex regex,
        string text,
        int score,
        ICollection<(decimal Amount, int Score, int Index)> candidates)
    {
        foreach (Match match in regex.Matches(text))
        {
            if (TryParseAmount(match.Groups["value"].Value, out var amount))
            {
                candidates.Add((amount, score, match.Groups["value"].Index));
            }
        }
    }

    /// <summary>
    /// Looks back up to 56 characters before the number. An amount word that comes later than any
    /// balance or fee word adds 20; otherwise any balance, fee or commission word costs 40, and no
    /// keyword at all gives 0. Because only last positions are compared, 'Frais ... Montant 500'
    /// counts as an amount.
    /// </summary>
    private static int AmountContextScore(string text, int index)
    {
        var prefix = text[Math.Max(0, index - 56)..index];
        var amountLabel = LastKeywordIndex(prefix, "montant", "amount", "المبلغ", "payé", "versé", "transféré");
        var balanceLabel = LastKeywordIndex(prefix, "solde", "balance", "الرصيد", "frais", "commission");
        if (amountLabel > balanceLabel)
        {
            return 20;
        }

        return balanceLabel >= 0 ? -40 : 0;
    }

    /// <summary>
    /// Removes grouping spaces and apostrophes, then decides what '.' and ',' mean. When both
    /// appear, the rightmost one is the decimal point: '1.234,50' becomes '1234.50'. When only one
    /// kind appears, it is a decimal point only if 1 or 2 digits follow: '1500,5' gives '1500.5',
    /// while '1,500' and '1.234.567' lose their separators.
    /// </summary>
    private static bool TryParseAmount(string raw, out decimal amount)
    {
        var text = PaymentProofNormalization.NormalizeDigits(raw)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace("'", string.Empty, StringComparison.Ordinal)
            .Replace("’", string.Empty, StringComparison.Ordinal)
            .Replace('،', ',');

        var comma = text.LastIndexOf(',');
        var dot = text.LastIndexOf('.');
        if (comma >= 0 && dot >= 0)
        {
            text = BuildDecimal(text, Math.Max(comma, dot));
        }
        else if (comma >= 0 || dot >= 0)
        {
            var separator = Math.Max(comma, dot);
            var fractionLength = text.Length - separator - 1;
            text = fractionLength is 1 or 2
                ? BuildDecimal(text, separator)
                : text.Replace(",", string.Empty, StringComparison.Ordinal)
                    .Replace(".", string.Empty, StringComparison.Ordinal);
        }

        // AllowDecimalPoint with the invariant culture accepts only digits and a single '.', so
        // any other character left over makes the candidate fail.
        return decimal.TryParse(
            text,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out amount);
    }

    /// <summary>
    /// Keeps only the digits on each side of the chosen separator, so grouping marks in the integer
    /// part are dropped; an empty fraction returns just the integer.
    /// </summary>
    private static string BuildDecimal(string value, int decimalIndex)
    {
        var integer = new string(value[..decimalIndex].Where(char.IsDigit).ToArray());
        var fraction = new string(value[(decimalIndex + 1)..].Where(char.IsDigit).ToArray());
        return fraction.Length == 0 ? integer : $"{integer}.{fraction}";
    }

    /// <summary>
    /// Combines matches from both date patterns, drops impossible calendar dates, and picks the
    /// highest context score, with the earliest position breaking ties; null if none is left.
    /// </summary>
    private static DateTime? ExtractPaidAt(string text)
    {
        var candidates = IsoDateRegex.Matches(text).Cast<Match>()
            .Concat(LocalDateRegex.Matches(text).Cast<Match>())
            .Select(match => new
            {
                Date = ParseDate(match),
                Score = DateContextScore(text, match.Index),
                Index = match.Index
            })
            .Where(candidate => candidate.Date.HasValue)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Index)
            .ToArray();

        return candidates.FirstOrDefault()?.Date;
    }

    /// <summary>
    /// Two-digit years are read as 20xx, so '06/05/24' gives 6 May 2024. A missing time gives
    /// 00:00, and the kind is Unspecified, so no time zone is applied.
    /// </summary>
    private static DateTime? ParseDate(Match match)
    {
        if (!int.TryParse(match.Groups["year"].Value, out var year)
            || !int.TryParse(match.Groups["month"].Value, out var month)
            || !int.TryParse(match.Groups["day"].Value, out var day))
        {
            return null;
        }

        if (year < 100)
        {
            year += 2000;
        }

        var hour = int.TryParse(match.Groups["hour"].Value, out var parsedHour) ? parsedHour : 0;
        var minute = int.TryParse(match.Groups["minute"].Value, out var parsedMinute) ? parsedMinute : 0;

        try
        {
            return new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Unspecified);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans an 80-character window that starts 40 characters before the match, so it covers text
    /// on both sides of the date. Date or transaction wording gives 20 and expiry or validity
    /// wording takes away 30, so a card expiry date scores -30 or -10 and loses to an unlabelled
    /// date at 0.
    /// </summary>
    private static int DateContextScore(string text, int index)
    {
        var start = Math.Max(0, index - 40);
        var end = Math.Min(text.Length, start + 80);
        var context = text[start..end];
        var score = ContainsAny(context, "date", "التاريخ", "effectué", "transaction", "عملية") ? 20 : 0;
        if (ContainsAny(context, "expiration", "expire", "validité", "صالحة", "انتهاء")) score -= 30;
        return score;
    }

    /// <summary>
    /// Checks each family in a fixed order and returns the first hit, so a receipt naming both
    /// BaridiMob and CCP counts as BaridiMob. The test is a case-insensitive substring search, so
    /// short keys like 'CIB' or 'CASH' also match inside longer words.
    /// </summary>
    private static string DetectPaymentMethod(string text)
    {
        if (ContainsAny(text, "BARIDIMOB", "BARIDI MOB", "بريدي موب", "EDAHABIA", "الذهبية"))
        {
            return "BaridiMob";
        }

        if (ContainsAny(text, "ALGERIE POSTE", "ALGÉRIE POSTE", "CCP", "بريد الجزائر", "الحساب البريدي"))
        {
            return "CCP";
        }

        if (ContainsAny(text, "CIB", "SATIM", "CARTE BANCAIRE", "بطاقة بنكية"))
        {
            return "Carte CIB";
        }

        if (ContainsAny(text, "VIREMENT", "TRANSFER", "TRANSFERT", "تحويل بنكي"))
        {
            return "Virement";
        }

        if (ContainsAny(text, "ESPECES", "ESPÈCES", "CASH", "نقدا", "نقدًا"))
        {
            return "Especes";
        }

        return "Unknown";
    }

    /// <summary>
    /// Takes the first labelled name line and trims the punctuation around it; it rejects the name
    /// if it has fewer than three letters or any digit, and turns runs of spaces inside it into
    /// single spaces.
    /// </summary>
    private static string ExtractCandidateName(string text)
    {
        var name = ExtractGroup(LabelledNameRegex, text, "value").Trim(' ', '.', ',', ';', ':', '-');
        if (name.Length == 0 || name.Count(char.IsLetter) < 3 || name.Any(char.IsDigit))
        {
            return string.Empty;
        }

        return string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Goes through reference matches in order and returns the first one that is not shaped like a
    /// date such as '12/05/2024', so a date placed after a reference label is skipped and the next
    /// match is tried; empty if none qualify.
    /// </summary>
    private static string ExtractTransactionReference(string text)
    {
        foreach (Match match in TransactionReferenceRegex.Matches(text))
        {
            var candidate = match.Groups["value"].Value.Trim();
            if (!Regex.IsMatch(candidate, "^\\d{1,4}[./-]\\d{1,2}[./-]\\d{1,4}$", RegexOptions.CultureInvariant, RegexTimeout))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses only the first match, or returns empty when there is none.
    /// </summary>
    private static string ExtractGroup(Regex regex, string text, string group)
    {
        var match = regex.Match(text);
        return match.Success ? match.Groups[group].Value : string.Empty;
    }

    private static bool ContainsAny(string value, params string[] candidates)
        => candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the largest last-occurrence index over all keywords, or -1 when none appears.
    /// </summary>
    private static int LastKeywordIndex(string value, params string[] candidates)
        => candidates.Max(candidate => value.LastIndexOf(candidate, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every pattern is case-insensitive, culture-invariant, compiled and bounded by RegexTimeout.
    /// </summary>
    private static Regex CreateRegex(string pattern)
        => new(
            pattern,
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
            RegexTimeout);
}
