namespace PribeVo.Core.Models;

public sealed class PermitType
{
    public int Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DisplayNameAr { get; set; } = string.Empty;
    public decimal BasePrice { get; set; }
    public int TrainingPeriodMonths { get; set; } = 3;
    public int CodeHoursRequired { get; set; }
    public int DrivingHoursRequired { get; set; }
    public string CircuitAddress { get; set; } = string.Empty;
    public string CircuitMapUrl { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
