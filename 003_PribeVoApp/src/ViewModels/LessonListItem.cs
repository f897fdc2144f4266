using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Élément affichable dans la liste des leçons d&apos;un élève (avec noms résolus).
/// Le statut est toujours normalisé via <see cref="PlanningStatusPolicy"/> pour éviter
/// l&apos;affichage d&apos;anciennes valeurs historiques comme &quot;Manquée&quot;.
/// </summary>
public sealed class LessonListItem
{
    public required Lesson Lesson { get; init; }
    public required string StudentName { get; init; }
    public required string InstructorName { get; init; }
    public required string VehicleLabel { get; init; }

    /// <summary>
    /// These pass-throughs read Lesson at each access rather than copying values when the item is
    /// built.
    /// </summary>
    public int Id => Lesson.Id;
    public DateTime StartsAt => Lesson.StartsAt;
    public int DurationMinutes => Lesson.DurationMinutes;
    public string LessonType => Lesson.LessonType;
    /// <summary>
    /// Normalized on every read and never written back, so Lesson.Status keeps the stored raw
    /// value.
    /// </summary>
    public string Status => PlanningStatusPolicy.NormalizeLessonStatus(Lesson.Status);
    public string? Notes => Lesson.Notes;
}
