/*
 * Checks whether a lesson or exam start may be saved. Only planned lessons, and exams with status
 * Planifie and result En attente, must start in the future, with times normalized through
 * AlgeriaBusinessTime before comparing. An edit may keep a past start only if the original record
 * also required a future start and the minute is unchanged. SuggestFutureStart proposes a start
 * that passes this check.
 */
namespace PribeVo.Core.Services;

/// <summary>
/// Lesson and exam starts are Algerian civil-local wall-clock values and are
/// normalized to that time before comparison.
/// </summary>
public static class OperationalSchedulePolicy
{
    private static readonly TimeSpan SuggestionStep = TimeSpan.FromMinutes(15);

    public static bool RequiresFutureLesson(string? status) => PlanningStatusPolicy.IsLessonPlanned(status);

    public static bool RequiresFutureExam(string? status, string? result)
    {
        // Both values must match, so an exam whose result has left "En attente" no longer has to
        // be in the future.
        return PlanningStatusPolicy.NormalizeExamStatus(status) == "Planifie"
            && PlanningStatusPolicy.NormalizeExamResult(result) == "En attente";
    }

    public static bool IsLessonStartAllowed(
        DateTime proposedStart,
        string? proposedStatus,
        DateTime localNow,
        DateTime? originalStart = null,
        string? originalStatus = null)
    {
        if (!RequiresFutureLesson(proposedStatus))
        {
            return true;
        }

        // An item switched to planned in this edit gets no exemption for a past start, since its
        // original did not require a future one.
        return IsFutureOrUnchangedHistorical(
            proposedStart,
            localNow,
            originalStart,
            originalStart.HasValue && RequiresFutureLesson(originalStatus));
    }

    public static bool IsExamStartAllowed(
        DateTime proposedStart,
        string? proposedStatus,
        string? proposedResult,
        DateTime localNow,
        DateTime? originalStart = null,
        string? originalStatus = null,
        string? originalResult = null)
    {
        if (!RequiresFutureExam(proposedStatus, proposedResult))
        {
            return true;
        }

        return IsFutureOrUnchangedHistorical(
            proposedStart,
            localNow,
            originalStart,
            originalStart.HasValue && RequiresFutureExam(originalStatus, originalResult));
    }

    public static DateTime SuggestFutureStart(DateTime localNow, TimeSpan preferredTime)
    {
        var now = AlgeriaBusinessTime.NormalizeLocal(localNow);
        // The preferred time must be a time of day, from midnight up to but excluding 24 hours.
        if (preferredTime < TimeSpan.Zero || preferredTime >= TimeSpan.FromDays(1))
        {
            throw new ArgumentOutOfRangeException(nameof(preferredTime));
        }

        var todayAtPreferred = now.Date.Add(preferredTime);
        if (todayAtPreferred >= now)
        {
            return todayAtPreferred;
        }

        // Adds 15 minutes, then rounds up to the next quarter hour. At 10:07 with preference 09:00
        // this gives 10:22, rounded to 10:30; at 10:00 it gives 10:15.
        var next = now.Add(SuggestionStep);
        var ticks = (next.Ticks + SuggestionStep.Ticks - 1) / SuggestionStep.Ticks * SuggestionStep.Ticks;
        return DateTime.SpecifyKind(new DateTime(ticks), DateTimeKind.Unspecified);
    }

    private static bool IsFutureOrUnchangedHistorical(
        DateTime proposedStart,
        DateTime localNow,
        DateTime? originalStart,
        bool originalRequiredFuture)
    {
        var proposed = AlgeriaBusinessTime.NormalizeLocal(proposedStart);
        var now = AlgeriaBusinessTime.NormalizeLocal(localNow);
        if (proposed >= now)
        {
            return true;
        }

        // A non-future edit may preserve an already-recorded historical start,
        // but moving the schedule into the past is refused at the minute level.
        return originalRequiredFuture
            && originalStart.HasValue
            && IsSameScheduledMinute(proposed, originalStart.Value);
    }

    /// <summary>
    /// Dividing ticks by ticks per minute drops the seconds, so 08:30:10 and 08:30:55 match while
    /// 08:29:59 does not.
    /// </summary>
    private static bool IsSameScheduledMinute(DateTime left, DateTime right)
    {
        var leftMinute = AlgeriaBusinessTime.NormalizeLocal(left).Ticks / TimeSpan.TicksPerMinute;
        var rightMinute = AlgeriaBusinessTime.NormalizeLocal(right).Ticks / TimeSpan.TicksPerMinute;
        return leftMinute == rightMinute;
    }
}
