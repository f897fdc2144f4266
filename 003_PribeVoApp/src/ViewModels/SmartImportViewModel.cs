using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services.Importing;
using PribeVo.Core.Importing;

namespace PribeVo.App.ViewModels;

public sealed record SmartImportFieldOption(SmartImportField Value, string Label);

public sealed class SmartImportSheetOption(SmartImportRawSheet sheet)
{
    public SmartImportRawSheet Sheet { get; } = sheet;
    public string Name => Sheet.Name;
    public int RowCount => Sheet.Rows.Count;
    public override string ToString() => Name;
}

public sealed class SmartImportMappingItem : ObservableObject
{
    private readonly Action<SmartImportMappingItem> _changed;
    private SmartImportField _selectedField;
    private IReadOnlyList<SmartImportFieldOption> _availableFields;
    private string _confidenceLabel;
    private bool _needsReview;
    private bool _suppressChange;

    public SmartImportMappingItem(
        SmartImportColumnSuggestion suggestion,
        IReadOnlyList<SmartImportFieldOption> availableFields,
        string confidenceLabel,
        Action<SmartImportMappingItem> changed)
    {
        ColumnIndex = suggestion.ColumnIndex;
        SourceHeader = suggestion.SourceHeader;
        // Shows at most the first three samples, or a dash when the column has none.
        SampleText = suggestion.Samples.Count == 0 ? "—" : string.Join("  ·  ", suggestion.Samples.Take(3));
        Confidence = suggestion.Confidence;
        // Whole percent for display: a score of 0.125 gives 12.5, which rounds up to 13.
        ConfidencePercent = Math.Round(suggestion.Confidence * 100, MidpointRounding.AwayFromZero);
        _selectedField = suggestion.Field;
        _availableFields = availableFields;
        _confidenceLabel = confidenceLabel;
        // Initially a column needs review when it is ignored or scored below 0.74.
        _needsReview = suggestion.Field == SmartImportField.Ignore || suggestion.Confidence < 0.74;
        _changed = changed;
    }

    public int ColumnIndex { get; }
    public string SourceHeader { get; }
    public string SampleText { get; }
    public double Confidence { get; }
    public double ConfidencePercent { get; }

    public SmartImportField SelectedField
    {
        get => _selectedField;
        set
        {
            // An unchanged value returns here, so it neither resets the review flag nor fires the
            // callback.
            if (!SetProperty(ref _selectedField, value)) return;
            // Once the user picks a field, confidence no longer matters; only Ignore keeps the
            // flag.
            NeedsReview = value == SmartImportField.Ignore;
            if (!_suppressChange)
            {
                _changed(this);
            }
        }
    }

    public IReadOnlyList<SmartImportFieldOption> AvailableFields
    {
        get => _availableFields;
        private set => SetProperty(ref _availableFields, value);
    }

    public string ConfidenceLabel
    {
        get => _confidenceLabel;
        private set => SetProperty(ref _confidenceLabel, value);
    }

    public bool NeedsReview
    {
        get => _needsReview;
        private set => SetProperty(ref _needsReview, value);
    }

    /// <summary>
    /// Applies a field and updates the review flag without invoking the change callback.
    /// </summary>
    public void SetSelectedFieldSilently(SmartImportField field)
    {
        _suppressChange = true;
        try
        {
            SelectedField = field;
        }
        finally
        {
            // Reset in finally so an exception cannot leave callbacks switched off.
            _suppressChange = false;
        }
    }

    /// <summary>
    /// Swaps labels for the current language and leaves the selected field unchanged.
    /// </summary>
    public void RefreshLanguage(IReadOnlyList<SmartImportFieldOption> options, string confidenceLabel)
    {
        AvailableFields = options;
        ConfidenceLabel = confidenceLabel;
    }
}

public sealed record SmartImportPreviewRow(
    int SourceRowNumber,
    string FullName,
    string RegistrationNumber,
    string Phone,
    string LicenseCategory,
    string OpeningBalanceText,
    string DecisionLabel,
    string IssueText,
    bool IsReady,
    bool IsDuplicate,
    bool IsInvalid);
