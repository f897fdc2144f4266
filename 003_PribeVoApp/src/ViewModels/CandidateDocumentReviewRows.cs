/*
 * Row and result models for the document review screen. A record carries the confirmed candidate
 * id, document kind and chosen values. A choice entry describes one candidate that can be picked.
 * An observable per-field row is what the review view model watches for edits and ticks. A plain
 * fact row shows a value that will not be written to a candidate.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.ViewModels;

public sealed record CandidateDocumentReviewResult(
    int CandidateId,
    DocumentKind DocumentKind,
    IReadOnlyDictionary<DocumentField, string> SelectedFields);

public sealed class CandidateDocumentChoiceViewModel
{
    public required int CandidateId { get; init; }

    public required string DisplayName { get; init; }

    public required string Detail { get; init; }

    /// <summary>
    /// Zero is the id the review view model gives its "new candidate" entry, so this flags that
    /// choice.
    /// </summary>
    public bool IsNew => CandidateId == 0;

    public bool IsRecommended { get; init; }
}

public sealed partial class CandidateDocumentFieldReviewViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string proposedValue = string.Empty;

    [ObservableProperty]
    private string fieldLabel = string.Empty;

    [ObservableProperty]
    private string confidenceText = string.Empty;

    [ObservableProperty]
    private DocumentReviewConfidenceBand confidenceBand;

    [ObservableProperty]
    private string evidence = string.Empty;

    [ObservableProperty]
    private bool isManualEntry;

    public required DocumentField Field { get; init; }

    public required double Confidence { get; init; }

    public required string OriginalProposedValue { get; init; }

    public required string SourceEvidence { get; init; }
}

public sealed class CandidateDocumentDetectedFactViewModel
{
    public required DocumentField Field { get; init; }

    public required string FieldLabel { get; set; }

    public required string Value { get; init; }

    public required string ConfidenceText { get; init; }
}
