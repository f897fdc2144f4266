/*
 * Flags existing candidates that may be the same person as a new candidate-file submission. Assess
 * takes the submitted name, birth date and national ID from the field dictionary, plus a phone
 * number. It scores each candidate by exact matches on those values and keeps only candidates that
 * pass a minimum score and an evidence gate. It returns the five highest-ranked matches. The
 * result record treats any match at 0.75 or higher as blocking automatic creation.
 */
using System.Globalization;
using System.Text;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>A scored possible duplicate for a candidate-file submission.</summary>
public sealed record CandidateFileDuplicateMatch(
    int CandidateId,
    string CandidateName,
    double Score,
    IReadOnlyList<string> Reasons);

/// <summary>A ranked, bounded duplicate review.</summary>
public sealed record CandidateFileDuplicateResult(IReadOnlyList<CandidateFileDuplicateMatch> Matches)
{
    /// <summary>
    /// Any kept match scoring at least 0.75 blocks creation: ID alone (1.0), phone alone (0.9), or
    /// name plus birth date (0.82).
    /// </summary>
    public bool HasLikelyDuplicate => Matches.Any(match => match.Score >= 0.75);
    public bool BlocksAutomaticCreation => HasLikelyDuplicate;
}

/// <summary>Finds likely duplicates among the supplied existing candidates.</summary>
public static class CandidateFileDuplicateDetector
{
    public static CandidateFileDuplicateResult Assess(
        IReadOnlyDictionary<DocumentField, string> fields,
        string? phone,
        IEnumerable<CandidateDocumentProfile> candidates)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(candidates);

        // A missing key leaves the value null, so the name normalises to empty and never matches,
        // and the birth date fails to parse.
        fields.TryGetValue(DocumentField.FullName, out var suppliedName);
        fields.TryGetValue(DocumentField.BirthDate, out var suppliedBirthDate);
        fields.TryGetValue(DocumentField.NationalIdNumber, out var suppliedNationalId);
        var name = NormalizeText(suppliedName);
        var phoneDigits = Digits(phone);
        var nationalIdDigits = Digits(suppliedNationalId);
        var hasBirthDate = DateTime.TryParseExact(
            suppliedBirthDate,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var birthDate);

        var matches = new List<CandidateFileDuplicateMatch>();
        foreach (var candidate in candidates)
        {
            var reasons = new List<string>();
            double score = 0;
            var candidateNationalId = Digits(candidate.NationalIdNumber);
            var candidatePhone = Digits(candidate.Phone);
            // Names are compared after removing accents, spaces and punctuation and upper-casing,
            // so "Ben-Ali" equals "BENALI"; there is no partial-name scoring.
            var nameMatches = name.Length > 0 && NormalizeText(candidate.FullName) == name;
            var birthDateMatches = hasBirthDate &&
                candidate.BirthDate is { } candidateBirthDate &&
                candidateBirthDate.Date == birthDate.Date;
            // Any non-empty digit string is compared exactly, with no minimum length.
            if (nationalIdDigits.Length > 0 && candidateNationalId == nationalIdDigits)
            {
                score += 1.0;
                reasons.Add("National ID number");
            }
            // The phone number must have at least 9 digits on the submission side to be compared.
            if (phoneDigits.Length >= 9 && candidatePhone == phoneDigits)
            {
                score += 0.9;
                reasons.Add("Phone number");
            }
            if (nameMatches)
            {
                score += 0.42;
                reasons.Add("Full name");
            }
            if (birthDateMatches)
            {
                score += 0.40;
                reasons.Add("Birth date");
            }
            score = Math.Min(1.0, score);
            // The gate checks whether the submission supplied an ID or a usable phone number, not
            // whether they matched. So a name-only match (0.42) or a birth-date-only match (0.40)
            // is kept when an ID was supplied, but a name-only match is dropped when neither an ID
            // nor a phone number was supplied.
            var hasAcceptanceEvidence = nationalIdDigits.Length > 0 ||
                phoneDigits.Length >= 9 ||
                (nameMatches && birthDateMatches);
            if (score >= 0.40 && hasAcceptanceEvidence)
            {
                matches.Add(new CandidateFileDuplicateMatch(candidate.CandidateId, candidate.FullName, Math.Round(score, 3), reasons));
            }
        }
        // Equal scores are ordered by name, ignoring case, and the list is cut to the top five.
        return new CandidateFileDuplicateResult(matches
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.CandidateName, StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToArray());
    }

    private static string Digits(string? value)
        => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static string NormalizeText(string? value)
    {
        // FormD splits accented letters into a base letter plus combining marks, so "é" becomes
        // "E" once marks are skipped and letters are upper-cased.
        var normalized = (value ?? string.Empty).Trim().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(character)) builder.Append(char.ToUpperInvariant(character));
        }
        return builder.ToString();
    }
}
