/*
 * Saves a final exam outcome for one candidate and exam type, then recomputes the candidate's
 * statuses from their exams. Outcomes that CandidateLifecycleStatusPolicy does not treat as final
 * are rejected. The attempt picked by LatestAttempt is updated; if none is picked, a new exam is
 * added. The exam is saved before CandidateProgressSynchronizer runs, because that step re-reads
 * exams from the database.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Data;

/// <summary>
/// Records an administrator-confirmed exam outcome and refreshes the derived
/// candidate workflow snapshot from all retained exam history.
/// </summary>
public static class CandidateExamResultRecorder
{
    /// <summary>
    /// Created is true only when no prior attempt was picked and a new exam row was added.
    /// </summary>
    public sealed record RecordResult(Exam Exam, bool Created, string StudentName);

    public static async Task<RecordResult> RecordAsync(
        AppDbContext db,
        int studentId,
        string examType,
        string outcome,
        DateTime? recordedAt = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        if (!CandidateLifecycleStatusPolicy.IsFinalOutcome(outcome))
            throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "A conclusive exam outcome is required.");

        var student = await db.Students.FirstOrDefaultAsync(item => item.Id == studentId, cancellationToken)
            ?? throw new InvalidOperationException($"Candidate {studentId} was not found.");

        var attempts = await db.Exams
            .Where(item => item.StudentId == studentId && item.Type == examType)
            .ToListAsync(cancellationToken);

        var exam = CandidateLifecycleStatusPolicy.LatestAttempt(attempts, examType);
        var created = exam is null;

        // recordedAt and notes only shape a new exam; an existing attempt keeps its own
        // ScheduledAt and Notes.
        if (exam is null)
        {
            exam = new Exam
            {
                StudentId = studentId,
                ScheduledAt = recordedAt ?? AlgeriaBusinessTime.LocalNow,
                Type = examType,
                Center = string.Empty,
                Wilaya = student.Wilaya,
                Notes = notes?.Trim() ?? string.Empty
            };
            db.Exams.Add(exam);
        }

        exam.Status = outcome;
        exam.Result = outcome;

        // This save must come before synchronizing: the synchronizer loads exams with an untracked
        // database query, so an unsaved exam or outcome would be missing from the recomputed
        // statuses.
        await db.SaveChangesAsync(cancellationToken);

        await CandidateProgressSynchronizer.SynchronizeAsync(
            db,
            studentId,
            saveChanges: true,
            excludedExamIds: null,
            cancellationToken);

        return new RecordResult(exam, created, student.FullName);
    }
}
