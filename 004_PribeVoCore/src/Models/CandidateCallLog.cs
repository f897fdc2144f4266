/*
 * Records one contact attempt with a student: the number and operator used, the contact kind, the
 * outcome and notes, with CalledAt defaulting to AlgeriaBusinessTime.LocalNow at construction.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class CandidateCallLog
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public DateTime CalledAt { get; set; } = AlgeriaBusinessTime.LocalNow;
    public string PhoneNumber { get; set; } = string.Empty;
    public string Operator { get; set; } = string.Empty;
    public string ContactType { get; set; } = "Call";
    public string Result { get; set; } = "Repondu";
    public string Notes { get; set; } = string.Empty;
}
