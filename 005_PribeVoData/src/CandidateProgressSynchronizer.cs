/*
 * Recomputes a student's CodeStatus, DrivingStatus and Status from their stored exams, optionally
 * ignoring listed exam ids, and saves by default.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Data;

public static class CandidateProgressSynchronizer
{
    public static async Task<bool> SynchronizeAsync(
        AppDbContext db,
        int studentId,
        bool saveChanges = true,
        IReadOnlyCollection<int>? excludedExamIds = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        var student = await db.Students.FirstOrDefaultAsync(item => item.Id == studentId, cancellationToken);
        // A missing student returns false, and nothing is changed or saved.
        if (student is null)
            return false;

        var excludedIds = excludedExamIds?.ToHashSet() ?? [];

        // Exams are read untracked because only the student is modified. The student is tracked,
        // so the three assignments below persist on SaveChanges.
        var exams = await db.Exams
            .AsNoTracking()
            .Where(item => item.StudentId == studentId)
            .ToListAsync(cancellationToken);

        // Excluded ids are dropped in memory after loading.
        if (excludedIds.Count > 0)
            exams.RemoveAll(exam => excludedIds.Contains(exam.Id));

        var resolution = CandidateLifecycleStatusPolicy.ResolveProgress(
            student.Status,
            student.LicenseCategory,
            exams,
            student.CodeHoursCompleted,
            student.DrivingHoursCompleted);

        student.CodeStatus = resolution.CodeStatus;
        student.DrivingStatus = resolution.DrivingStatus;
        student.Status = resolution.LifecycleStatus;

        // Passing false leaves the tracked student changes for the caller's own SaveChanges.
        if (saveChanges)
            await db.SaveChangesAsync(cancellationToken);

        return true;
    }
}
