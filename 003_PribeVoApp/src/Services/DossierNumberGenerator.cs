using System.Globalization;
using System.Text;

namespace PribeVo.App.Services;

/// <summary>
/// Generates dossier numbers shaped "{XY}-{yyyy}-{suffix}": the ASCII
/// uppercase initial of the first and of the last part of the candidate's
/// full name, then the year, then a random alphanumeric suffix.
/// </summary>
public static class DossierNumberGenerator
{
    /// <summary>
    /// Uppercase A-Z and digits 2-9 only: omits 0/O and 1/I, which are
    /// visually ambiguous on a printed matricule/carton.
    /// </summary>
    private const string SuffixAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// Random is not thread-safe, so every use locks on it.
    /// </summary>
    private static readonly Random Rng = new();

    /// <summary>
    /// With 32 symbols and the default length of 4 there are 32^4 = 1,048,576 suffixes. Uniqueness
    /// is not checked here. A length of 0 yields an empty suffix.
    /// </summary>
    public static string GenerateSuffix(int length = 4)
    {
        var chars = new char[length];
        lock (Rng)
        {
            for (var index = 0; index < length; index++)
                chars[index] = SuffixAlphabet[Rng.Next(SuffixAlphabet.Length)];
        }

        return new string(chars);
    }

    public static string Build(string fullName, int year, string suffix)
    {
        var initials = BuildInitials(fullName);
        // The year is padded to four digits, so 5 gives "0005". For example, "ab cd-ef" gives
        // "AE-0005-{suffix}".
        return $"{initials}-{year:0000}-{suffix}";
    }

    /// <summary>
    /// Returns the initials of the first and last name parts; a single-part
    /// name gets 'X' as its second initial and a blank name gets "XX".
    /// </summary>
    public static string BuildInitials(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return "XX";
        // Hyphens and underscores also split, so for a hyphenated last name the initial comes from
        // its final segment.
        var parts = fullName
            .Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => part.Length > 0)
            .ToList();
        if (parts.Count == 0) return "XX";
        var firstInitial = FirstAsciiLetter(parts[0]);
        var lastInitial = parts.Count > 1 ? FirstAsciiLetter(parts[^1]) : 'X';
        return $"{firstInitial}{lastInitial}";
    }

    /// <summary>
    /// Drops combining diacritics (NFD normalize), then returns the first
    /// plain ASCII A-Z letter, uppercased. A word without such a letter (for
    /// example pure Arabic script) falls back to 'X'.
    /// </summary>
    private static char FirstAsciiLetter(string word)
    {
        // FormD splits an accented letter into its base letter and a combining mark, so "Élise"
        // yields 'E'.
        var decomposed = word.Normalize(NormalizationForm.FormD);
        foreach (var character in decomposed)
        {
            // Only combining marks are skipped here. Non-ASCII letters such as Arabic fall through
            // both range checks, and the search continues to later characters.
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            if (character is >= 'a' and <= 'z') return char.ToUpperInvariant(character);
            if (character is >= 'A' and <= 'Z') return character;
        }

        return 'X';
    }
}
