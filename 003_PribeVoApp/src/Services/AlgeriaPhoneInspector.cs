/*
 * Reduces phone text to its digits, turning a 12-digit number that starts with 213 into the
 * 10-digit leading-zero form; every other method calls Normalize first, so all of them judge that
 * same form.
 */
using System.Text;

namespace PribeVo.App.Services;

public static class AlgeriaPhoneInspector
{
    public static string Normalize(string? value)
    {
        var digits = new StringBuilder();
        foreach (var ch in value ?? string.Empty)
        {
            if (char.IsDigit(ch))
            {
                digits.Append(ch);
            }
        }

        var normalized = digits.ToString();
        // For example, "+213 555 12 34 56" gives "213555123456", which has 12 digits, so it
        // becomes "0555123456"; a "00213" prefix gives 14 digits and stays unchanged.
        return normalized.StartsWith("213", StringComparison.Ordinal) && normalized.Length == 12
            ? "0" + normalized[3..]
            : normalized;
    }

    public static string DetectOperator(string? value)
    {
        var normalized = Normalize(value);
        // The prefixes are tested in order, and empty input or any other prefix falls through to
        // the last label.
        return normalized switch
        {
            { } when normalized.StartsWith("05", StringComparison.Ordinal) => "Ooredoo",
            { } when normalized.StartsWith("06", StringComparison.Ordinal) => "Mobilis",
            { } when normalized.StartsWith("07", StringComparison.Ordinal) => "Djezzy",
            { } when normalized.StartsWith("02", StringComparison.Ordinal) || normalized.StartsWith("03", StringComparison.Ordinal) || normalized.StartsWith("04", StringComparison.Ordinal) => "Fixe Algerie Telecom",
            _ => "Inconnu"
        };
    }

    public static string FormatForDisplay(string? value)
    {
        var normalized = Normalize(value);
        // Ten digits are grouped 4-2-2-2, so "0555123456" becomes "0555 12 34 56"; nine digits are
        // grouped 3-2-2-2, so "021234567" becomes "021 23 45 67".
        if (normalized.Length == 10 && normalized[0] == '0')
        {
            return string.Join(" ", normalized[..4], normalized[4..6], normalized[6..8], normalized[8..]);
        }
        if (normalized.Length == 9 && normalized[0] == '0')
        {
            return string.Join(" ", normalized[..3], normalized[3..5], normalized[5..7], normalized[7..]);
        }
        // Any other input is returned as the trimmed original text, not as its digits.
        return value?.Trim() ?? string.Empty;
    }

    public static bool LooksMobile(string? value)
    {
        var normalized = Normalize(value);
        return normalized.Length == 10 && normalized[0] == '0' && normalized[1] is '5' or '6' or '7';
    }

    public static string ToWhatsAppInternationalNumber(string? value)
    {
        var normalized = Normalize(value);
        // Mobile numbers drop the leading zero after 213, so "0555123456" becomes "213555123456";
        // anything else gives an empty string.
        return normalized.Length == 10 && normalized[0] == '0' && normalized[1] is '5' or '6' or '7'
            ? "213" + normalized[1..]
            : string.Empty;
    }
}
