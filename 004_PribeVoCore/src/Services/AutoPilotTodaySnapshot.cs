/*
 * Read-only lists of students, payments, lessons, exams, instructors, vehicles and contact logs
 * for one day, plus a finance flag.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

public sealed record AutoPilotTodaySnapshot(
    DateTime GeneratedFor,
    IReadOnlyList<Student> Students,
    IReadOnlyList<Payment> Payments,
    IReadOnlyList<Lesson> Lessons,
    IReadOnlyList<Exam> Exams,
    IReadOnlyList<Instructor> Instructors,
    IReadOnlyList<Vehicle> Vehicles,
    IReadOnlyList<CandidateCallLog> ContactRecords,
    bool IncludeFinance);
