/*
 * Checks the day planner by building one clean day and then breaking it in exactly one way per
 * test. The snapshot time is 10:00, and the plan works on the following day. Recommendations carry
 * a kind, a priority, evidence, an identifier and a draft action. Finance recommendations appear
 * only when the snapshot asks for them.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class AutoPilotTodayPlannerTests
{
    private static readonly DateTime Now = new(2026, 5, 27, 10, 0, 0);
    private static readonly DateTime Tomorrow = Now.Date.AddDays(1);

    /// <summary>
    /// The default day is valid in every respect. The candidate has every document, the instructor
    /// and vehicle are active and category B, and one lesson runs tomorrow at 9:00 with no duration
    /// set.
    /// </summary>
    private sealed class Day
    {
        public Student Student { get; } = new()
        {
            Id = 1, FullName = "Candidat", Phone = "0555123456", LicenseCategory = "B", Status = "Actif",
            RegistrationDate = Now.Date.AddDays(-5), PhotosReceived = true, BirthCertificateReceived = true,
            ResidenceCertificateReceived = true, MedicalCertificateReceived = true, BloodTypeCardReceived = true
        };
        public Instructor Instructor { get; } = new() { Id = 1, LicenseCategories = "B", IsActive = true };
        /// <summary>
        /// The insurance expires on the lesson day itself and still counts as valid. Setting the
        /// expiry to today is what makes it count as expired.
        /// </summary>
        public Vehicle Vehicle { get; } = new() { Id = 1, Category = "B", Status = "Disponible", IsAvailable = true, InsuranceExpiresOn = Tomorrow };
        public List<Lesson> Lessons { get; } = [new() { Id = 10, StudentId = 1, InstructorId = 1, VehicleId = 1, StartsAt = Tomorrow.AddHours(9) }];
        public List<Exam> Exams { get; } = [];
        public List<Payment> Payments { get; } = [];

        /// <summary>
        /// Each call builds a snapshot from the current state of the fields, so tests can change
        /// them before calling.
        /// </summary>
        public AutoPilotTodayPlan Build(bool includeFinance = true) => AutoPilotTodayPlanner.Build(new AutoPilotTodaySnapshot(
            Now, [Student], Payments, Lessons, Exams, [Instructor], [Vehicle], [], includeFinance));
    }

    [Fact]
    public void Plan_for_tomorrow_prepares_the_lesson_reminder_of_a_clean_schedule()
    {
        var plan = new Day().Build();

        Assert.Equal(Tomorrow, plan.OperationalDate);
        // A clean day has no urgent items and no blockers.
        Assert.Equal(0, plan.UrgentCount + plan.BlockerCount);
        var reminder = Assert.Single(plan.Recommendations, item => item.Kind == AutoPilotRecommendationKind.TomorrowLessonReminder);
        Assert.Equal((1, 10), (reminder.StudentId, reminder.LessonId));
        // The reminder opens a message draft for student 1 with the "lesson-reminder" template.
        Assert.Equal(new AutoPilotDraftAction(AutoPilotDraftActionKind.PrepareMessage, "students", 1, "lesson-reminder"), reminder.DraftAction);
    }

    [Theory]
    [InlineData("no_vehicle", AutoPilotRecommendationKind.VehicleRequired)]
    [InlineData("instructor_inactive", AutoPilotRecommendationKind.InstructorUnavailable)]
    [InlineData("instructor_category", AutoPilotRecommendationKind.InstructorCategoryMismatch)]
    [InlineData("vehicle_broken", AutoPilotRecommendationKind.VehicleUnavailable)]
    [InlineData("vehicle_category", AutoPilotRecommendationKind.VehicleCategoryMismatch)]
    [InlineData("insurance_expired", AutoPilotRecommendationKind.VehicleDocumentsExpired)]
    [InlineData("candidate_archived", AutoPilotRecommendationKind.CandidateUnavailable)]
    [InlineData("too_long", AutoPilotRecommendationKind.InvalidLessonDuration)]
    public void Each_lesson_fault_of_tomorrow_gives_its_urgent_review(string fault, AutoPilotRecommendationKind expected)
    {
        var day = new Day();
        // Each case breaks exactly one rule. The test below then expects a single urgent item,
        // which shows that the faults do not raise one another.
        switch (fault)
        {
            case "no_vehicle": day.Lessons[0].VehicleId = null; break;
            case "instructor_inactive": day.Instructor.IsActive = false; break;
            // The instructor holds A and C but not the lesson's category B.
            case "instructor_category": day.Instructor.LicenseCategories = "A; C"; break;
            case "vehicle_broken": day.Vehicle.Status = "En panne"; break;
            case "vehicle_category": day.Vehicle.Category = "C"; break;
            case "insurance_expired": day.Vehicle.InsuranceExpiresOn = Now.Date; break;
            case "candidate_archived": day.Student.Status = "Archive"; break;
            // A lesson of 481 minutes is rejected as too long.
            case "too_long": day.Lessons[0].DurationMinutes = 481; break;
        }

        var urgent = day.Build().Recommendations.Where(item => item.Priority == AutoPilotPriority.Urgent).ToArray();

        var item = Assert.Single(urgent);
        Assert.Equal(expected, item.Kind);
        // Every fault in this list points to reviewing lesson 10, not to the person or vehicle.
        Assert.Equal(new AutoPilotDraftAction(AutoPilotDraftActionKind.ReviewLesson, "lessons", 10), item.DraftAction);
    }

    [Fact]
    public void Overlapping_lessons_and_duplicate_exams_are_reported_once_per_pair()
    {
        var day = new Day();
        // Lesson 11 runs from 9:30 to 10:00 with the same instructor, so it overlaps lesson 10,
        // which starts at 9:00.
        day.Lessons.Add(new Lesson { Id = 11, StudentId = 2, InstructorId = 1, StartsAt = Tomorrow.AddHours(9.5), DurationMinutes = 30, LessonType = "Code" });
        // Lesson 12 starts when lesson 11 ends, and only one lesson conflict is expected, so
        // back-to-back lessons do not conflict. This also means lesson 10's default duration ends
        // by 10:00.
        day.Lessons.Add(new Lesson { Id = 12, StudentId = 3, InstructorId = 1, StartsAt = Tomorrow.AddHours(10), LessonType = "Code" });
        day.Exams.Add(new Exam { Id = 21, StudentId = 1, Type = "Code", ScheduledAt = Tomorrow.AddHours(8) });
        // " code " matches "Code" after trimming and ignoring case, so these two are a duplicate
        // exam for the same student.
        day.Exams.Add(new Exam { Id = 20, StudentId = 1, Type = " code ", ScheduledAt = Tomorrow.AddHours(14) });

        var plan = day.Build();

        var lessonConflict = Assert.Single(plan.Recommendations, item => item.Kind == AutoPilotRecommendationKind.LessonConflict);
        // The identifier joins the operational date as yyyyMMdd, a rule key and the two ids in
        // ascending order. That is why exams 21 and 20 below appear as "20-21".
        Assert.Equal("20260528:schedule_lesson_conflict:10-11", lessonConflict.Id);
        // Lesson 11 has no vehicle, so the only shared resource is the instructor.
        Assert.Contains(new AutoPilotEvidence("conflicting_resources", "instructor"), lessonConflict.Evidence);
        var examConflict = Assert.Single(plan.Recommendations, item => item.Kind == AutoPilotRecommendationKind.ExamConflict);
        Assert.Equal("20260528:schedule_exam_conflict:20-21", examConflict.Id);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Overdue_balance_shows_only_when_finance_is_included_and_ranks_first(bool includeFinance)
    {
        var day = new Day();
        day.Student.RegistrationDate = Now.Date.AddDays(-40);
        day.Student.FinalPrice = 1000;
        // With a price of 1000 and a payment of 400, the balance due is 1000 − 400 = 600, made
        // forty days after registration.
        day.Payments.Add(new Payment { StudentId = 1, Amount = 400, PaidAt = Now.Date.AddDays(-2) });

        var plan = day.Build(includeFinance);

        var balance = plan.Recommendations.SingleOrDefault(item => item.Kind == AutoPilotRecommendationKind.BalanceDue);
        Assert.Equal(includeFinance, balance is not null);
        if (balance is null) return;
        // When shown, the balance item is ranked ahead of every other recommendation.
        Assert.Same(balance, plan.Recommendations[0]);
        Assert.Equal(AutoPilotPriority.Urgent, balance.Priority);
        Assert.Contains(new AutoPilotEvidence("amount_dzd", "600"), balance.Evidence);
    }
}
