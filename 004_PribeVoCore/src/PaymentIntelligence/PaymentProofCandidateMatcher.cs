/*
 * Ranks student profiles against the identity and amount facts taken from a payment proof, then
 * turns that ranking into a recommendation with a reason code. Match first collapses candidates by
 * StudentId. It scores each one through ScoreCandidate, which adds up registration, phone, name
 * and amount signals using PhoneMatches and NameSimilarity; NameSimilarity is built on
 * LevenshteinDistance. Match then keeps the top five and picks Unmatched, NeedsReview or
 * LikelyMatch. The class holds no state, so calls do not affect one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeVo.Core.PaymentIntelligence;

public sealed class PaymentProofCandidateMatcher
{
    public PaymentProofMatchResult Match(
        PaymentProofFacts proof,
        IEnumerable<PaymentCandidateProfile> candidates)
    {
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(candidates);

        // An anchor is any non-blank identity field on the proof. Without one, only amount signals
        // can score, so no student is ever chosen even when candidates rank.
        var hasAnchor = !string.IsNullOrWhiteSpace(proof.CandidateRegistrationNumber)
            || !string.IsNullOrWhiteSpace(proof.CandidatePhone)
            || !string.IsNullOrWhiteSpace(proof.CandidateName);

        // Profiles that share a StudentId collapse to the first one in input order. Candidates
        // scoring zero are dropped, ties go to the lower StudentId, and at most five are kept.
        var ranked = candidates
            .GroupBy(candidate => candidate.StudentId)
            .Select(group => ScoreCandidate(proof, group.First()))
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.StudentId)
            .Take(5)
            .ToArray();

        // The ranked list is still returned here, although no student is chosen.
        if (!hasAnchor)
        {
            return new PaymentProofMatchResult(
                PaymentProofMatchRecommendation.Unmatched,
                null,
                ranked,
                "identity_anchor_required");
        }

        // A top candidate with only similar-name or amount signals is surfaced for review but
        // never recommended as a match.
        if (ranked.Length == 0 || !ranked[0].HasStrongIdentityAnchor)
        {
            return new PaymentProofMatchResult(
                ranked.Length == 0
                    ? PaymentProofMatchRecommendation.Unmatched
                    : PaymentProofMatchRecommendation.NeedsReview,
                ranked.Length == 0 ? null : ranked[0].StudentId,
                ranked,
                ranked.Length == 0 ? "no_candidate_match" : "weak_identity_match");
        }

        var best = ranked[0];
        // A lone candidate gets margin 100 so it passes the gap test. Otherwise the margin is the
        // gap to the runner-up: 90 against 75 gives 15.
        var margin = ranked.Length == 1
            ? 100
            : best.Score - ranked[1].Score;
        var exactRegistration = best.Signals.Any(signal =>
            signal.Signal == PaymentProofMatchSignal.ExactRegistrationNumber);

        // An exact registration number alone scores 70 and qualifies whatever the margin, unless
        // the inactive penalty drops it to 60. Phone 50 plus exact amount 20 also scores 70, but
        // against a runner-up at 58 the margin is 12, so the result falls through to review as
        // ambiguous.
        if (best.Score >= 70 && (exactRegistration || margin >= 15))
        {
            return new PaymentProofMatchResult(
                PaymentProofMatchRecommendation.LikelyMatch,
                best.StudentId,
                ranked,
                "likely_candidate_match");
        }

        // The reason code tells a close runner-up (margin under 15) apart from a clear leader that
        // scored under 70.
        return new PaymentProofMatchResult(
            PaymentProofMatchRecommendation.NeedsReview,
            best.StudentId,
            ranked,
            margin < 15 ? "ambiguous_candidate_match" : "candidate_match_needs_review");
    }

    /// <summary>
    /// Signals add up. hasStrongIdentity is set by a registration, phone or strong-name hit, and
    /// the inactive penalty does not clear it.
    /// </summary>
    private static PaymentProofCandidateMatch ScoreCandidate(
        PaymentProofFacts proof,
        PaymentCandidateProfile candidate)
    {
        var signals = new List<PaymentProofMatchSignalScore>();
        var hasStrongIdentity = false;

        var currentRegistration = PaymentProofNormalization.NormalizeRegistrationNumber(
            proof.CandidateRegistrationNumber);
        var candidateRegistration = PaymentProofNormalization.NormalizeRegistrationNumber(
            candidate.RegistrationNumber);
        // Only the proof side is length-checked, because equality forces the candidate's value to
        // the same length. Registration values shorter than six characters never match.
        if (currentRegistration.Length >= 6 && currentRegistration == candidateRegistration)
        {
            signals.Add(new PaymentProofMatchSignalScore(
                PaymentProofMatchSignal.ExactRegistrationNumber,
                70));
            hasStrongIdentity = true;
        }

        var currentPhone = PaymentProofNormalization.NormalizePhone(proof.CandidatePhone);
        var candidatePhone = PaymentProofNormalization.NormalizePhone(candidate.Phone);
        if (PhoneMatches(currentPhone, candidatePhone))
        {
            signals.Add(new PaymentProofMatchSignalScore(
                PaymentProofMatchSignal.ExactPhone,
                50));
            hasStrongIdentity = true;
        }

        var nameSimilarity = NameSimilarity(proof.CandidateName, candidate.FullName);
        // A similarity of 0.92 or more counts as strong identity worth 40. A similarity from 0.75
        // up to 0.92 adds 25 without counting as strong identity.
        if (nameSimilarity >= 0.92)
        {
            signals.Add(new PaymentProofMatchSignalScore(
                PaymentProofMatchSignal.StrongName,
                40));
            hasStrongIdentity = true;
        }
        else if (nameSimilarity >= 0.75)
        {
            signals.Add(new PaymentProofMatchSignalScore(
                PaymentProofMatchSignal.SimilarName,
                25));
        }

        // This step is skipped when the proof has no amount or a non-positive one, or when the
        // candidate owes nothing.
        if (proof.Amount is > 0 && candidate.RemainingAmount > 0)
        {
            var difference = Math.Abs(proof.Amount.Value - candidate.RemainingAmount);
            if (difference <= 1)
            {
                signals.Add(new PaymentProofMatchSignalScore(
                    PaymentProofMatchSignal.ExactRemainingAmount,
                    20));
            }
            else if (difference / candidate.RemainingAmount <= 0.02m ||
                     proof.Amount.Value <= candidate.RemainingAmount)
            {
                // Partial payments always qualify here, but overpayments qualify only within 2% of
                // the balance. With 500 owed, paying 508 gives a ratio of 0.016 and earns 8
                // points; paying 520 gives a ratio of 0.04 and earns nothing.
                signals.Add(new PaymentProofMatchSignalScore(
                    PaymentProofMatchSignal.PlausibleAmount,
                    8));
            }
        }

        // The raw sum can reach 180 (70+50+40+20), so it is capped at 100. Inactive profiles then
        // lose 10, floored at 0, which turns an amount-only 8 into 0 and drops that candidate from
        // the ranking.
        var score = Math.Min(100, signals.Sum(signal => signal.Points));
        if (!candidate.IsActive)
        {
            score = Math.Max(0, score - 10);
        }

        return new PaymentProofCandidateMatch(
            candidate.StudentId,
            candidate.RegistrationNumber,
            candidate.FullName,
            score,
            hasStrongIdentity,
            signals.AsReadOnly());
    }

    /// <summary>
    /// Both normalized numbers need at least eight characters. They match when they are equal or
    /// when their last eight characters agree, whatever comes before those eight.
    /// </summary>
    private static bool PhoneMatches(string left, string right)
    {
        if (left.Length < 8 || right.Length < 8)
        {
            return false;
        }

        return left == right || left[^8..] == right[^8..];
    }

    /// <summary>
    /// Returns 0 when either normalized name is shorter than three characters and 1 when the two
    /// are identical. Otherwise it returns the larger of the token Jaccard overlap and the
    /// edit-distance similarity. For "ana maria lopez" against "ana lopez", Jaccard is 2/3 and edit
    /// similarity is 1 - 6/15 = 0.6, so the result is 0.667, below both name thresholds.
    /// </summary>
    private static double NameSimilarity(string left, string right)
    {
        var currentTokens = PaymentProofNormalization.NormalizeName(left);
        var candidateTokens = PaymentProofNormalization.NormalizeName(right);
        if (currentTokens.Length < 3 || candidateTokens.Length < 3)
        {
            return 0;
        }

        if (currentTokens == candidateTokens)
        {
            return 1;
        }

        var tokenSet = currentTokens.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var candidateTokenSet = candidateTokens.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var tokenOverlap = tokenSet.Intersect(candidateTokenSet).Count();
        var tokenUnion = tokenSet.Union(candidateTokenSet).Count();
        // The zero-union guard covers names that are all spaces, which split into empty token
        // sets.
        var tokenJaccard = tokenUnion == 0 ? 0 : (double)tokenOverlap / tokenUnion;

        var edit = LevenshteinDistance(currentTokens, candidateTokens);
        var normalised = 1 - ((double)edit / Math.Max(currentTokens.Length, candidateTokens.Length));
        return Math.Max(tokenJaccard, normalised);
    }

    /// <summary>
    /// Computes edit distance, where each insert, delete or substitute costs 1. It keeps two
    /// rolling rows, so memory grows only with the right string. For example, "kitten" to "sitting"
    /// gives 3.
    /// </summary>
    private static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var j = 0; j <= right.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last computed row, so its end cell is the
        // distance.
        return previous[right.Length];
    }
}
