/*
 * One incident on a vehicle, with title, cost and notes; a new one starts as Open with Medium
 * severity and is dated AlgeriaBusinessTime.Today.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class VehicleIncident
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public DateTime IncidentOn { get; set; } = AlgeriaBusinessTime.Today;
    public string Title { get; set; } = string.Empty;
    public string Severity { get; set; } = "Medium";
    public decimal Cost { get; set; }
    public string Status { get; set; } = "Open";
    public string Notes { get; set; } = string.Empty;
}
