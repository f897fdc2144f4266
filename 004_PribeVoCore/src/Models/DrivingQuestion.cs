/*
 * Stores one multiple-choice question with French and Arabic text for the prompt, three answers, a
 * visual title and an explanation, plus category filters, a visual kind and an active flag.
 */
namespace PribeVo.Core.Models;

public sealed class DrivingQuestion
{
    public int Id { get; set; }
    public string SourceKey { get; set; } = string.Empty;
    public string CategoryKey { get; set; } = "all";
    /// <summary>
    /// Both filter strings default to "all" and are kept as free text.
    /// </summary>
    public string PermitCategories { get; set; } = "all";
    public string VisualKind { get; set; } = "ClipboardTextOutline";
    public string VisualTitleFr { get; set; } = string.Empty;
    public string VisualTitleAr { get; set; } = string.Empty;
    public string QuestionFr { get; set; } = string.Empty;
    public string QuestionAr { get; set; } = string.Empty;
    public string Answer1Fr { get; set; } = string.Empty;
    public string Answer1Ar { get; set; } = string.Empty;
    public string Answer2Fr { get; set; } = string.Empty;
    public string Answer2Ar { get; set; } = string.Empty;
    public string Answer3Fr { get; set; } = string.Empty;
    public string Answer3Ar { get; set; } = string.Empty;
    /// <summary>
    /// Picks which of the three answers is correct; nothing here checks its range, so any int can
    /// be stored.
    /// </summary>
    public int CorrectIndex { get; set; }
    public string ExplanationFr { get; set; } = string.Empty;
    public string ExplanationAr { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
