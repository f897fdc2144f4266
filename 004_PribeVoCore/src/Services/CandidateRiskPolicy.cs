/*
 * Turns one candidate's record, payments, lessons and exams into a list of follow-up signals, each
 * with a type code and a severity of critical, warning or info. Evaluate runs its checks on the
 * same inputs in a fixed order: missing documents, unpaid balance, failed exams, readiness for the
 * next exam, then inactivity. The exam checks walk the ordered list of required exam types for the
 * licence category. They rely on the lifecycle and planning status policies to decide which
 * attempts are cancelled, pending, passed or failed. Candidates whose status is neither active nor
 * waiting get no signals at all.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

public static class CandidateRiskPolicy
{
    public const string MissingDocuments = "missing_documents";
    public const string BalanceDue = "balance_due";
    public const string FailedExam = "failed_exam";
    public const string ExamReady = "exam_ready";
    public const string Inactive = "inactive";
    public const string Critical = "critical";
    public const string Warning = "warning";
    public const string Info = "info";

    public static IReadOnlyList<CandidateSignal> Evaluate(Student student, IEnumerable<Payment> payments, IEnumerable<Lesson> lessons, IEnumerable<Exam> exams, DateTime today)
    {
        ArgumentNullException.ThrowIfNull(student);
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(lessons);
        ArgumentNullException.ThrowIfNull(exams);

        // Any other status, null included, returns an empty list before any of the collections are
        // enumerated.
        if (!IsActiveCandidate(student.Status))
        {
            return Array.Empty<CandidateSignal>();
        }

        // Truncated to midnight so every day count below is in whole calendar days, whatever time
        // of day the caller passed.
        today = today.Date;
        var activePayments = payments.Where(payment => !payment.IsCancelled).ToList();
        var lessonList = lessons.ToList();
        var examList = exams.ToList();
        var signals = new List<CandidateSignal>();

        // Clamped at zero so a registration date in the future does not give a negative wait.
        var waitingDays = Math.Max(0, (today - student.RegistrationDate.Date).Days);
        // Five documents are tracked. For example, none received after 14 days gives 5 missing;
        // that is at least 3 with a wait of at least 7, so the signal is Critical.
        var missingDocuments = 5 - CountDocuments(student);
        if (missingDocuments > 0)
        {
            signals.Add(new CandidateSignal(
                MissingDocuments,
                missingDocuments >= 3 && waitingDays >= 7 ? Critical : Warning,
                waitingDays,
                MissingDocumentCount: missingDocuments));
        }

        // Only non-cancelled payments count, and an overpayment is clamped to zero so it raises no
        // signal. For example, a price of 1000 with 400 paid leaves 600, which stays a Warning
        // until the wait reaches 30 days.
        var paid = activePayments.Sum(payment => payment.Amount);
        var balance = Math.Max(0m, student.FinalPrice - paid);
        if (balance > 0m)
        {
            signals.Add(new CandidateSignal(
                BalanceDue,
                waitingDays >= 30 ? Critical : Warning,
                waitingDays,
                Amount: balance));
        }

        var requiredTypes = RequiredExamTypes(student.LicenseCategory);
        // Cancelled exams are dropped from the exam checks but still count as activity further
        // down.
        var validExams = examList.Where(exam => !PlanningStatusPolicy.IsExamCancelled(exam.Status)).ToList();
        // A type counts as passed when its latest non-cancelled attempt is a pass.
        var passedTypes = requiredTypes
            .Where(examType =>
            {
                var latest = CandidateLifecycleStatusPolicy.LatestAttempt(validExams, examType);
                return latest != null && CandidateLifecycleStatusPolicy.IsPassed(latest);
            })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var examType in requiredTypes)
        {
            var attempts = validExams.Where(exam => string.Equals(exam.Type, examType, StringComparison.OrdinalIgnoreCase)).ToList();
            var latest = CandidateLifecycleStatusPolicy.LatestAttempt(attempts, examType);
            // Raised only while the type is still unpassed. For example, a failure scheduled 20
            // days ago is Critical because it is 14 days or more. AttemptCount counts every
            // non-cancelled attempt of that type.
            if (latest != null && CandidateLifecycleStatusPolicy.IsFailed(latest) && !passedTypes.Contains(examType))
            {
                var daysSinceFailure = Math.Max(0, (today - latest.ScheduledAt.Date).Days);
                signals.Add(new CandidateSignal(
                    FailedExam,
                    daysSinceFailure >= 14 ? Critical : Warning,
                    daysSinceFailure,
                    ExamType: examType,
                    AttemptCount: attempts.Count));
            }
        }

        // The first unpassed type in required order; it is null once every type is passed, and
        // then no readiness signal is raised.
        var nextRequired = requiredTypes.FirstOrDefault(type => !passedTypes.Contains(type));
        if (nextRequired != null)
        {
            var index = Array.IndexOf(requiredTypes, nextRequired);
            var previousPassed = requiredTypes.Take(index).All(passedTypes.Contains);
            // Bookings from earlier today still count, since today holds midnight.
            var hasFutureBooking = validExams.Any(exam =>
                string.Equals(exam.Type, nextRequired, StringComparison.OrdinalIgnoreCase)
                && exam.ScheduledAt >= today
                && PlanningStatusPolicy.IsExamPending(exam));
            var latestAttempt = CandidateLifecycleStatusPolicy.LatestAttempt(validExams, nextRequired);
            // Ready means all five documents are in, nothing is pending for that type and its
            // latest attempt is not a failure; a failed type is reported by the failed-exam signal
            // instead.
            if (missingDocuments == 0 && previousPassed && !hasFutureBooking
                && (latestAttempt == null || !CandidateLifecycleStatusPolicy.IsFailed(latestAttempt)))
            {
                signals.Add(new CandidateSignal(
                    ExamReady,
                    Info,
                    waitingDays,
                    ExamType: nextRequired));
            }
        }

        // Takes the latest of registration, non-cancelled payment, lesson start and exam date,
        // cancelled exams included; DefaultIfEmpty keeps Max from throwing on an empty list.
        var lastActivity = new[]
        {
            student.RegistrationDate,
            activePayments.Select(item => item.PaidAt).DefaultIfEmpty(student.RegistrationDate).Max(),
            lessonList.Select(item => item.StartsAt).DefaultIfEmpty(student.RegistrationDate).Max(),
            examList.Select(item => item.ScheduledAt).DefaultIfEmpty(student.RegistrationDate).Max()
        }.Max();
        // Items dated in the future push lastActivity ahead, and the clamp then gives zero.
        var inactiveDays = Math.Max(0, (today - lastActivity.Date).Days);
        // Candidates who have passed every required type are never flagged as inactive. From 30
        // days the signal is a Warning, and from 60 days it is Critical.
        if (inactiveDays >= 30 && !requiredTypes.All(passedTypes.Contains))
        {
            signals.Add(new CandidateSignal(
                Inactive,
                inactiveDays >= 60 ? Critical : Warning,
                inactiveDays,
                LastActivityAt: lastActivity));
        }

        return signals;
    }

    public static bool IsActiveCandidate(string status)
    {
        return string.Equals(status, "Actif", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "En attente", StringComparison.OrdinalIgnoreCase);
    }

    private static int CountDocuments(Student student)
    {
        // Each true flag converts to 1, so the result runs from 0 to 5.
        return Convert.ToInt32(student.PhotosReceived)
            + Convert.ToInt32(student.BirthCertificateReceived)
            + Convert.ToInt32(student.ResidenceCertificateReceived)
            + Convert.ToInt32(student.MedicalCertificateReceived)
            + Convert.ToInt32(student.BloodTypeCardReceived);
    }

    /// <summary>
    /// The order matters, because Evaluate treats the list as the sequence the candidate must pass.
    /// A and A1 get the motorcycle list; every other category, null included, gets the other list.
    /// </summary>
    private static string[] RequiredExamTypes(string category)
    {
        if (string.Equals(category, "A", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "A1", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { "Code", "MotoVirage", "MotoCircuit8" };
        }

        return new[] { "Code", "Creneau", "Circulation" };
    }

    /// <summary>
    /// Optional members are filled only for the signal types that use them. For failed exams and
    /// inactivity, WaitingDays holds the days since the failure or since the last activity.
    /// </summary>
    public sealed record CandidateSignal(
        string Type,
        string Severity,
        int WaitingDays,
        int? MissingDocumentCount = null,
        decimal? Amount = null,
        string? ExamType = null,
        int AttemptCount = 0,
        DateTime? LastActivityAt = null);
}
