namespace PribeVo.App.ViewModels;

/// <summary>
/// Sections of the candidate editor, in tab order; the value is the tab index (Ctrl+1 to Ctrl+4).
/// </summary>
public enum CandidateEditorSection
{
    Identity,
    Documents,
    Training,
    /// <summary>Shown only to users who manage payments.</summary>
    Contract
}
