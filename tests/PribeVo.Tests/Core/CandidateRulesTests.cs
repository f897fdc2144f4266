/*
 * Checks the candidate rules against a fixed date. The risk policy flags missing documents,
 * inactivity, balances, failed exams and readiness for the next exam. The lifecycle policy
 * resolves code, driving and overall status from the latest valid exam attempts. The default
 * candidate has every document and a price of zero, so it raises nothing by itself.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class CandidateRulesTests
{
    private static readonly DateTime Today = new(2026, 5, 27);

    private static Student Candidate(string category = "B", string status = "Actif", int registeredDaysAgo = 10) => new()
    {
        Id = 1, FullName = "Candidat", LicenseCategory = category, Status = status,
        RegistrationDate = Today.AddDays(-registeredDaysAgo), FinalPrice = 0,
        PhotosReceived = true, BirthCertificateReceived = true, ResidenceCertificateReceived = true,
        MedicalCertificateReceived = true, BloodTypeCardReceived = true
    };

    private static Exam Exam(string type, string result, int daysFromToday, string status = "Termine") =>
        new() { Type = type, Result = result, Status = status, ScheduledAt = Today.AddDays(daysFromToday) };

    /// <summary>
    /// Lessons are always passed as empty, so activity here comes only from registration and exams.
    /// </summary>
    private static IReadOnlyList<CandidateRiskPolicy.CandidateSignal> Risk(Student student, Payment[]? payments = null, Exam[]? exams = null) =>
        CandidateRiskPolicy.Evaluate(student, payments ?? [], [], exams ?? [], Today);

    [Theory]
    [InlineData("Archive", false)]
    [InlineData("Suspendu", false)]
    [InlineData("Reussi", false)]
    [InlineData("en attente", true)]
    public void Only_active_or_waiting_candidates_are_flagged(string status, bool flagged)
    {
        var student = Candidate(status: status);
        // Missing photos are a reliable signal, so the status alone decides whether anything is
        // reported.
        student.PhotosReceived = false;

        Assert.Equal(flagged, Risk(student).Count > 0);
    }

    [Theory]
    [InlineData(29, null)]
    [InlineData(30, CandidateRiskPolicy.Warning)]
    [InlineData(60, CandidateRiskPolicy.Critical)]
    public void Inactivity_severity_follows_idle_days(int idleDays, string? severity)
    {
        // With no lessons or exams, idle days count from registration. 29 days gives nothing, 30
        // gives a warning, and 60 gives a critical signal.
        var signal = Risk(Candidate(registeredDaysAgo: idleDays)).SingleOrDefault(item => item.Type == CandidateRiskPolicy.Inactive);

        Assert.Equal(severity, signal?.Severity);
    }

    [Fact]
    public void Candidate_who_passed_every_exam_is_never_inactive()
    {
        var exams = new[] { Exam("Code", "Reussi", -90), Exam("Creneau", "Reussi", -80), Exam("Circulation", "Reussi", -70) };

        // A category-B candidate who passed Code, Creneau and Circulation raises nothing, even
        // after 120 days.
        Assert.Empty(Risk(Candidate(registeredDaysAgo: 120), exams: exams));
    }

    [Fact]
    public void Cancelled_payment_does_not_reduce_the_balance()
    {
        var student = Candidate();
        student.FinalPrice = 1000;
        var payments = new[] { new Payment { Amount = 1000, PaidAt = Today, IsCancelled = true }, new Payment { Amount = 300, PaidAt = Today } };

        // The cancelled payment of 1000 is ignored, so the balance is 1000 − 300 = 700.
        Assert.Equal(700m, Risk(student, payments).Single(item => item.Type == CandidateRiskPolicy.BalanceDue).Amount);
    }

    [Fact]
    public void Latest_attempt_decides_between_failed_and_ready()
    {
        var passedThenFailed = Risk(Candidate(), exams: [Exam("Code", "Reussi", -20), Exam("Code", "Echoue", -3)]);
        var failedThenPassed = Risk(Candidate(), exams: [Exam("Code", "Echoue", -20), Exam("Code", "Reussi", -3)]);

        // The more recent attempt, three days ago, decides the outcome. AttemptCount still counts
        // both Code attempts.
        Assert.Contains(passedThenFailed, item => item.Type == CandidateRiskPolicy.FailedExam && item.AttemptCount == 2 && item.Severity == CandidateRiskPolicy.Warning);
        Assert.DoesNotContain(passedThenFailed, item => item.Type == CandidateRiskPolicy.ExamReady);
        Assert.DoesNotContain(failedThenPassed, item => item.Type == CandidateRiskPolicy.FailedExam);
        // After Code is passed, category B is next ready for Creneau.
        Assert.Contains(failedThenPassed, item => item.Type == CandidateRiskPolicy.ExamReady && item.ExamType == "Creneau");
    }

    [Theory]
    [InlineData("A", false, "MotoVirage")]
    [InlineData("A1", false, "MotoVirage")]
    [InlineData("B", true, null)]
    public void Exam_ready_names_the_next_exam_unless_it_is_booked(string category, bool booked, string? readyFor)
    {
        var exams = new List<Exam> { Exam("Code", "Reussi", -5) };
        // A planned Creneau exam means the next exam is already booked, so no readiness signal is
        // expected.
        if (booked) exams.Add(Exam("Creneau", "En attente", 0, status: "Planifie"));

        var ready = Risk(Candidate(category), exams: exams.ToArray()).SingleOrDefault(item => item.Type == CandidateRiskPolicy.ExamReady);

        Assert.Equal(readyFor, ready?.ExamType);
    }

    [Theory]
    // exams: "Type:Result[:Status]" separated by ","
    [InlineData("Actif", "B", "Code:Reussi,Creneau:Reussi,Circulation:Reussi", 0, "Reussi", "Reussi", "Reussi")]
    [InlineData("Actif", "B", "Code:Reussi,Creneau:Reussi,Circulation:Echoue", 0, "Reussi", "Echoue", "Actif")]
    [InlineData("Reussi", "B", "Code:Reussi", 0, "Reussi", "Non commence", "Actif")]
    [InlineData("Archive", "B", "Code:Reussi,Creneau:Reussi,Circulation:Reussi", 0, "Reussi", "Reussi", "Archive")]
    [InlineData("", "B", "Code:Reussi:Annule", 3, "Non commence", "En cours", "Actif")]
    [InlineData("Actif", "A", "Code:Reussi,MotoVirage:Reussi,Creneau:Reussi,Circulation:Reussi", 0, "Reussi", "En cours", "Actif")]
    public void Lifecycle_status_follows_latest_valid_attempts(string current, string category, string exams, int drivingHours,
        string codeStatus, string drivingStatus, string lifecycle)
    {
        // Each entry becomes an attempt dated one day later than the one before. Later entries in
        // the string are therefore the latest attempts.
        var attempts = exams.Split(',').Select((text, index) =>
        {
            var parts = text.Split(':');
            return new Exam { Id = index + 1, Type = parts[0], Result = parts[1], Status = parts.Length > 2 ? parts[2] : "Termine", ScheduledAt = Today.AddDays(index) };
        });

        var progress = CandidateLifecycleStatusPolicy.ResolveProgress(current, category, attempts, 0, drivingHours);

        // A stored "Reussi" with only Code passed falls back to "Actif", while "Archive" is kept.
        // A cancelled Code attempt counts as not taken, and three driving hours make driving "En
        // cours". For category A, all four passes still leave driving "En cours".
        Assert.Equal(new CandidateLifecycleStatusPolicy.ProgressResolution(codeStatus, drivingStatus, lifecycle), progress);
    }
}
