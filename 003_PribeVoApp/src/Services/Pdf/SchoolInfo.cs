/*
 * Holds the school's name, contact and registration details for printed reports, with French and
 * Arabic variants. Every property is settable, and most start at placeholder text.
 */
using PribeVo.Core;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Identity of the driving school as shown on printed reports, with sensible
/// defaults (PribeVo by default — the local brand).
/// </summary>
public sealed class SchoolInfo
{
    public string Name        { get; set; } = "PribeVo";
    public string NameAr      { get; set; } = "بيرميس برو";
    public string SubTitle    { get; set; } = "Etablissement de formation a la conduite";
    public string SubTitleAr  { get; set; } = "مؤسسة لتعليم السياقة";
    public string AddressLine1 { get; set; } = "1 Rue Exemple";
    public string AddressLine2 { get; set; } = "Oran, Algerie";
    public string AddressAr   { get; set; } = "وهران، الجزائر";
    public string Phone       { get; set; } = "+213 0 00 00 00 00";
    /// <summary>
    /// Mobile, TaxNumber, Rib and LogoPath default to empty strings rather than placeholder text.
    /// </summary>
    public string Mobile      { get; set; } = string.Empty;
    public string Email       { get; set; } = "contact@driving-school.example";
    /// <summary>
    /// AgreementNumber defaults to the text N/A, not empty, so an emptiness check will not treat it
    /// as unset.
    /// </summary>
    public string AgreementNumber { get; set; } = "N/A";
    public string TaxNumber       { get; set; } = string.Empty;
    public string Rib             { get; set; } = string.Empty;
    public string Director        { get; set; } = "Administrateur";
    public string LogoPath        { get; set; } = string.Empty;
}
