/*
 * Records one amount paid for a student; cancellation is held in IsCancelled, with its time,
 * person and reason alongside.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class Payment
{
    public int Id { get; set; }
    public int StudentId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// PaidAt is taken when the object is created, not when it is saved.
    /// </summary>
    public DateTime PaidAt { get; set; } = AlgeriaBusinessTime.LocalNow;
    /// <summary>
    /// Method, Purpose and Status default to these fixed strings; code comparing against them must
    /// use the same spelling.
    /// </summary>
    public string Method { get; set; } = "Especes";
    public string Purpose { get; set; } = "Inscription";
    public string Status { get; set; } = "Paye";
    public bool IsCancelled { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancelledBy { get; set; }
    public string? CancellationReason { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
}
