/*
 * Turns one snapshot of the school's records into a sorted list of recommendations for the
 * calendar day after the snapshot's normalized time. Build first indexes students, instructors and
 * vehicles by id and groups payments, lessons, exams and contact records per student. It then
 * makes three passes: risk signals and reminders for each active candidate, then checks on the
 * next day's lessons, then checks on the next day's exams. Every pass writes into one dictionary
 * keyed by the deterministic id that Recommendation builds, and TryAdd keeps the first entry for
 * an id, so a later duplicate is dropped. The collected values are finally ordered by priority,
 * kind and the linked ids.
 */
namespace PribeVo.Core.Services;

using System.Globalization;
using PribeVo.Core.Models;

public static class AutoPilotTodayPlanner
{
    /// <summary>
    /// Throws ArgumentNullException when the snapshot or any of its seven collections is null. Each
    /// pass reuses the same operationalDate, so every id carries the same date prefix and stays
    /// stable when the same snapshot is planned twice.
    /// </summary>
    public static AutoPilotTodayPlan Build(AutoPilotTodaySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(snapshot.Students);
        ArgumentNullException.ThrowIfNull(snapshot.Payments);
        ArgumentNullException.ThrowIfNull(snapshot.Lessons);
        ArgumentNullException.ThrowIfNull(snapshot.Exams);
        ArgumentNullException.ThrowIfNull(snapshot.Instructors);
        ArgumentNullException.ThrowIfNull(snapshot.Vehicles);
        ArgumentNullException.ThrowIfNull(snapshot.ContactRecords);

        // The operational window is the half-open range from midnight of the following day to
        // midnight of the day after that. For example, a snapshot taken at 17:30 on any day covers
        // lessons and exams starting from 00:00 the next day up to, but not including, 00:00 the
        // day after.
        var generatedFor = AlgeriaBusinessTime.NormalizeLocal(snapshot.GeneratedFor);
        DateTime operationalDate = generatedFor.Date.AddDays(1);
        DateTime operationalEnd = operationalDate.AddDays(1);
        // Ids are machine keys that Recommendation builds, so ordinal comparison is used and no
        // culture rules apply.
        var recommendations = new Dictionary<string, AutoPilotRecommendation>(StringComparer.Ordinal);
        // ToDictionary throws ArgumentException when two rows share an Id, so the snapshot must
        // hold unique ids in each of these three collections.
        var students = snapshot.Students.ToDictionary(item => item.Id);
        var instructors = snapshot.Instructors.ToDictionary(item => item.Id);
        var vehicles = snapshot.Vehicles.ToDictionary(item => item.Id);
        // Only students with at least one row get a key. GetRows supplies an empty list for every
        // other student.
        var paymentsByCandidate = GroupByStudent(snapshot.Payments, item => item.StudentId);
        var lessonsByCandidate = GroupByStudent(snapshot.Lessons, item => item.StudentId);
        var examsByCandidate = GroupByStudent(snapshot.Exams, item => item.StudentId);
        var callsByCandidate = GroupByStudent(snapshot.ContactRecords, item => item.StudentId);

        // Only students that CandidateRiskPolicy treats as active get signals and reminders.
        // Ordering by Id makes the pass, and so the order of TryAdd calls, the same on every run.
        var candidates = snapshot.Students
            .Where(student => CandidateRiskPolicy.IsActiveCandidate(student.Status))
            .OrderBy(student => student.Id);
        foreach (var student in candidates)
        {
            var payments = GetRows(paymentsByCandidate, student.Id);
            var lessons = GetRows(lessonsByCandidate, student.Id);
            var exams = GetRows(examsByCandidate, student.Id);
            var calls = GetRows(callsByCandidate, student.Id);
            // Eligibility is computed once per student from the full normalized time. The same
            // result then gates every message action built for that student.
            var eligibility = CandidateMessageTemplateEligibilityPolicy.Evaluate(
                student, payments, lessons, exams, calls, generatedFor);
            // Risk signals are evaluated against the snapshot's date without its time of day,
            // while the recommendations are dated for the next day.
            foreach (var signal in CandidateRiskPolicy.Evaluate(student, payments, lessons, exams, generatedFor.Date))
            {
                var recommendation = FromCandidateSignal(
                    operationalDate,
                    student,
                    signal,
                    eligibility,
                    snapshot.IncludeFinance);
                // FromCandidateSignal returns null for signal types it does not map, and for
                // balance_due when finance is excluded.
                if (recommendation is not null)
                {
                    // A second signal of the same type for the same student yields the same id
                    // (date, rule, student id), so only the first one is kept.
                    recommendations.TryAdd(recommendation.Id, recommendation);
                }
            }

            // Reminders are added after the risk signals, and they use their own rule codes, so
            // they never collide with signal ids.
            AddTomorrowReminders(recommendations, operationalDate, operationalEnd, student, lessons, exams, eligibility);
        }

        // Lessons from every student are checked here, not only active candidates. The
        // StartsAt-then-Id order is required by AddLessonConflicts, whose early break assumes
        // ascending start times.
        var tomorrowLessons = snapshot.Lessons
            .Where(item => item.StartsAt >= operationalDate && item.StartsAt < operationalEnd && !IsCancelled(item))
            .OrderBy(item => item.StartsAt)
            .ThenBy(item => item.Id)
            .ToArray();
        foreach (var lesson in tomorrowLessons)
        {
            AddLessonValidationRecommendations(recommendations, operationalDate, lesson, students, instructors, vehicles);
        }

        // Runs after the per-lesson checks. Conflict ids carry a pair suffix, so they never
        // replace validation entries.
        AddLessonConflicts(recommendations, operationalDate, tomorrowLessons);

        // Exams use the same half-open window and exclude cancelled rows, so the exam checks below
        // never see a cancelled exam.
        var tomorrowExams = snapshot.Exams
            .Where(item => item.ScheduledAt >= operationalDate && item.ScheduledAt < operationalEnd && !IsCancelled(item))
            .OrderBy(item => item.ScheduledAt)
            .ThenBy(item => item.Id)
            .ToArray();
        foreach (var exam in tomorrowExams)
        {
            AddExamValidationRecommendations(recommendations, operationalDate, exam, students);
        }

        // Exam conflicts are only looked for among the next day's non-cancelled exams.
        AddExamConflicts(recommendations, operationalDate, tomorrowExams);

        // Priority is sorted descending by its enum value. Missing ids sort after every real id
        // through int.MaxValue, and the ordinal Id comparison breaks any remaining tie, so the
        // output order is fully determined.
        var ordered = recommendations.Values
            .OrderByDescending(item => item.Priority)
            .ThenBy(item => item.Kind)
            .ThenBy(item => item.StudentId ?? int.MaxValue)
            .ThenBy(item => item.LessonId ?? int.MaxValue)
            .ThenBy(item => item.ExamId ?? int.MaxValue)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
        // The plan carries both the normalized snapshot time and the next-day date it was built
        // for.
        return new AutoPilotTodayPlan(generatedFor, operationalDate, ordered);
    }

