namespace PribeVo.App.ViewModels;

/// <summary>
/// State of one stage of a candidate's journey.
/// </summary>
public enum JourneyStageState
{
    Completed,
    Current,
    /// <summary>The stage needs action, e.g. a failed exam.</summary>
    Attention,
    Upcoming,
    /// <summary>The stage cannot start yet; drawn as upcoming.</summary>
    Locked
}
