/*
 * Carries candidate document images through OCR and analysis into a review step. Each source pairs
 * an image path with its OCR text and detected document kind, and the item view model exposes
 * these for display with an observable accept flag. The review result holds a candidate id, the
 * kept document kinds and one chosen string per field.
 */
using Microsoft.Win32;
using PribeVo.App.Services.Ocr;
using PribeVo.Core.Intelligence.Documents;
using System.IO;
using System.Collections.ObjectModel;
using System.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace PribeVo.App.ViewModels;

public sealed record CandidateDocumentBatchSource(
    string SourceId,
    string ImagePath,
    LocalOcrReadResult OcrResult,
    DocumentAnalysisResult Analysis,
    CandidateDocumentImageSource ImageSource);

public sealed record CandidateDocumentBatchReviewResult(
    int CandidateId,
    IReadOnlySet<DocumentKind> AcceptedDocumentKinds,
    IReadOnlyDictionary<DocumentField, string> SelectedFields);

public sealed partial class CandidateDocumentBatchItemViewModel : ObservableObject
{
    /// <summary>
    /// Required, so every item is built with its source, and the derived properties below read
    /// through it.
    /// </summary>
    public required CandidateDocumentBatchSource Source { get; init; }
    public string SourceId => Source.SourceId;
    public string ImagePath => Source.ImagePath;
    public string FileName => Path.GetFileName(Source.ImagePath);

    /// <summary>
    /// Items start accepted, and the toolkit generates the public IsAccepted property with change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private bool isAccepted = true;
    public DocumentKind Kind => Source.Analysis.Kind;
    public string KindLabel { get; init; } = string.Empty;
    public string AcceptLabel { get; init; } = string.Empty;
    public string ReviewModeLabel { get; init; } = string.Empty;
    public string ReviewModeHint { get; init; } = string.Empty;
    public ObservableCollection<CandidateDocumentDetectedFactViewModel> DetectedFacts { get; init; } = new();
    public bool HasDetectedFacts => DetectedFacts.Count > 0;
    public string ExtractedFactsTitle { get; init; } = string.Empty;
    public string RawTextTitle { get; init; } = string.Empty;
    public string RawOcrText => Source.OcrResult.Text ?? string.Empty;
    public bool HasRawOcrText => !string.IsNullOrWhiteSpace(RawOcrText);
    public string EmptyRawText { get; init; } = string.Empty;
    public string AnalysisWarningsText { get; init; } = string.Empty;
    public string OcrConfidenceText => "OCR " + FormatConfidence(Source.OcrResult.MeanConfidence);
    public string ConfidenceHint { get; init; } = string.Empty;
    public bool IsRecognized => Kind != DocumentKind.Unknown;
    /// <summary>
    /// CandidateFileDocumentPolicy decides whether the detected kind may feed candidate data, and
    /// kinds it rejects show as reference only.
    /// </summary>
    public bool CanContributeToCandidate => CandidateFileDocumentPolicy.CanContributeToCandidate(Kind);
    public bool IsReferenceOnly => !CanContributeToCandidate;

    /// <summary>
    /// Non-finite values become 0 and others are clamped to 0..1, then scaled to a percentage. For
    /// example, 0.876 gives 88% and 1.4 gives 100%, while Math.Round's default half-to-even
    /// rounding turns 0.125 into 12%.
    /// </summary>
    internal static string FormatConfidence(double confidence)
    {
        var normalized = double.IsFinite(confidence)
            ? Math.Clamp(confidence, 0.0, 1.0)
            : 0.0;
        return $"{Math.Round(normalized * 100.0):0}%";
    }
}

public sealed record CandidateDocumentBatchFieldOption(
    string Value,
    string Detail,
    double Confidence);
