/*
 * Immutable records for a day's auto-pilot plan: each recommendation carries a priority, optional
 * ids of the records it concerns, code/value evidence pairs and a draft action, and the plan
 * tallies recommendations by priority.
 */
namespace PribeVo.Core.Services;

public sealed record AutoPilotTodayPlan(
    DateTime GeneratedFor,
    DateTime OperationalDate,
    IReadOnlyList<AutoPilotRecommendation> Recommendations)
{
    /// <summary>
    /// Each count rescans the whole list on every read, and a recommendation with any other
    /// priority value falls into none of them.
    /// </summary>
    public int BlockerCount => Recommendations.Count(item => item.Priority == AutoPilotPriority.Blocker);
    public int UrgentCount => Recommendations.Count(item => item.Priority == AutoPilotPriority.Urgent);
    /// <summary>
    /// PreparationCount tallies the Attention priority.
    /// </summary>
    public int PreparationCount => Recommendations.Count(item => item.Priority == AutoPilotPriority.Attention);
    public int OpportunityCount => Recommendations.Count(item => item.Priority == AutoPilotPriority.Opportunity);
}

public sealed record AutoPilotDraftAction(
    AutoPilotDraftActionKind Kind,
    string ModuleKey,
    int? TargetId = null,
    string? TemplateCode = null,
    string? SuggestedValue = null);

public sealed record AutoPilotEvidence(string Code, string Value);

public sealed record AutoPilotRecommendation(
    string Id,
    AutoPilotRecommendationKind Kind,
    AutoPilotPriority Priority,
    string RuleCode,
    int? StudentId,
    int? LessonId,
    int? ExamId,
    int? InstructorId,
    int? VehicleId,
    IReadOnlyList<AutoPilotEvidence> Evidence,
    AutoPilotDraftAction DraftAction);
