/*
 * Checks the planning status rules and the start-time checks for lessons and exams against a fixed
 * local now. Status strings arrive in English or French, with stray spaces and mixed case, and the
 * tests pin down how they are normalised to canonical French labels.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class PlanningScheduleTests
{
    /// <summary>
    /// Fixed local now at 14:07, deliberately off a quarter-hour boundary.
    /// </summary>
    private static readonly DateTime Now = new(2026, 5, 27, 14, 7, 0);

    [Theory]
    [InlineData(" Scheduled ", null, "Planifie")]
    [InlineData("Planifie", "passed", "Reussi")]
    [InlineData("annulee", "Reussi", "Annule")]
    [InlineData("completed", "En attente", "Termine")]
    [InlineData("failed", "", "Echoue")]
    [InlineData("Reporte", "pending", "Reporte")]
    public void Effective_exam_status_puts_cancellation_then_final_result_first(string? status, string? result, string expected)
    {
        // Cancellation overrides a passed result, a final result overrides a planned status and
        // English statuses map to French labels. A pending or empty result leaves the status as it
        // is.
        Assert.Equal(expected, PlanningStatusPolicy.EffectiveExamStatus(status, result));
    }

    [Theory]
    [InlineData("", "", true)]
    [InlineData("pending", "En attente", true)]
    [InlineData("Planifie", "absent", false)]
    [InlineData("Termine", "", false)]
    [InlineData("Annule", "", false)]
    public void Exam_waits_for_a_result_only_while_planned_and_pending(string status, string result, bool pending)
    {
        // The exam is scheduled one hour ahead, so IsUpcoming agrees with IsExamPending. An empty
        // status and result count as pending; an absent result or a finished or cancelled status
        // do not.
        var exam = new Exam { Status = status, Result = result, ScheduledAt = Now.AddHours(1) };

        Assert.Equal(pending, PlanningStatusPolicy.IsExamPending(exam));
        Assert.Equal(pending, PlanningStatusPolicy.IsUpcoming(exam, Now));
    }

    [Theory]
    [InlineData("Scheduled", 30, true)]
    [InlineData("Planifiee", -30, false)]
    [InlineData("Terminee", -30, true)]
    [InlineData("Annulee", -30, true)]
    public void New_planned_lesson_must_start_in_the_future(string status, int minutesFromNow, bool allowed)
    {
        // Only a planned lesson is refused a start time in the past; finished or cancelled lessons
        // may carry one.
        Assert.Equal(allowed, OperationalSchedulePolicy.IsLessonStartAllowed(Now.AddMinutes(minutesFromNow), status, Now));
    }

    [Theory]
    [InlineData(40, "Planifie", true)]
    [InlineData(90, "Planifie", false)]
    [InlineData(0, "Termine", false)]
    public void Editing_a_past_exam_may_keep_its_recorded_minute_only(int secondsMoved, string originalStatus, bool allowed)
    {
        var original = Now.AddDays(-2);
        var proposed = original.AddSeconds(secondsMoved);

        // Editing a past planned exam is allowed while the new time stays within its recorded
        // minute: 40 seconds later is allowed, 90 is not. It is refused when the exam was already
        // finished. The second assertion shows that an exam with a final result may be dated in
        // the past anyway.
        Assert.Equal(allowed, OperationalSchedulePolicy.IsExamStartAllowed(proposed, "Planifie", "En attente", Now, original, originalStatus, "En attente"));
        Assert.True(OperationalSchedulePolicy.IsExamStartAllowed(proposed, "Planifie", "Reussi", Now));
    }

    [Theory]
    [InlineData(8, 0, 9, 0, 9, 0)]
    [InlineData(14, 7, 9, 0, 14, 30)]
    [InlineData(14, 0, 9, 0, 14, 15)]
    public void Suggested_start_is_the_preferred_time_or_the_next_free_quarter(int hour, int minute, int preferredHour, int preferredMinute, int expectedHour, int expectedMinute)
    {
        var now = new DateTime(2026, 5, 27, hour, minute, 0);

        // Before the preferred time, the suggestion is that time. After it, 14:07 skips the 14:15
        // quarter, only eight minutes away, and gives 14:30, while 14:00 gives 14:15.
        Assert.Equal(now.Date.AddHours(expectedHour).AddMinutes(expectedMinute),
            OperationalSchedulePolicy.SuggestFutureStart(now, new TimeSpan(preferredHour, preferredMinute, 0)));
    }
}
