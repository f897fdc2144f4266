/*
 * Vehicle entity with defaults set when the object is constructed. The model year comes from
 * AlgeriaBusinessTime. Status and IsAvailable are separate fields, and nothing here keeps them in
 * step.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models
{
    public sealed class Vehicle
    {
        public int Id { get; set; }
        public string PlateNumber { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string VehicleKind { get; set; } = "Car";
        public string Category { get; set; } = "B";
        public int Year { get; set; } = AlgeriaBusinessTime.Today.Year;
        public string Status { get; set; } = "Disponible";
        public DateTime? InsuranceExpiresOn { get; set; }
        public DateTime? TechnicalControlExpiresOn { get; set; }
        public bool IsAvailable { get; set; } = true;
        public string Notes { get; set; } = string.Empty;
    }
}