    /// <summary>
    /// Maps each known signal type to a recommendation whose priority comes from the signal's
    /// severity. The exception is exam_ready, which is always Opportunity. Null counts and amounts
    /// are reported as 0. failed_exam always opens the candidate record, exam_ready proposes
    /// scheduling the exam type named in the signal, and the other types go through CandidateAction
    /// so that a message is only drafted when its template is visible.
    /// </summary>
    private static AutoPilotRecommendation? FromCandidateSignal(
        DateTime operationalDate,
        Student student,
        CandidateRiskPolicy.CandidateSignal signal,
        CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility eligibility,
        bool includeFinance)
    {
        AutoPilotPriority priority = SignalPriority(signal.Severity);
        return signal.Type switch
        {
            "missing_documents" => Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.MissingDocuments,
                priority,
                "missing_documents",
                studentId: student.Id,
                evidence:
                [
                    Number("missing_document_count", signal.MissingDocumentCount ?? 0),
                    Number("waiting_days", signal.WaitingDays)
                ],
                action: CandidateAction(student.Id, eligibility, "missing-documents")),
            "balance_due" when includeFinance => Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.BalanceDue,
                priority,
                "balance_due",
                studentId: student.Id,
                evidence:
                [
                    Money("amount_dzd", signal.Amount ?? 0),
                    Number("waiting_days", signal.WaitingDays)
                ],
                action: CandidateAction(student.Id, eligibility, "payment-reminder")),
            "failed_exam" => Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.FailedExam,
                priority,
                "failed_exam",
                studentId: student.Id,
                evidence:
                [
                    Text("exam_type", signal.ExamType),
                    Number("attempt_count", signal.AttemptCount),
                    Number("waiting_days", signal.WaitingDays)
                ],
                action: new AutoPilotDraftAction(
                    AutoPilotDraftActionKind.OpenCandidate,
                    "students",
                    student.Id,
                    null,
                    null)),
            "exam_ready" => Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.ExamReady,
                AutoPilotPriority.Opportunity,
                "exam_ready",
                studentId: student.Id,
                evidence: [Text("exam_type", signal.ExamType)],
                action: new AutoPilotDraftAction(
                    AutoPilotDraftActionKind.ScheduleExam,
                    "exams",
                    student.Id,
                    null,
                    signal.ExamType)),
            "inactive" => Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.InactiveCandidate,
                priority,
                "inactive",
                studentId: student.Id,
                evidence:
                [
                    Number("waiting_days", signal.WaitingDays),
                    Date("last_activity_at", signal.LastActivityAt)
                ],
                action: CandidateAction(student.Id, eligibility, "inactive-candidate")),
            _ => null
        };
    }

    /// <summary>
    /// Adds at most one lesson reminder and one exam reminder per student, each for the earliest
    /// matching item in the window, with Id breaking ties. Only planned lessons and pending exams
    /// count. A student without a phone number gets neither, since both drafts prepare a message.
    /// </summary>
    private static void AddTomorrowReminders(
        IDictionary<string, AutoPilotRecommendation> recommendations,
        DateTime operationalDate,
        DateTime operationalEnd,
        Student student,
        IReadOnlyList<Lesson> lessons,
        IReadOnlyList<Exam> exams,
        CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility eligibility)
    {
        if (string.IsNullOrWhiteSpace(student.Phone))
        {
            return;
        }

        Lesson? nextLesson = lessons
            .Where(item =>
                item.StartsAt >= operationalDate &&
                item.StartsAt < operationalEnd &&
                !IsCancelled(item) &&
                IsPlanned(item))
            .OrderBy(item => item.StartsAt)
            .ThenBy(item => item.Id)
            .FirstOrDefault();
        // Even when a planned lesson exists, the reminder is skipped unless eligibility shows the
        // lesson-reminder template.
        if (nextLesson is not null && eligibility.IsVisible("lesson-reminder"))
        {
            AutoPilotRecommendation recommendation = Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.TomorrowLessonReminder,
                AutoPilotPriority.Attention,
                "tomorrow_lesson_reminder",
                studentId: student.Id,
                lessonId: nextLesson.Id,
                evidence:
                [
                    Date("starts_at", nextLesson.StartsAt),
                    Text("lesson_type", nextLesson.LessonType)
                ],
                action: new AutoPilotDraftAction(
                    AutoPilotDraftActionKind.PrepareMessage,
                    "students",
                    student.Id,
                    "lesson-reminder",
                    null));
            // The id includes both the student id and the lesson id, so it cannot clash with the
            // student's signal recommendations.
            recommendations.TryAdd(recommendation.Id, recommendation);
        }

        Exam? nextExam = exams
            .Where(item =>
                item.ScheduledAt >= operationalDate &&
                item.ScheduledAt < operationalEnd &&
                !IsCancelled(item) &&
                IsPending(item))
            .OrderBy(item => item.ScheduledAt)
            .ThenBy(item => item.Id)
            .FirstOrDefault();
        // The exam reminder also needs its exam-appointment template to be visible. Otherwise
        // nothing is added for the exam.
        if (nextExam is not null && eligibility.IsVisible("exam-appointment"))
        {
            AutoPilotRecommendation recommendation = Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.TomorrowExamReminder,
                AutoPilotPriority.Attention,
                "tomorrow_exam_reminder",
                studentId: student.Id,
                examId: nextExam.Id,
                evidence:
                [
                    Date("starts_at", nextExam.ScheduledAt),
                    Text("exam_type", nextExam.Type),
                    Text("exam_center", nextExam.Center)
                ],
                action: new AutoPilotDraftAction(
                    AutoPilotDraftActionKind.PrepareMessage,
                    "students",
                    student.Id,
                    "exam-appointment",
                    null));
            recommendations.TryAdd(recommendation.Id, recommendation);
        }
    }

    /// <summary>
    /// Runs a fixed chain of checks on one lesson. Duration and instructor problems do not stop the
    /// chain. A missing or archived candidate, a missing vehicle and an unusable vehicle each end
    /// it, because the checks after them need that record.
    /// </summary>
    private static void AddLessonValidationRecommendations(
        IDictionary<string, AutoPilotRecommendation> recommendations,
        DateTime operationalDate,
        Lesson lesson,
        IReadOnlyDictionary<int, Student> students,
        IReadOnlyDictionary<int, Instructor> instructors,
        IReadOnlyDictionary<int, Vehicle> vehicles)
    {
        // Every lesson problem is Urgent and opens the lesson for review. Its id is built from
        // whichever of the student, lesson, instructor and vehicle ids are passed, so each rule
        // gives at most one entry per lesson.
        void Add(
            AutoPilotRecommendationKind kind,
            string rule,
            IReadOnlyList<AutoPilotEvidence> evidence,
            int? studentId = null,
            int? instructorId = null,
            int? vehicleId = null)
        {
            var recommendation = Recommendation(
                operationalDate,
                kind,
                AutoPilotPriority.Urgent,
                rule,
                studentId: studentId,
                lessonId: lesson.Id,
                instructorId: instructorId,
                vehicleId: vehicleId,
                evidence: evidence,
                action: new AutoPilotDraftAction(
                    AutoPilotDraftActionKind.ReviewLesson,
                    "lessons",
                    lesson.Id,
                    null,
                    null));
            recommendations.TryAdd(recommendation.Id, recommendation);
        }

        // Durations from 15 to 480 minutes inclusive pass. For example, 10 or 500 minutes is
        // flagged, while 15 and 480 are not.
        if (lesson.DurationMinutes is < 15 or > 480)
        {
            Add(
                AutoPilotRecommendationKind.InvalidLessonDuration,
                "invalid_lesson_duration",
                [Number("duration_minutes", lesson.DurationMinutes)],
                lesson.StudentId,
                lesson.InstructorId,
                lesson.VehicleId);
        }

        // A lesson whose student is not in the snapshot, or whose student has status Archive (in
        // any letter case), is flagged and the remaining checks are skipped. The evidence status
        // is empty when the student is missing.
        if (!students.TryGetValue(lesson.StudentId, out Student? student) ||
            string.Equals(student.Status, "Archive", StringComparison.OrdinalIgnoreCase))
        {
            Add(
                AutoPilotRecommendationKind.CandidateUnavailable,
                "schedule_candidate_unavailable",
                [Text("candidate_status", student?.Status)],
                lesson.StudentId,
                lesson.InstructorId,
                lesson.VehicleId);
            return;
        }

        // A missing or inactive instructor is flagged, with instructor_active false in both cases.
        // The category check runs only when the instructor exists and is active.
        if (!instructors.TryGetValue(lesson.InstructorId, out Instructor? instructor) || !instructor.IsActive)
        {
            Add(
                AutoPilotRecommendationKind.InstructorUnavailable,
                "schedule_instructor_unavailable",
                [Boolean("instructor_active", instructor?.IsActive == true)],
                student.Id,
                lesson.InstructorId,
                lesson.VehicleId);
        }
        else if (!HasCategory(instructor.LicenseCategories, student.LicenseCategory))
        {
            Add(
                AutoPilotRecommendationKind.InstructorCategoryMismatch,
                "schedule_instructor_category_mismatch",
                [
                    Text("instructor_categories", instructor.LicenseCategories),
                    Text("required_category", student.LicenseCategory)
                ],
                student.Id,
                instructor.Id,
                lesson.VehicleId);
        }

        // Without a vehicle, only lessons of type Conduite (in any letter case) are flagged.
        // Either way the method returns here, because every check below needs a vehicle.
        if (lesson.VehicleId is not { } vehicleId)
        {
            if (string.Equals(lesson.LessonType, "Conduite", StringComparison.OrdinalIgnoreCase))
            {
                Add(
                    AutoPilotRecommendationKind.VehicleRequired,
                    "schedule_vehicle_required",
                    [Text("lesson_type", lesson.LessonType)],
                    student.Id,
                    lesson.InstructorId);
            }
            return;
        }

        // The vehicle must exist, have IsAvailable set, and have the status Disponible in any
        // letter case. Failing any one of these ends the checks for this lesson.
        if (!vehicles.TryGetValue(vehicleId, out Vehicle? vehicle) ||
            !vehicle.IsAvailable ||
            !string.Equals(vehicle.Status, "Disponible", StringComparison.OrdinalIgnoreCase))
        {
            Add(
                AutoPilotRecommendationKind.VehicleUnavailable,
                "schedule_vehicle_unavailable",
                [
                    Boolean("vehicle_available", vehicle?.IsAvailable == true),
                    Text("vehicle_status", vehicle?.Status)
                ],
                student.Id,
                lesson.InstructorId,
                vehicleId);
            return;
        }

        // Unlike the instructor's category list, the vehicle holds a single category. It is
        // compared with the student's category after trimming, ignoring letter case.
        if (!string.Equals(vehicle.Category.Trim(), student.LicenseCategory.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Add(
                AutoPilotRecommendationKind.VehicleCategoryMismatch,
                "schedule_vehicle_category_mismatch",
                [
                    Text("vehicle_category", vehicle.Category),
                    Text("required_category", student.LicenseCategory)
                ],
                student.Id,
                lesson.InstructorId,
                vehicle.Id);
        }

        // Expiry is compared by date only, so a document that expires on the lesson's own day
        // still passes and one that expired the day before is flagged. A null expiry date makes
        // the lifted comparison false, so a missing date is never reported as expired.
        var expired = new List<string>(2);
        if (vehicle.InsuranceExpiresOn?.Date < lesson.StartsAt.Date)
        {
            expired.Add("insurance");
        }
        if (vehicle.TechnicalControlExpiresOn?.Date < lesson.StartsAt.Date)
        {
            expired.Add("technical_control");
        }
        if (expired.Count > 0)
        {
            Add(
                AutoPilotRecommendationKind.VehicleDocumentsExpired,
                "schedule_vehicle_documents_expired",
                [
                    Text("expired_documents", string.Join(",", expired)),
                    Date("insurance_expires_on", vehicle.InsuranceExpiresOn),
                    Date("technical_control_expires_on", vehicle.TechnicalControlExpiresOn)
                ],
                student.Id,
                lesson.InstructorId,
                vehicle.Id);
        }
    }

    /// <summary>
    /// Finds pairs of the next day's lessons whose time ranges overlap and that share a candidate,
    /// an instructor or a vehicle. The list must be sorted by StartsAt. For example, a lesson at
    /// 09:00 lasting 60 minutes ends at 10:00: a lesson at 09:30 overlaps it, and one at 10:00
    /// stops the inner loop.
    /// </summary>
    private static void AddLessonConflicts(
        IDictionary<string, AutoPilotRecommendation> recommendations,
        DateTime operationalDate,
        IReadOnlyList<Lesson> lessons)
    {
        for (int index = 0; index < lessons.Count; index++)
        {
            Lesson first = lessons[index];
            DateTime firstEnd = first.StartsAt.AddMinutes(first.DurationMinutes);
            for (int compareIndex = index + 1; compareIndex < lessons.Count; compareIndex++)
            {
                Lesson second = lessons[compareIndex];
                // Because of the sort, every later lesson also starts at or after firstEnd, so
                // none of them can overlap the first one.
                if (second.StartsAt >= firstEnd)
                {
                    break;
                }

                DateTime secondEnd = second.StartsAt.AddMinutes(second.DurationMinutes);
                // With sorted input this only happens when the second lesson has a duration of
                // zero or less. Such a range is treated as touching nothing.
                if (secondEnd <= first.StartsAt)
                {
                    continue;
                }

                var resources = new List<string>(3);
                if (first.StudentId == second.StudentId)
                {
                    resources.Add("candidate");
                }
                if (first.InstructorId == second.InstructorId)
                {
                    resources.Add("instructor");
                }
                // Vehicles count only when both lessons name the same non-null vehicle. Two
                // lessons without a vehicle do not conflict over one.
                if (first.VehicleId.HasValue && first.VehicleId == second.VehicleId)
                {
                    resources.Add("vehicle");
                }
                if (resources.Count == 0)
                {
                    continue;
                }

                // Ordering the pair's ids makes the suffix the same whichever lesson came first.
                // The explicit suffix gives each pair its own id, even when the later lesson
                // appears in several pairs.
                int firstLessonId = Math.Min(first.Id, second.Id);
                int secondLessonId = Math.Max(first.Id, second.Id);
                // The entry is attached to the later-starting lesson and its resources, while the
                // evidence names both lessons.
                var recommendation = Recommendation(
                    operationalDate,
                    AutoPilotRecommendationKind.LessonConflict,
                    AutoPilotPriority.Urgent,
                    "schedule_lesson_conflict",
                    studentId: second.StudentId,
                    lessonId: second.Id,
                    instructorId: second.InstructorId,
                    vehicleId: second.VehicleId,
                    identitySuffix: $"{firstLessonId}-{secondLessonId}",
                    evidence:
                    [
                        Number("first_lesson_id", firstLessonId),
                        Number("second_lesson_id", secondLessonId),
                        Text("conflicting_resources", string.Join(",", resources)),
                        Date("first_starts_at", first.StartsAt),
                        Date("second_starts_at", second.StartsAt)
                    ],
                    action: new AutoPilotDraftAction(
                        AutoPilotDraftActionKind.ReviewLesson,
                        "lessons",
                        second.Id,
                        null,
                        null));
                recommendations.TryAdd(recommendation.Id, recommendation);
            }
        }
    }

    /// <summary>
    /// Handles one exam from the next day. A missing or archived candidate gives an Urgent review
    /// and stops there. Otherwise, only a pending exam whose candidate still lacks documents
    /// produces a recommendation.
    /// </summary>
    private static void AddExamValidationRecommendations(
        IDictionary<string, AutoPilotRecommendation> recommendations,
        DateTime operationalDate,
        Exam exam,
        IReadOnlyDictionary<int, Student> students)
    {
        if (!students.TryGetValue(exam.StudentId, out Student? student) ||
            string.Equals(student.Status, "Archive", StringComparison.OrdinalIgnoreCase))
        {
            AutoPilotRecommendation unavailable = Recommendation(
                operationalDate,
                AutoPilotRecommendationKind.ExamCandidateUnavailable,
                AutoPilotPriority.Urgent,
                "exam_candidate_unavailable",
                studentId: exam.StudentId,
                examId: exam.Id,
                evidence: [Text("candidate_status", student?.Status)],
                action: new AutoPilotDraftAction(
                    AutoPilotDraftActionKind.ReviewExam,
                    "exams",
                    exam.Id,
                    null,
                    null));
            recommendations.TryAdd(unavailable.Id, unavailable);
            return;
        }

        if (!IsPending(exam))
        {
            return;
        }

        // The count is between 0 and 5, so only the value 0 passes this check.
        int missingDocuments = CountMissingDocuments(student);
        if (missingDocuments <= 0)
        {
            return;
        }

        AutoPilotRecommendation recommendation = Recommendation(
            operationalDate,
            AutoPilotRecommendationKind.TomorrowExamMissingDocuments,
            AutoPilotPriority.Urgent,
            "tomorrow_exam_missing_documents",
            studentId: student.Id,
            examId: exam.Id,
            evidence:
            [
                Number("missing_document_count", missingDocuments),
                Text("exam_type", exam.Type),
                Date("starts_at", exam.ScheduledAt)
            ],
            action: new AutoPilotDraftAction(
                AutoPilotDraftActionKind.ReviewExam,
                "exams",
                exam.Id,
                null,
                null));
        recommendations.TryAdd(recommendation.Id, recommendation);
    }

    /// <summary>
    /// Treats any two exams of the same student and the same type on the next day as a conflict,
    /// whatever their times are. Types are compared after trimming and upper-casing.
    /// </summary>
    private static void AddExamConflicts(
        IDictionary<string, AutoPilotRecommendation> recommendations,
        DateTime operationalDate,
        IReadOnlyList<Exam> exams)
    {
        foreach (IGrouping<(int StudentId, string Type), Exam> group in exams
            .GroupBy(item => (item.StudentId, item.Type.Trim().ToUpperInvariant()))
            .Where(group => group.Count() > 1))
        {
            // Only neighbouring exams in time order are paired. For example, three exams A, B and
            // C give the pairs A-B and B-C, but not A-C.
            Exam[] ordered = group.OrderBy(item => item.ScheduledAt).ThenBy(item => item.Id).ToArray();
            for (int index = 1; index < ordered.Length; index++)
            {
                Exam previous = ordered[index - 1];
                Exam current = ordered[index];
                int firstExamId = Math.Min(previous.Id, current.Id);
                int secondExamId = Math.Max(previous.Id, current.Id);
                // As with lessons, the ordered id pair keeps each conflict's id unique. The entry
                // is attached to the later exam, and the evidence shows the later exam's own type
                // text.
                var recommendation = Recommendation(
                    operationalDate,
                    AutoPilotRecommendationKind.ExamConflict,
                    AutoPilotPriority.Urgent,
                    "schedule_exam_conflict",
                    studentId: current.StudentId,
                    examId: current.Id,
                    identitySuffix: $"{firstExamId}-{secondExamId}",
                    evidence:
                    [
                        Text("exam_type", current.Type),
                        Number("first_exam_id", firstExamId),
                        Number("second_exam_id", secondExamId),
                        Date("first_starts_at", previous.ScheduledAt),
                        Date("second_starts_at", current.ScheduledAt)
                    ],
                    action: new AutoPilotDraftAction(
                        AutoPilotDraftActionKind.ReviewExam,
                        "exams",
                        current.Id,
                        null,
                        null));
                recommendations.TryAdd(recommendation.Id, recommendation);
            }
        }
    }

    /// <summary>
    /// Builds the id as the yyyyMMdd-formatted operational date, the rule code and a subject,
    /// joined with colons. Without an explicit suffix, the subject joins the non-null ids in a
    /// fixed order: student, lesson, exam, instructor, vehicle. For example, rule
    /// invalid_lesson_duration with student 42, lesson 7, instructor 3 and no vehicle gives the
    /// subject 42-7-3. When no id is given at all, the subject is global.
    /// </summary>
    private static AutoPilotRecommendation Recommendation(
        DateTime operationalDate,
        AutoPilotRecommendationKind kind,
        AutoPilotPriority priority,
        string ruleCode,
        int? studentId = null,
        int? lessonId = null,
        int? examId = null,
        int? instructorId = null,
        int? vehicleId = null,
        string? identitySuffix = null,
        IReadOnlyList<AutoPilotEvidence>? evidence = null,
        AutoPilotDraftAction? action = null)
    {
        string suffix = identitySuffix ?? string.Join("-",
            new[]
            {
                studentId?.ToString(CultureInfo.InvariantCulture),
                lessonId?.ToString(CultureInfo.InvariantCulture),
                examId?.ToString(CultureInfo.InvariantCulture),
                instructorId?.ToString(CultureInfo.InvariantCulture),
                vehicleId?.ToString(CultureInfo.InvariantCulture)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        string subject = string.IsNullOrWhiteSpace(suffix) ? "global" : suffix;
        string id = $"{operationalDate:yyyyMMdd}:{ruleCode}:{subject}";
        // Missing evidence becomes an empty list and a missing action becomes a None action with
        // an empty target, so callers never receive nulls for either.
        return new AutoPilotRecommendation(
            id,
            kind,
            priority,
            ruleCode,
            studentId,
            lessonId,
            examId,
            instructorId,
            vehicleId,
            evidence ?? [],
            action ?? new AutoPilotDraftAction(
                AutoPilotDraftActionKind.None,
                string.Empty,
                null,
                null,
                null));
    }

    /// <summary>
    /// Drafts a message with the template code when eligibility shows that template. Otherwise it
    /// falls back to opening the candidate record without a template.
    /// </summary>
    private static AutoPilotDraftAction CandidateAction(
        int studentId,
        CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility eligibility,
        string templateCode)
        => eligibility.IsVisible(templateCode)
            ? new AutoPilotDraftAction(
                AutoPilotDraftActionKind.PrepareMessage,
                "students",
                studentId,
                templateCode,
                null)
            : new AutoPilotDraftAction(
                AutoPilotDraftActionKind.OpenCandidate,
                "students",
                studentId,
                null,
                null);

    /// <summary>
    /// Matching is exact and case-sensitive: only critical and warning are raised, and any other
    /// severity, including an unknown one, becomes Opportunity.
    /// </summary>
    private static AutoPilotPriority SignalPriority(string severity)
        => severity switch
        {
            "critical" => AutoPilotPriority.Urgent,
            "warning" => AutoPilotPriority.Attention,
            _ => AutoPilotPriority.Opportunity
        };

    /// <summary>
    /// Each list holds every row for one student id, in the order the rows appeared in the input.
    /// </summary>
    private static Dictionary<int, List<T>> GroupByStudent<T>(IEnumerable<T> rows, Func<T, int> studentId)
        => rows.GroupBy(studentId).ToDictionary(group => group.Key, group => group.ToList());

    /// <summary>
    /// Students without rows get an empty list, so the policies and filters always receive a list
    /// and never null.
    /// </summary>
    private static IReadOnlyList<T> GetRows<T>(IReadOnlyDictionary<int, List<T>> rows, int studentId)
        => rows.TryGetValue(studentId, out List<T>? value) ? value : [];

    /// <summary>
    /// Splits the instructor's categories on commas, semicolons, slashes and pipes, trims each
    /// part, and looks for a whole-token match ignoring case. For example, "B, C/D" matches "c",
    /// but "BE" does not match "B".
    /// </summary>
    private static bool HasCategory(string categories, string requiredCategory)
        => categories
            .Split([',', ';', '/', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(item => string.Equals(item, requiredCategory.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each status check delegates to PlanningStatusPolicy, so the planner holds no status strings
    /// of its own for lessons or exams.
    /// </summary>
    private static bool IsCancelled(Lesson lesson) => PlanningStatusPolicy.IsLessonCancelled(lesson.Status);

    private static bool IsPlanned(Lesson lesson) => PlanningStatusPolicy.IsLessonPlanned(lesson.Status);

    private static bool IsCancelled(Exam exam) => PlanningStatusPolicy.IsExamCancelled(exam.Status);

    /// <summary>
    /// Unlike the other status helpers, this one passes the whole exam to the policy rather than
    /// only its status.
    /// </summary>
    private static bool IsPending(Exam exam) => PlanningStatusPolicy.IsExamPending(exam);

    /// <summary>
    /// Adds 1 for each of the five document flags that is false. For example, a student missing
    /// only photos and the medical certificate gets 2.
    /// </summary>
    private static int CountMissingDocuments(Student student)
        => Convert.ToInt32(!student.PhotosReceived) +
           Convert.ToInt32(!student.BirthCertificateReceived) +
           Convert.ToInt32(!student.ResidenceCertificateReceived) +
           Convert.ToInt32(!student.MedicalCertificateReceived) +
           Convert.ToInt32(!student.BloodTypeCardReceived);

    /// <summary>
    /// Text is trimmed, and null becomes an empty string, so evidence values are never null.
    /// </summary>
    private static AutoPilotEvidence Text(string code, string? value) => new(code, value?.Trim() ?? string.Empty);

    /// <summary>
    /// Invariant culture keeps the digits and signs the same on every machine.
    /// </summary>
    private static AutoPilotEvidence Number(string code, int value) => new(code, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Shows up to two decimals without trailing zeros. For example, 1500.00 becomes "1500" and
    /// 1234.567 becomes "1234.57".
    /// </summary>
    private static AutoPilotEvidence Money(string code, decimal value) => new(code, value.ToString("0.##", CultureInfo.InvariantCulture));

    /// <summary>
    /// Fixed lowercase literals are used instead of bool.ToString, which would give "True" or
    /// "False".
    /// </summary>
    private static AutoPilotEvidence Boolean(string code, bool value) => new(code, value ? "true" : "false");

    /// <summary>
    /// The round-trip "O" format keeps the full date, time and kind. A null date gives an empty
    /// string.
    /// </summary>
    private static AutoPilotEvidence Date(string code, DateTime? value) => new(code, value?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty);
}
