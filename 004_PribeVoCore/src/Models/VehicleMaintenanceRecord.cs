/*
 * Maintenance record linked to a vehicle by VehicleId, with optional next-due date and mileage.
 * ServiceDate defaults to the current business day in Algeria.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class VehicleMaintenanceRecord
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public DateTime ServiceDate { get; set; } = AlgeriaBusinessTime.Today;
    public int OdometerKm { get; set; }
    public string MaintenanceType { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public DateTime? NextDueOn { get; set; }
    public int? NextDueKm { get; set; }
    public string Status { get; set; } = "Completed";
    public string Notes { get; set; } = string.Empty;
}
