/*
 * Data shapes for a spreadsheet import: a table of headers and numbered data rows, per-column
 * field suggestions with a confidence and sample values, coded issues, a mutable candidate draft
 * that gathers parsed values with its errors and warnings, and sheet-type scores backed by
 * weighted evidence. Every type here holds data only, and the draft's validity is its only derived
 * value.
 */
namespace PribeVo.Core.Importing;

public sealed record SmartImportDataRow(
    int SourceRowNumber,
    IReadOnlyList<string> Cells);

public sealed record SmartImportTable(
    string SheetName,
    int HeaderRowNumber,
    IReadOnlyList<string> Headers,
    IReadOnlyList<SmartImportDataRow> Rows);

public sealed record SmartImportColumnSuggestion(
    int ColumnIndex,
    string SourceHeader,
    SmartImportField Field,
    double Confidence,
    string Reason,
    IReadOnlyList<string> Samples);

/// <summary>
/// Field stays null when an issue concerns no single field, and Detail defaults to empty.
/// </summary>
public sealed record SmartImportIssue(
    string Code,
    SmartImportField? Field = null,
    string Detail = "");

/// <summary>
/// Every property except SourceRowNumber is settable after construction, so a draft can be filled
/// in step by step; SourceRowNumber is init-only and fixed once created.
/// </summary>
public sealed class CandidateImportDraft
{
    public int SourceRowNumber                         { get; init; }
    public string RegistrationNumber                   { get; set; } = string.Empty;
    public string FullName                             { get; set; } = string.Empty;
    public DateTime? BirthDate                         { get; set; }
    public string BirthPlace                           { get; set; } = string.Empty;
    public string NationalIdNumber                     { get; set; } = string.Empty;
    public string Phone                                { get; set; } = string.Empty;
    public string Address                              { get; set; } = string.Empty;
    public string Wilaya                               { get; set; } = string.Empty;
    public string Commune                              { get; set; } = string.Empty;
    public string LicenseCategory                      { get; set; } = string.Empty;
    /// <summary>
    /// A draft keeps this default status unless a value is assigned.
    /// </summary>
    public string Status                               { get; set; } = "Actif";
    public string Notes                                { get; set; } = string.Empty;
    /// <summary>
    /// The amounts and dates are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public decimal? BasePrice                          { get; set; }
    public decimal? ReductionAmount                    { get; set; }
    public decimal? FinalPrice                         { get; set; }
    public decimal? OpeningBalance                     { get; set; }
    public DateTime? RegistrationDate                  { get; set; }
    public List<SmartImportIssue> Errors               { get; } = [];
    public List<SmartImportIssue> Warnings             { get; } = [];
    /// <summary>
    /// Only Errors decide validity: a draft with warnings but no errors is still valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}

public sealed record SmartImportClassificationEvidence(
    string Code,
    string Description,
    double Weight,
    IReadOnlyList<string> Matches);

public sealed record SmartImportSheetTypeScore(
    SmartImportSheetType SheetType,
    double Score,
    IReadOnlyList<SmartImportClassificationEvidence> Evidence);
