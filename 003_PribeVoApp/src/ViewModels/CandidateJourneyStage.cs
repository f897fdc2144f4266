/*
 * Describes one stage of a candidate's journey for display. The record holds the stage's text,
 * date and precomputed colours, and derives the date text, accessibility text and opacities from
 * them. Create sets the colours and localized label from the state, and fixes the map position
 * from the step number.
 */
using MaterialDesignThemes.Wpf;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed record CandidateJourneyStage(
    PackIconKind Icon,
    string Title,
    string Detail,
    string StateLabel,
    JourneyStageState State,
    DateTime? When,
    double CanvasLeft,
    double MapLeft,
    double MapTop,
    bool IsLast,
    int StepNumber,
    string Background,
    string Foreground,
    string Border,
    bool IsCompleted,
    bool IsCurrent,
    bool NeedsAttention,
    string? ResultExamType)
{
    public string WhenText => When?.ToString("dd/MM/yyyy") ?? string.Empty;
    public bool HasDate => When.HasValue;
    public string AccessibilityText => $"{StepNumber}. {Title}. {StateLabel}. {Detail}";

    public string ConnectorBrush => IsCompleted
        ? "#16A34A"
        : IsCurrent ? "#C28A2E" : "#D8E1EA";

    /// <summary>
    /// Completed and current stages stay fully opaque, attention stages fade slightly, and every
    /// other state drops to 0.48.
    /// </summary>
    public double StageVisualOpacity => State switch
    {
        JourneyStageState.Completed => 1.0,
        JourneyStageState.Current => 1.0,
        JourneyStageState.Attention => 0.78,
        _ => 0.48
    };

    /// <summary>
    /// The veil works the other way round: the dimmer the stage, the heavier the overlay.
    /// </summary>
    public double StoryboardVeilOpacity => State switch
    {
        JourneyStageState.Completed => 0.02,
        JourneyStageState.Current => 0.04,
        JourneyStageState.Attention => 0.20,
        _ => 0.46
    };

    public bool CanRecordExamResult => !string.IsNullOrWhiteSpace(ResultExamType);
    /// <summary>
    /// A null ResultExamType concatenates as empty and yields "|Reussi", so CanRecordExamResult
    /// should gate use of both parameters. For example, type "X" gives "X|Reussi".
    /// </summary>
    public string? SucceededResultParameter => ResultExamType + "|Reussi";
    public string? FailedResultParameter => ResultExamType + "|Echoue";

    public static CandidateJourneyStage Create(
        PackIconKind icon,
        string title,
        string detail,
        JourneyStageState state,
        DateTime? when,
        double canvasLeft,
        bool isLast,
        int stepNumber,
        string? resultExamType,
        ILanguageService language)
    {
        // Any state outside the three named ones falls back to the upcoming colours and label.
        var (background, foreground, border, stateLabel) = state switch
        {
            JourneyStageState.Completed => ("#E8F7EF", "#15803D", "#86D9A7", language["JourneyStateCompleted"]),
            JourneyStageState.Current => ("#FFF4D8", "#A16207", "#D49A28", language["JourneyStateCurrent"]),
            JourneyStageState.Attention => ("#FEECEC", "#B91C1C", "#F2A0A0", language["JourneyStateAttention"]),
            _ => ("#F3F6FA", "#7890A8", "#D8E1EA", language["JourneyStateUpcoming"])
        };
        // Only steps 1 to 6 have their own map point. Any other number, such as 0 or 7, lands on
        // (650, 430), so several such stages overlap.
        var (mapLeft, mapTop) = stepNumber switch
        {
            1 => (110.0, 350.0),
            2 => (235.0, 205.0),
            3 => (405.0, 115.0),
            4 => (575.0, 85.0),
            5 => (720.0, 205.0),
            6 => (830.0, 340.0),
            _ => (650.0, 430.0)
        };

        // The three flags all come from the single state, so at most one of them is true.
        return new CandidateJourneyStage(
            icon,
            title,
            detail,
            stateLabel,
            state,
            when,
            canvasLeft,
            mapLeft,
            mapTop,
            isLast,
            stepNumber,
            background,
            foreground,
            border,
            state == JourneyStageState.Completed,
            state == JourneyStageState.Current,
            state == JourneyStageState.Attention,
            resultExamType);
    }
}
