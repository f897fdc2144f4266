/*
 * Shapes exam data for the exams page: ExamListItem pairs an Exam with its student's name and
 * registration number and passes the exam's fields through, normalizing status and result;
 * ExamStudentOption holds one student's selectable details.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed class ExamListItem
{
    public required Exam Exam { get; init; }
    public required string StudentName { get; init; }
    public required string RegistrationNumber { get; init; }

    public int Id => Exam.Id;
    public DateTime ScheduledAt => Exam.ScheduledAt;
    public string Type => Exam.Type;
    /// <summary>
    /// Recomputed on every read from the wrapped Exam, so the stored Exam.Status keeps its raw
    /// value.
    /// </summary>
    public string Status => PlanningStatusPolicy.NormalizeExamStatus(Exam.Status);
    public string Result => PlanningStatusPolicy.NormalizeExamResult(Exam.Result);
    public string Center => Exam.Center;
    public string Wilaya => Exam.Wilaya;
    public string ConvocationNumber => Exam.ConvocationNumber;
    public string Notes => Exam.Notes;
}

public sealed record ExamStudentOption(int Id, string FullName, string RegistrationNumber, string LicenseCategory);
