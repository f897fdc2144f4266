/*
 * Turns a candidate's records into a set of facts that decide which message templates to show.
 * Evaluate drops cancelled payments, lessons and exams, then works out the next exam and lesson,
 * whether the latest past appointment was missed and not yet followed up, and whether the
 * candidate has gone quiet. These facts go into a CandidateMessageEligibility record. Its
 * IsVisible method maps a template code to the fact that gates that template.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

/// <summary>
/// Decides which operational message templates are meaningful for a candidate.
/// Message history is not a template eligibility fact: contacting the candidate
/// must not hide appointment follow-ups from the broader contact templates.
/// </summary>
public static class CandidateMessageTemplateEligibilityPolicy
{
    /// <summary>
    /// IsVisible trims and lowercases the incoming code before matching, so these values must stay
    /// lowercase or they will never match.
    /// </summary>
    public const string GeneralContact = "general-contact";
    public const string MissingDocuments = "missing-documents";
    public const string PaymentReminder = "payment-reminder";
    public const string ExamAppointment = "exam-appointment";
    public const string LessonReminder = "lesson-reminder";
    public const string AbsenceFollowUp = "absence-follow-up";
    public const string InactiveCandidate = "inactive-candidate";

    /// <summary>
    /// Normalizes candidate records into template-ready facts.
    /// </summary>
    public static CandidateMessageEligibility Evaluate(
        Student student,
        IEnumerable<Payment> payments,
        IEnumerable<Lesson> lessons,
        IEnumerable<Exam> exams,
        IEnumerable<CandidateCallLog> contactRecords,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(student);
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(lessons);
        ArgumentNullException.ThrowIfNull(exams);
        ArgumentNullException.ThrowIfNull(contactRecords);

        // Cancelled items are removed first, so they affect neither the upcoming or past
        // appointments, the activity date, nor the licensed check; contact records are kept whole.
        var activePayments = payments.Where(item => !item.IsCancelled).ToList();
        var activeLessons = lessons.Where(item => !IsCancelledLesson(item)).ToList();
        var activeExams = exams.Where(item => !IsCancelledExam(item)).ToList();
        var contacts = contactRecords.ToList();

        // When two pending exams share the same time, the lower Id wins.
        var upcomingExam = activeExams
            .Where(item => item.ScheduledAt >= now && IsPendingExam(item))
            .OrderBy(item => item.ScheduledAt)
            .ThenBy(item => item.Id)
            .FirstOrDefault();
        var upcomingLesson = activeLessons
            .Where(item => item.StartsAt >= now && IsPlannedLesson(item))
            .OrderBy(item => item.StartsAt)
            .ThenBy(item => item.Id)
            .FirstOrDefault();
        bool hasUpcomingAppointment = upcomingExam is not null || upcomingLesson is not null;

        // A lesson is past only once it has ended, with its duration clamped to at least one
        // minute; a zero-minute lesson at 10:00 ends at 10:01. Exams count as past once
        // ScheduledAt passes. A lesson still planned after its end counts as missed, and an exam
        // counts as missed when IsAbsentExam matches it. Ties on time go to the higher Id.
        var latestPastAppointment = activeLessons
            .Where(item => item.StartsAt.AddMinutes(Math.Max(1, item.DurationMinutes)) < now)
            .Select(item => new AppointmentState(item.StartsAt, item.Id, IsPlannedLesson(item)))
            .Concat(activeExams
                .Where(item => item.ScheduledAt < now)
                .Select(item => new AppointmentState(item.ScheduledAt, item.Id, IsAbsentExam(item))))
            .OrderByDescending(item => item.When)
            .ThenByDescending(item => item.Id)
            .FirstOrDefault();
        // Any call at or after the start of that latest past appointment counts as follow-up, even
        // if it came before the appointment ended.
        bool appointmentContactAlreadyRecorded = latestPastAppointment is not null &&
                                                 contacts.Any(item => item.CalledAt >= latestPastAppointment.When);
        // A future exam or lesson suppresses the absence follow-up, because the candidate is
        // already booked again.
        bool hasUnresolvedAbsence = !hasUpcomingAppointment &&
                                    latestPastAppointment?.WasMissed == true &&
                                    !appointmentContactAlreadyRecorded;

        // DefaultIfEmpty falls back to the registration date so that an empty list does not make
        // Max throw. Future lessons and exams also count, so a booked appointment keeps the
        // candidate active.
        var lastActivityAt = new[]
        {
            student.RegistrationDate,
            activePayments.Select(item => item.PaidAt).DefaultIfEmpty(student.RegistrationDate).Max(),
            activeLessons.Select(item => item.StartsAt).DefaultIfEmpty(student.RegistrationDate).Max(),
            activeExams.Select(item => item.ScheduledAt).DefaultIfEmpty(student.RegistrationDate).Max(),
            contacts.Select(item => item.CalledAt).DefaultIfEmpty(student.RegistrationDate).Max()
        }.Max();
        bool isLicensed = CandidateLifecycleStatusPolicy.HasCompletedRequiredExams(
            student.LicenseCategory, activeExams);
        // The gap uses calendar days and ignores the time of day. Last activity on day 1 at 23:00
        // and now on day 31 at 00:10 gives 30 days, so the candidate is inactive.
        bool isInactive = CandidateRiskPolicy.IsActiveCandidate(student.Status) &&
                          !isLicensed &&
                          (now.Date - lastActivityAt.Date).Days >= 30;

        return new CandidateMessageEligibility(
            CountMissingDocuments(student),
            student.FinalPrice > 0 ? student.RemainingAmount : 0,
            upcomingExam,
            upcomingLesson,
            hasUnresolvedAbsence,
            isInactive);
    }

    private static int CountMissingDocuments(Student student)
    {
        // Each document flag that is not received adds 1, giving a count from 0 to 5.
        return Convert.ToInt32(!student.PhotosReceived) +
               Convert.ToInt32(!student.BirthCertificateReceived) +
               Convert.ToInt32(!student.ResidenceCertificateReceived) +
               Convert.ToInt32(!student.MedicalCertificateReceived) +
               Convert.ToInt32(!student.BloodTypeCardReceived);
    }

    private static bool IsCancelledLesson(Lesson lesson)
        => PlanningStatusPolicy.IsLessonCancelled(lesson.Status);
    private static bool IsPlannedLesson(Lesson lesson)
        => PlanningStatusPolicy.IsLessonPlanned(lesson.Status);
    private static bool IsCancelledExam(Exam exam)
        => PlanningStatusPolicy.IsExamCancelled(exam.Status);
    private static bool IsPendingExam(Exam exam)
        => PlanningStatusPolicy.IsExamPending(exam);
    /// <summary>
    /// Either field equal to "Absent" in any letter case marks the exam as missed.
    /// </summary>
    private static bool IsAbsentExam(Exam exam)
        => string.Equals(exam.Result, "Absent", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(exam.Status, "Absent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Candidate facts used to gate message templates.
    /// </summary>
    public sealed record CandidateMessageEligibility(
        int MissingDocumentCount,
        decimal RemainingAmount,
        Exam? UpcomingExam,
        Lesson? UpcomingLesson,
        bool HasUnresolvedAbsence,
        bool IsInactive)
    {
        /// <summary>
        /// A null code gives a null switch value and falls to the default, so it is visible, as is
        /// any unknown code; " Payment-Reminder " matches PaymentReminder.
        /// </summary>
        public bool IsVisible(string? templateCode) => templateCode?.Trim().ToLowerInvariant() switch
        {
            GeneralContact => true,
            MissingDocuments => MissingDocumentCount > 0,
            PaymentReminder => RemainingAmount > 0,
            ExamAppointment => UpcomingExam is not null,
            LessonReminder => UpcomingLesson is not null,
            AbsenceFollowUp => HasUnresolvedAbsence,
            InactiveCandidate => IsInactive,
            _ => true
        };
    }

    /// <summary>
    /// WasMissed holds the per-kind missed test chosen when the lesson or exam was projected.
    /// </summary>
    private sealed record AppointmentState(DateTime When, int Id, bool WasMissed);
}
