/*
 * Scores existing candidates against the identity fields of one analysed document and recommends
 * at most one of them. Match reads the national ID, name, birth date and birth place from the
 * document, discarding a low-confidence ID. It scores each distinct candidate ID with Score and
 * ranks the non-zero results. A recommendation is made only when the top score has a strong
 * identity anchor, reaches RecommendationThreshold and leads the runner-up by MinimumLead. Score
 * adds weighted evidence, and NameSimilarity is token-set overlap divided by token-set union.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeVo.Core.Intelligence.Documents;

/// <summary>Recommends an existing candidate only from strong, corroborated identity evidence.</summary>
public static class CandidateDocumentMatcher
{
    public const double RecommendationThreshold = 0.85;
    public const double MinimumLead = 0.2;

    public static CandidateDocumentMatchResult Match(
        DocumentAnalysisResult document,
        IEnumerable<CandidateDocumentProfile> candidates)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(candidates);

        var extractedIdField = document.Find(DocumentField.NationalIdNumber);
        // An ID read with confidence below 0.75 becomes null, so it can neither score nor anchor;
        // name and birth date are used at any confidence.
        var nationalId = extractedIdField is { Confidence: >= 0.75 } ? extractedIdField.Value : null;

        var extractedNameField = document.Find(DocumentField.FullName);
        var extractedBirthField = document.Find(DocumentField.BirthDate);
        var fullName = extractedNameField?.Value;
        var birthDate = ParseDate(extractedBirthField?.Value);
        var birthPlace = document.Find(DocumentField.BirthPlace)?.Value;
        // The passport bonus needs both the name and the birth date at 0.75 confidence or higher,
        // and no warning saying the two zones disagree.
        var hasReliablePassportIdentityPair =
            document.Kind == DocumentKind.Passport &&
            extractedNameField is { Confidence: >= 0.75 } &&
            extractedBirthField is { Confidence: >= 0.75 } &&
            !document.Warnings.Any(warning =>
                warning.Contains("visual zone and machine-readable zone disagree", StringComparison.OrdinalIgnoreCase));

        // Only the first profile per CandidateId is scored, and ties are ordered by ascending ID
        // so the ranking is deterministic.
        var scores = candidates
            .GroupBy(candidate => candidate.CandidateId)
            .Select(group => Score(group.First(), nationalId, fullName, birthDate, birthPlace, hasReliablePassportIdentityPair))
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.CandidateId)
            .ToArray();

        var best = scores.FirstOrDefault();
        var second = scores.Skip(1).FirstOrDefault();
        // With a single scored candidate, the lead equals its own score. With 0.95 and 0.80, the
        // lead is 0.15, which is below 0.2, so nothing is recommended.
        var lead = best is null ? 0 : best.Score - (second?.Score ?? 0);
        int? recommended =
            best is { HasStrongIdentityAnchor: true, Score: >= RecommendationThreshold } && lead >= MinimumLead
                ? best.CandidateId
                : null;
        var reason = recommended.HasValue
            ? "A strong unique existing-candidate match is available for operator review."
            : scores.Length == 0
                ? "No existing candidate has matching identity evidence."
                : "Identity evidence is incomplete or ambiguous; search and verify manually.";
        return new CandidateDocumentMatchResult(recommended, scores, reason);
    }

    private static CandidateDocumentMatchScore Score(
        CandidateDocumentProfile candidate,
        string? nationalId,
        string? fullName,
        DateTime? birthDate,
        string? birthPlace,
        bool hasReliablePassportIdentityPair)
    {
        double score = 0;
        var reasons = new List<string>();
        var strongAnchor = false;

        var documentNin = DigitsOnly(nationalId);
        var candidateNin = DigitsOnly(candidate.NationalIdNumber);
        // Both sides are reduced to digits, so formatting differences do not matter. The document
        // ID needs at least 16 digits to count; a match adds 0.70 and is a strong anchor on its
        // own.
        if (documentNin.Length >= 16 && documentNin == candidateNin)
        {
            score += 0.70;
            reasons.Add("national identification number");
            strongAnchor = true;
        }

        var nameSimilarity = NameSimilarity(fullName, candidate.FullName);
        // Name evidence counts only at 0.60 similarity or higher and adds up to 0.35.
        if (nameSimilarity >= 0.60)
        {
            score += 0.35 * nameSimilarity;
            reasons.Add("candidate name");
        }

        if (birthDate.HasValue && candidate.BirthDate.HasValue && birthDate.Value.Date == candidate.BirthDate.Value.Date)
        {
            score += 0.25;
            reasons.Add("birth date");
            // Without an ID match, an exact birth date together with near-identical names (0.90 or
            // higher) is the only other strong anchor.
            if (nameSimilarity >= 0.90) strongAnchor = true;
        }

        // Stacks on the birth-date points. With an identical name: 0.35 + 0.25 + 0.25 = 0.85,
        // which meets the threshold. A non-passport document with name, birth date and birth place
        // tops out at 0.70.
        if (hasReliablePassportIdentityPair &&
            nameSimilarity >= 0.90 &&
            birthDate.HasValue && candidate.BirthDate.HasValue &&
            birthDate.Value.Date == candidate.BirthDate.Value.Date)
        {
            score += 0.25;
            reasons.Add("passport name and birth date");
        }

        var placeSimilarity = NameSimilarity(birthPlace, candidate.BirthPlace);
        if (placeSimilarity >= 0.75)
        {
            score += 0.10 * placeSimilarity;
            reasons.Add("birth place");
        }

        // Capped at 1, so an ID match plus an identical name (0.70 + 0.35) reports 1.0; the result
        // is rounded to three decimals.
        return new CandidateDocumentMatchScore(
            candidate.CandidateId,
            Math.Round(Math.Min(1, score), 3),
            strongAnchor,
            reasons);
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form parses; anything else, including null, yields null, and the
    /// birth date then adds nothing.
    /// </summary>
    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;

    private static string DigitsOnly(string? value)
        => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Tokens {AA, BB} against {AA, BB, CC} share 2 of 3, giving 0.667. That passes the 0.60 name
    /// gate but not the 0.90 anchor gate.
    /// </summary>
    private static double NameSimilarity(string? left, string? right)
    {
        var leftTokens = Tokens(left);
        var rightTokens = Tokens(right);
        if (leftTokens.Count == 0 || rightTokens.Count == 0) return 0;
        var overlap = leftTokens.Intersect(rightTokens, StringComparer.Ordinal).Count();
        var union = leftTokens.Union(rightTokens, StringComparer.Ordinal).Count();
        return union == 0 ? 0 : (double)overlap / union;
    }

    /// <summary>
    /// Splits the folded, NFKC-normalised text on runs of anything other than letters and digits,
    /// and drops one-character tokens so single initials never count as overlap.
    /// </summary>
    private static HashSet<string> Tokens(string? value) =>
        Regex.Split(AlgerianDocumentIntelligence.FoldForComparison(value).Normalize(NormalizationForm.FormKC), @"[^\p{L}\d]+")
            .Where(token => token.Length >= 2)
            .ToHashSet(StringComparer.Ordinal);
}
