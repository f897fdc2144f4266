/*
 * One document record for a vehicle: its type, its number, an optional expiry date and the path of
 * its stored file; AddedOn defaults to AlgeriaBusinessTime.Today at creation.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class VehicleDocument
{
    public int Id { get; set; }
    public int VehicleId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime? ExpiresOn { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public DateTime AddedOn { get; set; } = AlgeriaBusinessTime.Today;
}
