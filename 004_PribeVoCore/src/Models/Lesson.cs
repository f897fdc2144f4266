/*
 * Schedules one lesson linking a student and an instructor, with an optional vehicle, a start
 * time, a length that defaults to 60 minutes, a type, a status and notes.
 */
namespace PribeVo.Core.Models;

public sealed class Lesson
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public int InstructorId { get; set; }
    public int? VehicleId { get; set; }
    public DateTime StartsAt { get; set; }
    public int DurationMinutes { get; set; } = 60;
    public string LessonType { get; set; } = "Conduite";
    public string Status { get; set; } = "Planifiee";
    public string Notes { get; set; } = string.Empty;
}
