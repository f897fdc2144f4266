/*
 * One refuelling of a vehicle, with litres, cost and odometer reading; FueledOn defaults to
 * AlgeriaBusinessTime.Today when the entry is created.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class VehicleFuelEntry
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public DateTime FueledOn { get; set; } = AlgeriaBusinessTime.Today;
    public decimal Liters { get; set; }
    public decimal Cost { get; set; }
    public int OdometerKm { get; set; }
    public string Notes { get; set; } = string.Empty;
}
