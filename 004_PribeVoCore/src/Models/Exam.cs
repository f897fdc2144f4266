/*
 * Describes one exam for a student, with type, time, status, result, place and convocation data
 * held as free strings; a new instance starts as a planned Code exam awaiting a result.
 */
namespace PribeVo.Core.Models;

public sealed class Exam
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public string Type { get; set; } = "Code";
    /// <summary>
    /// Has no default, so it stays DateTime.MinValue until set.
    /// </summary>
    public DateTime ScheduledAt { get; set; }
    public string Status { get; set; } = "Planifie";
    public string Result { get; set; } = "En attente";
    public string Center { get; set; } = string.Empty;
    public string Wilaya { get; set; } = string.Empty;
    public string ConvocationNumber { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
