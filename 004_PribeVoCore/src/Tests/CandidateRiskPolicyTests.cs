/*
 * Tests CandidateRiskPolicy.Evaluate against fixed dates so every day count is predictable. The
 * first case builds a struggling category B candidate and expects document, balance and
 * failed-exam signals. The second builds a candidate who is fully documented, fully paid and has
 * passed the code exam, and expects a readiness signal for the next exam.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Core.Tests;

public sealed class CandidateRiskPolicyTests
{
    [Fact]
    public void Evaluate_DetectsMissingDocumentsAndBalanceAndFailedExam()
    {
        // Every date is an offset from this day, which is also the value passed as today.
        var today = new DateTime(2026, 5, 27);
        var student = new Student
        {
            Id = 1,
            FullName = "Actif",
            LicenseCategory = "B",
            Status = "Actif",
            RegistrationDate = today.AddDays(-14),
            FinalPrice = 1000,
            PhotosReceived = false,
            BirthCertificateReceived = false,
            ResidenceCertificateReceived = false,
            MedicalCertificateReceived = false,
            BloodTypeCardReceived = false
        };

        var payments = new[]
        {
            new Payment { PaidAt = today.AddDays(-7), Amount = 400 }
        };
        var lessons = new[]
        {
            new Lesson { StartsAt = today.AddDays(-2) }
        };
        var exams = new[]
        {
            new Exam { Type = "Code", Status = "Échoué", ScheduledAt = today.AddDays(-20) }
        };

        // Registered 14 days ago with no documents and 400 of 1000 paid. So 5 documents are
        // missing (Critical, since 14 is at least 7) and 600 is due (Warning, since 14 is under
        // 30). The code exam failed 20 days ago, which is 14 or more, so that signal is Critical.
        var signals = CandidateRiskPolicy.Evaluate(student, payments, lessons, exams, today);

        Assert.Contains(signals, item => item.Type == CandidateRiskPolicy.MissingDocuments && item.Severity == CandidateRiskPolicy.Critical && item.MissingDocumentCount == 5);
        Assert.Contains(signals, item => item.Type == CandidateRiskPolicy.BalanceDue && item.Severity == CandidateRiskPolicy.Warning && item.Amount == 600);
        Assert.Contains(signals, item => item.Type == CandidateRiskPolicy.FailedExam && item.Severity == CandidateRiskPolicy.Critical && item.ExamType == "Code" && item.AttemptCount == 1);
    }

    [Fact]
    public void Evaluate_DetectsReadyExamWithoutFutureBooking()
    {
        var today = new DateTime(2026, 5, 27);
        var student = new Student
        {
            Id = 1,
            FullName = "Pret",
            LicenseCategory = "B",
            Status = "Actif",
            RegistrationDate = today.AddDays(-20),
            FinalPrice = 1000,
            PhotosReceived = true,
            BirthCertificateReceived = true,
            ResidenceCertificateReceived = true,
            MedicalCertificateReceived = true,
            BloodTypeCardReceived = true
        };

        var payments = new[] { new Payment { PaidAt = today.AddDays(-12), Amount = 1000 } };
        var lessons = new[] { new Lesson { StartsAt = today.AddDays(-1) } };
        var exams = new[]
        {
            new Exam { Type = "Code", Status = "Réussi", ScheduledAt = today.AddDays(-8) }
        };

        // Code is passed and nothing is booked, so the next category B type, Creneau, is ready.
        // The lesson a day earlier keeps the inactivity check quiet.
        var signals = CandidateRiskPolicy.Evaluate(student, payments, lessons, exams, today);

        Assert.Contains(signals, item => item.Type == CandidateRiskPolicy.ExamReady && item.ExamType == "Creneau" && item.Severity == CandidateRiskPolicy.Info);
    }
}
