/*
 * Holds one licence category with its base price, required code and driving hours, training
 * period, circuit location, notes, and DisplayName and DisplayNameAr.
 */
namespace PribeVo.Core.Models;

public sealed class PermitType
{
    public int Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DisplayNameAr { get; set; } = string.Empty;
    public decimal BasePrice { get; set; }
    /// <summary>
    /// A new permit type starts with a three-month training period and active; its price and hour
    /// counts start at zero.
    /// </summary>
    public int TrainingPeriodMonths { get; set; } = 3;
    public int CodeHoursRequired { get; set; }
    public int DrivingHoursRequired { get; set; }
    public string CircuitAddress { get; set; } = string.Empty;
    public string CircuitMapUrl { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The official licence categories, in their display order; a new database gets one permit type each.
    /// </summary>
    public static readonly string[] OfficialCategories =
    {
        "A1",
        "A",
        "B",
        "B(E)",
        "C1",
        "C1(E)",
        "C",
        "C(E)",
        "D",
        "D(E)",
        "F"
    };
}
