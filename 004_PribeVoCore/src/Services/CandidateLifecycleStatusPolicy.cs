/*
 * Derives a candidate's code status, driving status and overall lifecycle status from exam history
 * and completed hours. Cancelled exams are ignored, and only the latest attempt of each exam type
 * counts. Categories A and A1 need the motorcycle practical types, and every other category needs
 * Creneau and Circulation. An attempt's outcome is read from its Result first and then its Status,
 * normalised through PlanningStatusPolicy. The lifecycle status keeps Archive and Suspendu,
 * becomes Reussi only when code and driving both succeeded, and otherwise turns a stored Reussi
 * back into Actif.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

public static class CandidateLifecycleStatusPolicy
{
    public const string SucceededStatus = "Reussi";

    public static string Resolve(
        string? currentStatus,
        string licenseCategory,
        IEnumerable<Exam> exams)
    {
        // Hours only choose between "Non commence" and "En cours", and ResolveLifecycleStatus
        // treats those two the same. Passing zero hours therefore leaves the lifecycle result
        // unchanged.
        return ResolveProgress(currentStatus, licenseCategory, exams, 0, 0).LifecycleStatus;
    }

    public static ProgressResolution ResolveProgress(
        string? currentStatus,
        string licenseCategory,
        IEnumerable<Exam> exams,
        int codeHoursCompleted,
        int drivingHoursCompleted)
    {
        ArgumentNullException.ThrowIfNull(exams);

        var normalizedCurrentStatus = string.IsNullOrWhiteSpace(currentStatus) ? "Actif" : currentStatus;
        var validExams = exams.Where(exam => !PlanningStatusPolicy.IsExamCancelled(exam.Status)).ToList();
        var codeAttempt = LatestAttempt(validExams, "Code");
        var practicalAttempts = RequiredPracticalTypes(licenseCategory)
            .Select(type => LatestAttempt(validExams, type))
            .ToArray();

        var codeStatus = DeriveAttemptStatus(codeAttempt, codeHoursCompleted);
        // The checks run in order of precedence: all passed, then any failed, then any attempt or
        // hours. A missing attempt makes All false. For example, a passed Creneau with a failed
        // Circulation gives "Echoue", and a passed Creneau with no Circulation attempt and no
        // hours gives "En cours".
        var drivingStatus = practicalAttempts.All(attempt => attempt != null && IsPassed(attempt))
            ? SucceededStatus
            : practicalAttempts.Any(attempt => attempt != null && IsFailed(attempt))
                ? "Echoue"
                : practicalAttempts.Any(attempt => attempt != null) || drivingHoursCompleted > 0
                    ? "En cours"
                    : "Non commence";
        var lifecycleStatus = ResolveLifecycleStatus(normalizedCurrentStatus, codeStatus, drivingStatus);
        return new ProgressResolution(codeStatus, drivingStatus, lifecycleStatus);
    }

    public static string ResolveLifecycleStatus(
        string? currentStatus,
        string? codeStatus,
        string? drivingStatus)
    {
        var normalizedCurrentStatus = string.IsNullOrWhiteSpace(currentStatus)
            ? "Actif"
            : currentStatus;

        // These statuses win over any exam result and are returned with their stored casing.
        if (string.Equals(normalizedCurrentStatus, "Archive", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalizedCurrentStatus, "Suspendu", StringComparison.OrdinalIgnoreCase))
        {
            return normalizedCurrentStatus;
        }

        if (string.Equals(codeStatus, SucceededStatus, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(drivingStatus, SucceededStatus, StringComparison.OrdinalIgnoreCase))
        {
            return SucceededStatus;
        }

        // A candidate stored as Reussi whose latest attempts no longer all pass, for example after
        // a newer failed attempt, drops back to Actif.
        return string.Equals(normalizedCurrentStatus, SucceededStatus, StringComparison.OrdinalIgnoreCase)
            ? "Actif"
            : normalizedCurrentStatus;
    }

    public static bool HasCompletedRequiredExams(
        string licenseCategory,
        IEnumerable<Exam> exams)
    {
        ArgumentNullException.ThrowIfNull(exams);
        // The snapshot lets the exams be enumerated once and then searched for each required type.
        // Cancelled exams are dropped inside LatestAttempt.
        var examSnapshot = exams.ToList();

        return new[] { "Code" }
            .Concat(RequiredPracticalTypes(licenseCategory))
            .All(type =>
            {
                var attempt = LatestAttempt(examSnapshot, type);
                return attempt is not null && IsPassed(attempt);
            });
    }

    public static Exam? LatestAttempt(IEnumerable<Exam> exams, string examType)
    {
        ArgumentNullException.ThrowIfNull(exams);

        // Ties on ScheduledAt are broken by the higher Id. If no exam matches, the result is null.
        return exams
            .Where(exam => !PlanningStatusPolicy.IsExamCancelled(exam.Status) &&
                           string.Equals(exam.Type, examType, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(exam => exam.ScheduledAt)
            .ThenByDescending(exam => exam.Id)
            .FirstOrDefault();
    }

    public static bool IsPassed(Exam exam)
    {
        return PlanningStatusPolicy.NormalizeExamResult(Outcome(exam)) == SucceededStatus;
    }

    public static bool IsFailed(Exam exam)
    {
        return PlanningStatusPolicy.NormalizeExamResult(Outcome(exam)) == "Echoue";
    }

    public static bool IsFinalOutcome(string? value)
    {
        return PlanningStatusPolicy.IsFinalOutcome(value);
    }

    private static string? Outcome(Exam exam)
    {
        // Result takes priority. Status counts only when Result is not a final outcome and Status
        // is one.
        if (IsFinalOutcome(exam.Result)) return exam.Result;
        if (!IsFinalOutcome(exam.Status)) return null;
        return exam.Status;
    }

    private static string DeriveAttemptStatus(Exam? attempt, int completedHours)
    {
        if (attempt is not null && IsPassed(attempt)) return SucceededStatus;
        if (attempt is not null && IsFailed(attempt)) return "Echoue";
        // An attempt with no final outcome yields "En cours" even with zero hours. Without an
        // attempt, any positive hour count also yields "En cours".
        if (attempt is null && completedHours <= 0) return "Non commence";
        return "En cours";
    }

    private static string[] RequiredPracticalTypes(string category)
    {
        return IsMotorcycleCategory(category)
            ? new[] { "MotoVirage", "MotoCircuit8" }
            : new[] { "Creneau", "Circulation" };
    }

    private static bool IsMotorcycleCategory(string category)
    {
        // The comparison ignores case, so "a1" counts as a motorcycle category.
        return string.Equals(category, "A", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(category, "A1", StringComparison.OrdinalIgnoreCase);
    }

    public sealed record ProgressResolution(
        string CodeStatus,
        string DrivingStatus,
        string LifecycleStatus);
}
