/*
 * Describes an instructor with contact details, location, licence categories, hire date, an active
 * flag and notes.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class Instructor
{
    public int Id { get; set; }
    /// <summary>
    /// Each new instance gets a fresh GUID written as 32 hex digits without dashes (format "N"),
    /// separate from the numeric Id.
    /// </summary>
    public string PublicId { get; set; } = Guid.NewGuid().ToString("N");
    public string FullName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Wilaya { get; set; } = string.Empty;
    public string Commune { get; set; } = string.Empty;
    public string LicenseCategories { get; set; } = "B";
    public DateTime HireDate { get; set; } = AlgeriaBusinessTime.Today;
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = string.Empty;
}
