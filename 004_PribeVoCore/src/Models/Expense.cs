/*
 * Records one outgoing payment with date, category, description, amount, method, reference and
 * notes; PaidAt defaults to AlgeriaBusinessTime.Today and Method to Especes.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class Expense
{
    public int Id { get; set; }
    public DateTime PaidAt { get; set; } = AlgeriaBusinessTime.Today;
    public string Category { get; set; } = "Autre";
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Method { get; set; } = "Especes";
    public string Reference { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}
