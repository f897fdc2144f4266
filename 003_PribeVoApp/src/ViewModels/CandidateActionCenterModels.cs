/*
 * Builds display-ready card records for two views: one groups a candidate's pending action items
 * into a single card led by its most urgent item, and the other turns an autopilot recommendation
 * into a card with priority colours, an icon, a localized title, an action label and a short
 * evidence summary. All visible text comes from ILanguageService keys, and colours are passed on
 * as hex strings.
 */
using System.Globalization;
using System.Windows;
using MaterialDesignThemes.Wpf;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed record CandidateActionGroup(
    Student Student,
    IReadOnlyList<CandidateActionItem> Actions,
    PackIconKind Icon,
    string Title,
    string Detail,
    int WaitingDays,
    int PriorityScore,
    string UrgencyLabel,
    string Background,
    string Foreground,
    string Border,
    string ActionCountLabel,
    string CategorySummary)
{
    /// <summary>
    /// Joins registration number and licence category with the same middle-dot separator used for
    /// the category summary.
    /// </summary>
    public string CandidateMeta => $"{Student.RegistrationNumber}  ·  {Student.LicenseCategory}";

    public static CandidateActionGroup Create(
        IEnumerable<CandidateActionItem> source,
        ILanguageService language)
    {
        // Expects at least one item, because actions[0] is read next; the lead item is the highest
        // priority, and ties go to the longer wait.
        var actions = source.OrderByDescending(item => item.PriorityScore).ThenByDescending(item => item.WaitingDays).ToList();
        var first = actions[0];
        var actionCount = actions.Count == 1
            ? language["ActionCandidateOneAction"]
            : string.Format(language["ActionCandidateManyActions"], actions.Count);
        // Lists up to three distinct titles in priority order, treating titles that differ only in
        // letter case as duplicates.
        var categories = string.Join(
            "  ·  ",
            actions.Select(item => item.Title).Distinct(StringComparer.CurrentCultureIgnoreCase).Take(3));

        return new CandidateActionGroup(
            first.Student,
            actions,
            first.Icon,
            first.Title,
            first.Detail,
            actions.Max(item => item.WaitingDays),
            actions.Max(item => item.PriorityScore),
            first.UrgencyLabel,
            first.Background,
            first.Foreground,
            first.Border,
            actionCount,
            categories);
    }
}

public sealed record AutoPilotRecommendationCard(
    AutoPilotRecommendation Recommendation,
    PackIconKind Icon,
    string Title,
    string Reason,
    string CandidateName,
    string ActionLabel,
    string PriorityLabel,
    string Background,
    string Foreground,
    string Border)
{
    /// <summary>
    /// A null, empty or whitespace-only name hides the candidate part of the card.
    /// </summary>
    public bool HasCandidate => !string.IsNullOrWhiteSpace(CandidateName);

    public static AutoPilotRecommendationCard Create(
        AutoPilotRecommendation recommendation,
        string candidateName,
        ILanguageService language)
    {
        // The tuple holds background, foreground, border and label, in that order; any priority
        // not listed falls back to the Opportunity style.
        var priority = recommendation.Priority switch
        {
            AutoPilotPriority.Urgent => ("#FFF5E5", "#9A6700", "#E9C77A", language["AutoPilotPriorityUrgent"]),
            AutoPilotPriority.Attention => ("#EFF6FC", "#195C8B", "#B7D4E8", language["AutoPilotPriorityAttention"]),
            AutoPilotPriority.Blocker => ("#FFF0F0", "#B42318", "#F0B0AD", language["AutoPilotPriorityBlocker"]),
            _ => ("#EAF7F0", "#157347", "#9BD1B4", language["AutoPilotPriorityOpportunity"])
        };
        return new AutoPilotRecommendationCard(
            recommendation,
            IconFor(recommendation.Kind),
            language[$"AutoPilotKind{recommendation.Kind}"],
            BuildReason(recommendation.Evidence, language),
            candidateName,
            ActionLabelFor(recommendation.DraftAction.Kind, language),
            priority.Item4,
            priority.Item1,
            priority.Item2,
            priority.Item3);
    }

    private static PackIconKind IconFor(AutoPilotRecommendationKind kind) => kind switch
    {
        AutoPilotRecommendationKind.ExamReady => PackIconKind.CalendarArrowRight,
        AutoPilotRecommendationKind.FailedExam => PackIconKind.WeatherCloudy,
        AutoPilotRecommendationKind.LessonConflict or AutoPilotRecommendationKind.ExamConflict
            or AutoPilotRecommendationKind.CandidateUnavailable or AutoPilotRecommendationKind.ExamCandidateUnavailable => PackIconKind.AlertCircleOutline,
        AutoPilotRecommendationKind.BalanceDue => PackIconKind.CashClock,
        AutoPilotRecommendationKind.InactiveCandidate => PackIconKind.MessageReplyTextOutline,
        _ => PackIconKind.LightbulbOnOutline
    };

    private static string ActionLabelFor(AutoPilotDraftActionKind kind, ILanguageService language) => kind switch
    {
        AutoPilotDraftActionKind.PrepareMessage => language["AutoPilotPrepareMessage"],
        AutoPilotDraftActionKind.ReviewLesson => language["AutoPilotReviewLesson"],
        AutoPilotDraftActionKind.ReviewExam => language["AutoPilotReviewExam"],
        AutoPilotDraftActionKind.ScheduleExam => language["AutoPilotScheduleExam"],
        _ => language["ActionOpenCandidate"]
    };

    /// <summary>
    /// Skips evidence with blank values, keeps at most the first three remaining items, and renders
    /// each one as "label: value".
    /// </summary>
    private static string BuildReason(IReadOnlyList<AutoPilotEvidence> evidence, ILanguageService language) =>
        string.Join(
            "  ·  ",
            evidence
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .Take(3)
                .Select(item => language[EvidenceLanguageKey(item.Code)] + ": " + FormatEvidence(item)));

    private static string EvidenceLanguageKey(string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return "AutoPilotEvidence";
        }
        // The evidence code's first letter is upper-cased and the rest kept as is, so "amount_dzd"
        // becomes "AutoPilotEvidenceAmount_dzd".
        return $"AutoPilotEvidence{char.ToUpperInvariant(code[0])}{code[1..]}";
    }

    private static string FormatEvidence(AutoPilotEvidence evidence)
    {
        // The amount is parsed with invariant culture but formatted with the current culture and
        // no decimals, so "12500" shows as "12,500 DA" under en-US.
        if (evidence.Code == "amount_dzd"
            && decimal.TryParse(evidence.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
        {
            return $"{amount:N0} DA";
        }
        // Codes ending in "_at" or "_on" are treated as dates; a value at exactly midnight shows
        // the date only, and any other time shows day, month and time.
        if ((evidence.Code.EndsWith("_at", StringComparison.Ordinal)
                || evidence.Code.EndsWith("_on", StringComparison.Ordinal))
            && DateTime.TryParse(evidence.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value))
        {
            return value.TimeOfDay == TimeSpan.Zero ? value.ToString("dd/MM/yyyy") : value.ToString("dd/MM · HH:mm");
        }
        // Any value that fails parsing, or has an unrecognized code, is shown unchanged.
        return evidence.Value;
    }
}
