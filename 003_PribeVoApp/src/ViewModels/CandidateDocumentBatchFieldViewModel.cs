using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.ViewModels;

/// <summary>
/// One suggested field within a document batch review section. Holds the extracted
/// field, its display label, the proposed value, and the options found across documents.
/// </summary>
public sealed partial class CandidateDocumentBatchFieldViewModel : ObservableObject
{
    /// <summary>
    /// Required and init-only, so each row is built with its field in an object initializer and
    /// keeps that field for its lifetime. Only IsSelected and ProposedValue raise change
    /// notifications; the other properties are fixed once the row is created.
    /// </summary>
    public required DocumentField Field { get; init; }

    /// <summary>Human-readable label for direct XAML binding.</summary>
    public required string Label { get; init; }

    /// <summary>The candidate values proposed for this field.</summary>
    public required ObservableCollection<CandidateDocumentBatchFieldOption> Options { get; init; }

    /// <summary>Short status text shown with the field; empty when there is nothing to show.</summary>
    public string StateLabel { get; init; } = string.Empty;

    /// <summary>Whether this field is chosen; starts deselected.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>The value to apply; editable by the user.</summary>
    [ObservableProperty]
    private string proposedValue = string.Empty;

    /// <summary>
    /// <c>true</c> when more than one option was proposed for this field.
    /// </summary>
    public bool HasConflict => Options.Count > 1;
}
