using System;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Séance du rapport journalier. Le renderer reçoit une liste déjà
/// filtrée au jour.
/// </summary>
public sealed record DailyAgendaLesson(
    DateTime StartsAt, int DurationMinutes,
    string StudentName, string RegistrationNumber,
    string InstructorName, string VehicleLabel,
    string Type, string Status);

/// <summary>
/// An exam entry of the daily agenda. It carries a start time but, unlike a lesson, no duration.
/// </summary>
public sealed record DailyAgendaExam(
    DateTime ScheduledAt,
    string StudentName, string RegistrationNumber,
    string Type, string Center, string Wilaya, string Status);
