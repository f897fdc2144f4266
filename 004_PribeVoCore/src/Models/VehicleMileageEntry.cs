/*
 * One odometer reading per entry for a vehicle. By default it is stamped with local business time
 * and has the source "Manual".
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class VehicleMileageEntry
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public int OdometerKm { get; set; }
    public DateTime RecordedOn { get; set; } = AlgeriaBusinessTime.LocalNow;
    public string Source { get; set; } = "Manual";
    public string Notes { get; set; } = string.Empty;
}
