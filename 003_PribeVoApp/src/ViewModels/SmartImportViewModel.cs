/*
 * Turns a spreadsheet file into candidate drafts the user can check and then commit.
 * AnalyzeFileAsync reads the workbook and picks a sheet. AnalyzeSheetAsync finds the header row,
 * merges header-based suggestions with any remembered layout, and fills Mappings with one item per
 * column. Every mapping edit, sheet switch or language change calls RebuildPreviewAsync, which
 * rebuilds all drafts, asks the commit service for duplicates and refreshes the preview and
 * counters. The _previewVersion counter lets only the newest rebuild publish, and
 * _isSelectingSheet keeps sheet changes made in code from starting a second analysis. ImportAsync
 * commits the drafts of the last published rebuild.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Importing;
using PribeVo.Core.Importing;
using PribeVo.Core.Models;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Pairs a field with its translated label; BuildFieldOptions rebuilds the whole list when the
/// culture changes.
/// </summary>
public sealed record SmartImportFieldOption(SmartImportField Value, string Label);

/// <summary>
/// Wraps a read sheet for the sheet picker; ToString returns the name, so a list shown without a
/// template displays it.
/// </summary>
public sealed class SmartImportSheetOption(SmartImportRawSheet sheet)
{
    public SmartImportRawSheet Sheet { get; } = sheet;
    public string Name => Sheet.Name;
    public int RowCount => Sheet.Rows.Count;
    public override string ToString() => Name;
}

/// <summary>
/// One row of the mapping grid per source column; a user change is reported through the callback so
/// the owner can keep each field on one column and rebuild the preview.
/// </summary>
public sealed class SmartImportMappingItem : ObservableObject
{
    private readonly Action<SmartImportMappingItem> _changed;
    private SmartImportField _selectedField;
    private IReadOnlyList<SmartImportFieldOption> _availableFields;
    private string _confidenceLabel;
    private bool _needsReview;
    /// <summary>
    /// True only inside SetSelectedFieldSilently. Without it, each column cleared by
    /// OnMappingChanged would call back into it and start one more preview rebuild.
    /// </summary>
    private bool _suppressChange;

    public SmartImportMappingItem(
        SmartImportColumnSuggestion suggestion,
        IReadOnlyList<SmartImportFieldOption> availableFields,
        string confidenceLabel,
        Action<SmartImportMappingItem> changed)
    {
        ColumnIndex = suggestion.ColumnIndex;
        SourceHeader = suggestion.SourceHeader;
        SampleText = suggestion.Samples.Count == 0 ? "—" : string.Join("  ·  ", suggestion.Samples.Take(3));
        Confidence = suggestion.Confidence;
        // The fraction becomes a whole percent, with a midpoint such as 82.5 going up to 83.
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
            // SetProperty returns false for an unchanged value, so picking the same field again
            // neither clears the review flag nor starts a rebuild.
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
    /// NeedsReview is still updated, because only the callback is skipped; try/finally resets the
    /// flag even if a change handler throws.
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
            _suppressChange = false;
        }
    }

    /// <summary>
    /// The selection is kept as a field value, not as an option object, so it survives the swap to
    /// the new option list.
    /// </summary>
    public void RefreshLanguage(IReadOnlyList<SmartImportFieldOption> options, string confidenceLabel)
    {
        AvailableFields = options;
        ConfidenceLabel = confidenceLabel;
    }
}

/// <summary>
/// Ready, duplicate and invalid are exclusive: RebuildPreviewAsync sets exactly one of the three
/// flags for each row.
/// </summary>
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

/// <summary>
/// The smart import module: a dropped or chosen Excel/CSV file is read, its best candidate sheet
/// is picked, each column gets a suggested field (a remembered layout wins over the header
/// wording), and every row becomes a candidate draft checked against the permit types and the
/// candidates already stored. Importing commits the ready rows after a safety backup, then
/// remembers the confirmed layout.
/// </summary>
public sealed partial class SmartImportViewModel : ObservableObject
{
    /// <summary>
    /// The preview lists this many rows; the counters cover every row.
    /// </summary>
    public const int MaximumPreviewRows = 500;

    /// <summary>
    /// Parsed with the invariant culture, so the order is always day-first unless the year leads;
    /// "03/04/2024" is the 3rd of the 4th month.
    /// </summary>
    private static readonly string[] DateFormats =
        ["dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss", "dd/MM/yy"];

    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly Func<Task> _refreshAfterImport;
    private readonly Action _navigateToStudents;
    private readonly SmartImportCommitService _commitService;
    /// <summary>
    /// Both helpers are created here, not passed in, and they live as long as this view model.
    /// </summary>
    private readonly SmartImportWorkbookReader _reader = new();
    private readonly SmartImportFormatFingerprintService _formatMemory = new();
    /// <summary>
    /// Null means no file is loaded; HasFile and ImportAsync depend on it.
    /// </summary>
    private SmartImportRawWorkbook? _workbook;
    private string _filePath = string.Empty;
    /// <summary>
    /// The header texts, padded with empty strings to the widest row below the header row.
    /// </summary>
    private IReadOnlyList<string> _headers = [];
    private IReadOnlyList<SmartImportRawRow> _dataRows = [];
    /// <summary>
    /// All drafts of the last published rebuild, not only the previewed ones; these are what
    /// ImportAsync commits.
    /// </summary>
    private IReadOnlyList<CandidateImportDraft> _drafts = [];
    /// <summary>
    /// Empty means not loaded yet, so AnalyzeFileAsync loads it first; categories are trimmed and
    /// unique ignoring case.
    /// </summary>
    private IReadOnlyList<string> _permitCategories = [];
    /// <summary>
    /// Columns whose field came from a remembered layout; ConfidenceLabel labels them as remembered
    /// whatever their score.
    /// </summary>
    private HashSet<int> _rememberedColumns = [];
    /// <summary>
    /// Incremented by every preview rebuild, so a slower earlier rebuild cannot overwrite a newer one.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// Set while code assigns SelectedSheet, so OnSelectedSheetChanged does not start another
    /// analysis.
    /// </summary>
    private bool _isSelectingSheet;

    public SmartImportViewModel(
        IAppDbContextFactory dbContextFactory,
        ILanguageService language,
        IOperationAuthorizationGate authorizationGate,
        User currentUser,
        Action demandApply,
        Func<Task> refreshAfterImport,
        Action navigateToStudents)
    {
        _dbContextFactory = dbContextFactory;
        Language = language;
        _refreshAfterImport = refreshAfterImport;
        _navigateToStudents = navigateToStudents;
        // The commit service demands the apply right itself, before the backup and again before
        // writing.
        _commitService = new SmartImportCommitService(dbContextFactory, authorizationGate, currentUser, demandApply);
        // Field labels are built once here and rebuilt by OnLanguageChanged, to which the view
        // model subscribes on the next line.
        FieldOptions = BuildFieldOptions();
        ((INotifyPropertyChanged)Language).PropertyChanged += OnLanguageChanged;
    }

    public ILanguageService Language { get; }

    /// <summary>
    /// Not stored; OnLanguageChanged raises its change by hand.
    /// </summary>
    public FlowDirection FlowDirection => Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public ObservableCollection<SmartImportSheetOption> Sheets { get; } = [];

    public ObservableCollection<SmartImportMappingItem> Mappings { get; } = [];

    public ObservableCollection<SmartImportPreviewRow> PreviewRows { get; } = [];

    public IReadOnlyList<SmartImportFieldOption> FieldOptions { get; private set; }

    [ObservableProperty]
    private SmartImportSheetOption? selectedSheet;

    [ObservableProperty]
    private string fileName = string.Empty;

    [ObservableProperty]
    private string sheetSummary = string.Empty;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private bool usesRememberedFormat;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    [NotifyCanExecuteChangedFor(nameof(BrowseFileCommand))]
    private bool isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private int readyCount;

    [ObservableProperty]
    private int duplicateCount;

    [ObservableProperty]
    private int invalidCount;

    [ObservableProperty]
    private SmartImportCommitResult? lastResult;

    /// <summary>
    /// Not generated, so each place that sets or clears _workbook must raise its change itself, as
    /// AnalyzeFileAsync and Clear do.
    /// </summary>
    public bool HasFile => _workbook is not null;

    /// <summary>
    /// Reads the permit categories the rows are checked against. Called each time the module
    /// opens, so categories added since are known; an analysed sheet is checked again.
    /// </summary>
    public async Task LoadAsync()
    {
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            // Blank entries are dropped in memory after the query; Distinct keeps the first
            // spelling of "b" and "B".
            _permitCategories = (await db.PermitTypes.AsNoTracking().Select(permit => permit.Category).ToListAsync())
                .Where(category => !string.IsNullOrWhiteSpace(category))
                .Select(category => category.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // Drafts are only checked again when a sheet has been mapped; during AnalyzeFileAsync the
        // workbook is already cleared, so no rebuild happens then.
        if (_workbook is not null && Mappings.Count > 0)
        {
            await RebuildPreviewAsync();
        }
    }

    /// <summary>
    /// Entry point of the drop surface (SmartImportView) and of the file picker.
    /// </summary>
    public Task HandleDroppedFileAsync(string filePath) => AnalyzeFileAsync(filePath);

    [RelayCommand(CanExecute = nameof(CanBrowse))]
    private async Task BrowseFileAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Language["SmartImportChooseFile"],
            Filter = Language["SmartImportFileFilter"],
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, so a cancelled dialog, giving false, does nothing.
        if (dialog.ShowDialog() == true)
        {
            await AnalyzeFileAsync(dialog.FileName);
        }
    }

    private bool CanBrowse() => !IsBusy;

    private async Task AnalyzeFileAsync(string filePath)
    {
        IsBusy = true;
        // Clear also advances _previewVersion, so a rebuild still running for the previous file
        // cannot publish over this one.
        Clear();
        StatusMessage = Language["SmartImportReading"];
        try
        {
            // An empty list may also mean the database holds no categories; then every file
            // triggers another load, and each category is reported as unknown.
            if (_permitCategories.Count == 0)
            {
                await LoadAsync();
            }

            // The workbook is only stored once reading succeeds, so a failed read leaves _workbook
            // null.
            var workbook = await _reader.ReadAsync(filePath);
            _workbook = workbook;
            _filePath = filePath;
            FileName = workbook.FileName;
            foreach (var sheet in workbook.Sheets)
            {
                Sheets.Add(new SmartImportSheetOption(sheet));
            }

            // The sheet most confidently read as candidates is taken; otherwise the first sheet
            // holding rows.
            var best = Sheets
                .Select(option => (Option: option, Classification: Classify(option.Sheet)))
                .Where(item => item.Classification.SheetType == SmartImportSheetType.Candidate)
                .OrderByDescending(item => item.Classification.Confidence)
                .Select(item => item.Option)
                .FirstOrDefault()
                ?? Sheets.FirstOrDefault(option => option.RowCount > 0)
                ?? Sheets.FirstOrDefault();
            // Raised before the null check, because the workbook is stored even when it has no
            // sheet.
            OnPropertyChanged(nameof(HasFile));
            if (best is null)
            {
                StatusMessage = Language["SmartImportEmptySheet"];
                return;
            }

            _isSelectingSheet = true;
            try
            {
                // Assigned under the guard because AnalyzeSheetAsync is awaited just below, inside
                // this try, so IsBusy stays set during the first analysis.
                SelectedSheet = best;
            }
            finally
            {
                _isSelectingSheet = false;
            }

            await AnalyzeSheetAsync(best);
        }
        catch (SmartImportReadException exception)
        {
            Clear();
            // The resource key is built from the error's name, so every value of that error needs
            // a "SmartImportRead"-prefixed text.
            StatusMessage = Language["SmartImportRead" + exception.Error];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Typically the workbook is still open, and locked, in Excel.
            Clear();
            // Other exception types are not caught here; they still reach the caller after finally
            // clears IsBusy.
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Language["SmartImportReadUnavailable"], exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// A sheet picked by the user is analysed without awaiting or setting IsBusy; if two analyses
    /// overlap, the version check in RebuildPreviewAsync publishes only the newer preview.
    /// </summary>
    partial void OnSelectedSheetChanged(SmartImportSheetOption? value)
    {
        if (!_isSelectingSheet && value is not null)
        {
            _ = AnalyzeSheetAsync(value);
        }
    }

    private static SmartImportSheetClassification Classify(SmartImportRawSheet sheet) =>
        SmartImportSheetClassifier.Classify(sheet.Name, sheet.Rows.Select(row => row.Cells).ToArray());

    private async Task AnalyzeSheetAsync(SmartImportSheetOption option)
    {
        // Mappings are cleared first, so no column of the previous sheet can feed a rebuild of
        // this one.
        Mappings.Clear();
        var rows = option.Sheet.Rows;
        // The rebuild here finds no mappings and publishes zero counts; the status is set
        // afterwards so it replaces the rebuild's "no recognised columns" text.
        if (rows.Count == 0 || _workbook is null)
        {
            _headers = [];
            _dataRows = [];
            SheetSummary = string.Empty;
            await RebuildPreviewAsync();
            StatusMessage = Language["SmartImportEmptySheet"];
            return;
        }

        var classification = Classify(option.Sheet);
        // The classifier counts header rows among the non-blank rows the reader kept, so its
        // number is a position in that list, not a row number of the file.
        var headerIndex = Math.Clamp(classification.HeaderRowNumber - 1, 0, rows.Count - 1);
        // The widest row from the header down sets the column count: a 4-cell header over a 6-cell
        // data row gives headers 4 and 5 empty.
        var width = rows.Skip(headerIndex).Max(row => row.Cells.Count);
        var headerCells = rows[headerIndex].Cells;
        _headers = Enumerable.Range(0, width)
            .Select(column => column < headerCells.Count ? headerCells[column].Trim() : string.Empty)
            .ToArray();
        // Every row below the header becomes a data row, so rows above it, such as titles, are
        // never imported.
        _dataRows = rows.Skip(headerIndex + 1).ToArray();
        // Formatted with the sheet type's label, the confidence as a rounded percent, and the
        // number of data rows.
        SheetSummary = string.Format(
            CultureInfo.CurrentCulture,
            Language["SmartImportSheetSummary"],
            Language["SmartImportSheet" + classification.SheetType],
            Math.Round(classification.Confidence * 100),
            _dataRows.Count);

        var table = new SmartImportTable(
            option.Name,
            rows[headerIndex].SourceRowNumber,
            _headers,
            _dataRows.Select(row => new SmartImportDataRow(row.SourceRowNumber, row.Cells)).ToArray());
        // Materialised so the remembered layout can replace entries while the column order stays
        // the same.
        var suggestions = CandidateImportIntelligence.SuggestMappings(table).ToArray();
        var remembered = await FindRememberedFormatAsync();
        if (remembered is not null)
        {
            // A confirmed layout replaces the suggestions column by column; a field it places
            // elsewhere is taken off the column that was only suggested for it.
            var learned = remembered.Mappings.ToDictionary(mapping => mapping.ColumnIndex);
            // For example, a layout with Phone on column 2 gives column 2 Phone with the layout's
            // confidence, and turns a header guess of Phone on column 5 into Ignore at 0.
            var learnedFields = learned.Values.Select(mapping => mapping.Field).ToHashSet();
            suggestions = suggestions
                .Select(suggestion => learned.TryGetValue(suggestion.ColumnIndex, out var mapping)
                    ? suggestion with { Field = mapping.Field, Confidence = mapping.Confidence, Reason = "Remembered format." }
                    : learnedFields.Contains(suggestion.Field)
                        ? suggestion with { Field = SmartImportField.Ignore, Confidence = 0d }
                        : suggestion)
                .ToArray();
        }

        UsesRememberedFormat = remembered is not null;
        // Recorded before the items are built, because their confidence labels read this set.
        _rememberedColumns = remembered?.Mappings.Select(mapping => mapping.ColumnIndex).ToHashSet() ?? [];
        foreach (var suggestion in suggestions)
        {
            // Each item shares the one FieldOptions list and reports its changes to
            // OnMappingChanged.
            Mappings.Add(new SmartImportMappingItem(suggestion, FieldOptions, ConfidenceLabel(suggestion), OnMappingChanged));
        }

        await RebuildPreviewAsync();
    }

    /// <summary>
    /// A damaged or unreadable format store only costs the remembered layout.
    /// </summary>
    private async Task<SmartImportFormatMatch?> FindRememberedFormatAsync()
    {
        // Without headers there is nothing to match a layout against.
        if (_workbook is null || _headers.Count == 0)
        {
            return null;
        }

        try
        {
            return await _formatMemory.FindBestMatchAsync(new SmartImportFormatProbe(_workbook.Kind, _headers));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Other exception types still propagate to the analysis that asked.
            return null;
        }
    }

    /// <summary>
    /// A field belongs to one column: choosing it here takes it off any other column.
    /// </summary>
    private void OnMappingChanged(SmartImportMappingItem item)
    {
        // Ignore may sit on any number of columns; only a real field is made exclusive. Choosing
        // Phone on column 3 while column 5 holds it sets column 5 to Ignore.
        if (item.SelectedField != SmartImportField.Ignore)
        {
            foreach (var other in Mappings.Where(other => other != item && other.SelectedField == item.SelectedField))
            {
                other.SetSelectedFieldSilently(SmartImportField.Ignore);
            }
        }

        // Any manual edit removes the remembered-format badge; one rebuild follows all the
        // clearings.
        UsesRememberedFormat = false;
        _ = RebuildPreviewAsync();
    }

    private async Task RebuildPreviewAsync()
    {
        var version = ++_previewVersion;
        // Keyed by field, which relies on each real field sitting on one column; a repeated field
        // would make ToDictionary throw.
        var columns = Mappings
            .Where(mapping => mapping.SelectedField != SmartImportField.Ignore)
            .ToDictionary(mapping => mapping.SelectedField, mapping => mapping.ColumnIndex);
        // With no mapped column, no draft is built even though rows exist, and the status reports
        // that no column was recognised.
        var drafts = columns.Count == 0
            ? []
            : _dataRows.Select(row => BuildDraft(row, columns)).ToArray();
        // The duplicates are keyed by source row number, which is how each draft finds its match
        // below.
        var duplicates = drafts.Length == 0
            ? new Dictionary<int, SmartImportDuplicate>()
            : await _commitService.FindDuplicatesAsync(drafts);
        // A newer rebuild or Clear advanced the counter during the await, so this result is
        // dropped, including its drafts, and ImportAsync cannot commit them.
        if (version != _previewVersion)
        {
            return;
        }

        _drafts = drafts;
        PreviewRows.Clear();
        // Only the balance uses this Algerian culture; the issue texts are formatted with the
        // current culture.
        var culture = CultureInfo.GetCultureInfo(Language.IsRightToLeft ? "ar-DZ" : "fr-DZ");
        int ready = 0, duplicate = 0, invalid = 0;
        foreach (var draft in drafts)
        {
            duplicates.TryGetValue(draft.SourceRowNumber, out var match);
            // A row that is invalid and also matched is counted only as invalid, so ready plus
            // duplicate plus invalid always equals the draft count.
            var isDuplicate = draft.IsValid && match is not null;
            var isReady = draft.IsValid && match is null;
            ready += isReady ? 1 : 0;
            duplicate += isDuplicate ? 1 : 0;
            invalid += draft.IsValid ? 0 : 1;
            // Counting continues past the limit: a 1200-row sheet shows 500 preview rows, while
            // the counters cover all 1200.
            if (PreviewRows.Count >= MaximumPreviewRows)
            {
                continue;
            }

            // Errors come before warnings, and a duplicate notice is put in front of both.
            var issues = draft.Errors.Concat(draft.Warnings).Select(IssueText).ToList();
            if (match is not null)
            {
                issues.Insert(0, string.Format(CultureInfo.CurrentCulture, Language["SmartImportIssueDuplicate"], match.ExistingCandidate));
            }

            PreviewRows.Add(new SmartImportPreviewRow(
                draft.SourceRowNumber,
                draft.FullName,
                draft.RegistrationNumber,
                draft.Phone,
                draft.LicenseCategory,
                draft.OpeningBalance is { } balance ? balance.ToString("N0", culture) + " DA" : string.Empty,
                Language[isReady ? "SmartImportDecisionReady" : isDuplicate ? "SmartImportDecisionDuplicate" : "SmartImportDecisionInvalid"],
                string.Join(" · ", issues),
                isReady,
                isDuplicate,
                !draft.IsValid));
        }

        ReadyCount = ready;
        DuplicateCount = duplicate;
        InvalidCount = invalid;
        StatusMessage = columns.Count == 0
            ? Language["SmartImportNoRecognisedColumns"]
            : string.Format(CultureInfo.CurrentCulture, Language["SmartImportAnalyzed"], drafts.Length, ready, duplicate, invalid);
    }

    /// <summary>
    /// Text fields are trimmed; a full name column wins over last name plus first name. A missing
    /// name, a missing or unknown permit category and an unreadable or negative amount make the
    /// row invalid; an unreadable date is left empty with a warning, as is an unusual phone.
    /// </summary>
    private CandidateImportDraft BuildDraft(SmartImportRawRow row, IReadOnlyDictionary<SmartImportField, int> columns)
    {
        // Gives an empty string for an unmapped field or for a column past the end of a short row.
        string Cell(SmartImportField field) =>
            columns.TryGetValue(field, out var column) && column < row.Cells.Count ? row.Cells[column].Trim() : string.Empty;

        // These fields are copied as trimmed text without further checks.
        var draft = new CandidateImportDraft
        {
            SourceRowNumber = row.SourceRowNumber,
            RegistrationNumber = Cell(SmartImportField.RegistrationNumber),
            BirthPlace = Cell(SmartImportField.BirthPlace),
            NationalIdNumber = Cell(SmartImportField.NationalIdNumber),
            Phone = Cell(SmartImportField.Phone),
            Address = Cell(SmartImportField.Address),
            Wilaya = Cell(SmartImportField.Wilaya),
            Commune = Cell(SmartImportField.Commune),
            Notes = Cell(SmartImportField.Notes)
        };

        var fullName = Cell(SmartImportField.FullName);
        if (fullName.Length == 0)
        {
            // With both parts empty this gives a single space, which the next step reduces to
            // empty, causing the missing-name error.
            fullName = $"{Cell(SmartImportField.LastName)} {Cell(SmartImportField.FirstName)}";
        }

        // Runs of spaces collapse: "  Ali   Ben " becomes "Ali Ben". Only the space character is
        // split on.
        draft.FullName = string.Join(' ', fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (draft.FullName.Length == 0)
        {
            draft.Errors.Add(new SmartImportIssue("missing-name", SmartImportField.FullName));
        }

        var status = Cell(SmartImportField.Status);
        // An empty cell leaves the draft's own status value in place.
        if (status.Length > 0)
        {
            draft.Status = status;
        }

        var category = Cell(SmartImportField.LicenseCategory);
        if (category.Length == 0)
        {
            draft.Errors.Add(new SmartImportIssue("missing-category", SmartImportField.LicenseCategory));
        }
        else if (ResolveCategory(category) is { } known)
        {
            // The stored spelling is kept, not the cell's text.
            draft.LicenseCategory = known;
        }
        else
        {
            draft.Errors.Add(new SmartImportIssue("unknown-category", SmartImportField.LicenseCategory, category));
        }

        // Dates only add warnings, while the amounts below add errors, so an unreadable date
        // leaves the row valid and an unreadable amount does not.
        draft.BirthDate = ReadDate(draft, SmartImportField.BirthDate, Cell(SmartImportField.BirthDate));
        draft.RegistrationDate = ReadDate(draft, SmartImportField.RegistrationDate, Cell(SmartImportField.RegistrationDate));
        draft.BasePrice = ReadAmount(draft, SmartImportField.BasePrice, Cell(SmartImportField.BasePrice));
        draft.ReductionAmount = ReadAmount(draft, SmartImportField.ReductionAmount, Cell(SmartImportField.ReductionAmount));
        draft.FinalPrice = ReadAmount(draft, SmartImportField.FinalPrice, Cell(SmartImportField.FinalPrice));
        draft.OpeningBalance = ReadAmount(draft, SmartImportField.OpeningBalance, Cell(SmartImportField.OpeningBalance));

        // The normalised number must have 9 or 10 characters and start with '0'; anything else
        // only warns, so the row stays importable.
        if (draft.Phone.Length > 0 && CandidateImportIntelligence.NormalizePhone(draft.Phone) is var phone && (phone.Length is not (9 or 10) || phone[0] != '0'))
        {
            draft.Warnings.Add(new SmartImportIssue("phone-format", SmartImportField.Phone, draft.Phone));
        }

        return draft;
    }

    /// <summary>
    /// Matches a stored permit category ignoring case, spaces and the words "permis"/"catégorie":
    /// "Permis b" gives "B".
    /// </summary>
    private string? ResolveCategory(string value)
    {
        // Both sides are normalised the same way, then the words are removed and only letters and
        // digits kept, so spacing and punctuation never decide a match.
        static string Key(string text) => string.Concat(PaymentProofNormalization.NormalizeName(text)
            .Replace("PERMIS", string.Empty, StringComparison.Ordinal)
            .Replace("CATEGORIE", string.Empty, StringComparison.Ordinal)
            .Where(char.IsLetterOrDigit));

        // An exact match ignoring case is tried first; null from both passes gives the
        // unknown-category error in BuildDraft.
        return _permitCategories.FirstOrDefault(category => string.Equals(category, value, StringComparison.OrdinalIgnoreCase))
            ?? _permitCategories.FirstOrDefault(category => Key(category) == Key(value));
    }

    /// <summary>
    /// Day-first dates as written in Algeria, ISO dates as the workbook reader gives them, and
    /// Excel serial day numbers left unformatted in a sheet.
    /// </summary>
    private static DateTime? ReadDate(CandidateImportDraft draft, SmartImportField field, string text)
    {
        if (text.Length == 0)
        {
            return null;
        }

        // Digits are normalised before parsing, so a date written with other digit forms can still
        // match the formats.
        var value = PaymentProofNormalization.NormalizeDigits(text).Trim();
        if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date))
        {
            // Any time of day is dropped.
            return date.Date;
        }

        // The serial is only tried after the text formats fail; a fractional serial such as
        // 45000.75 is floored to 45000, and 123456 is outside the range, so it gets the
        // invalid-date warning.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is >= 1 and < 80000)
        {
            return DateTime.FromOADate(Math.Floor(serial)).Date;
        }

        draft.Warnings.Add(new SmartImportIssue("invalid-date", field, text));
        return null;
    }

    /// <summary>
    /// Reads "30 000 DA", "30.000", "30,000.50" or "30000,5": spaces, letters and currency signs
    /// are dropped; one kind of separator with three digits after the last one groups thousands,
    /// otherwise the last separator marks the decimals.
    /// </summary>
    private static decimal? ReadAmount(CandidateImportDraft draft, SmartImportField field, string text)
    {
        if (text.Length == 0)
        {
            return null;
        }

        // Only digits, separators and minus survive, so "30 000 DA" becomes "30000", and a cell of
        // only letters becomes empty and fails to parse.
        var value = new string(PaymentProofNormalization.NormalizeDigits(text).Where(character => char.IsDigit(character) || character is '.' or ',' or '-').ToArray());
        var separators = value.Where(character => character is '.' or ',').Distinct().Count();
        var lastSeparator = value.LastIndexOfAny(['.', ',']);
        // "30.000" has one kind of separator and three digits after it, so it reads 30000, as does
        // "1.234.567", which reads 1234567.
        if (separators == 1 && value.Length - lastSeparator - 1 == 3)
        {
            value = value.Replace(".", string.Empty).Replace(",", string.Empty);
        }
        else if (lastSeparator >= 0)
        {
            // "30,000.50" keeps its last separator as the decimal point: "30000" plus ".50" reads
            // 30000.50; "30000,5" reads 30000.5.
            value = value[..lastSeparator].Replace(".", string.Empty).Replace(",", string.Empty) + "." + value[(lastSeparator + 1)..];
        }

        // The minus sign survives filtering, so "-500" parses but fails the non-negative check and
        // gives the invalid-amount error.
        if (decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) && amount >= 0)
        {
            return amount;
        }

        draft.Errors.Add(new SmartImportIssue("invalid-amount", field, text));
        return null;
    }

    private string IssueText(SmartImportIssue issue)
    {
        // A code such as "missing-name" gives the key "SmartImportIssueMissingName"; a code with
        // an empty segment would throw on part[0].
        var text = Language["SmartImportIssue" + string.Concat(issue.Code.Split('-').Select(part => char.ToUpperInvariant(part[0]) + part[1..]))];
        // The text takes the field's label as {0} and the issue detail as {1}.
        var field = issue.Field is { } value ? Language["SmartImportField" + value] : string.Empty;
        return string.Format(CultureInfo.CurrentCulture, text, field, issue.Detail);
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        if (_workbook is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = Language["SmartImportImporting"];
        try
        {
            // The drafts committed are those of the last published rebuild, sent with the file
            // path and the workbook's SHA-256.
            var result = await _commitService.CommitAsync(_filePath, _workbook.SourceSha256, _drafts);
            LastResult = result;
            // A file already imported skips learning the layout and refreshing other screens.
            if (!result.WasAlreadyImported)
            {
                await LearnFormatAsync();
                await _refreshAfterImport();
            }

            // The imported rows now exist, so the preview shows them as duplicates.
            await RebuildPreviewAsync();
            StatusMessage = result.WasAlreadyImported
                ? Language["SmartImportAlreadyImported"]
                : string.Format(CultureInfo.CurrentCulture, Language["SmartImportCompleted"], result.ImportedCount, result.SkippedCount, result.BackupPath);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Nothing was written: the commit runs in one transaction, and refusals come before it.
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Language["SmartImportFailed"], exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// ReadyCount notifies this command when it changes, so the button follows each published
    /// rebuild.
    /// </summary>
    private bool CanImport() => !IsBusy && ReadyCount > 0;

    /// <summary>
    /// The layout the user imported with is remembered for the next file with the same columns.
    /// </summary>
    private async Task LearnFormatAsync()
    {
        // Only columns holding a real field are remembered; columns set to Ignore are left out of
        // the layout.
        var confirmed = Mappings
            .Where(mapping => mapping.SelectedField != SmartImportField.Ignore)
            .Select(mapping => new SmartImportConfirmedColumnMapping(mapping.ColumnIndex, mapping.SelectedField))
            .ToArray();
        if (_workbook is null || confirmed.Length == 0)
        {
            return;
        }

        try
        {
            await _formatMemory.LearnConfirmedAsync(new SmartImportFormatLearningSample(_workbook.Kind, _headers, confirmed));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The import itself is done; only the remembered layout is lost.
        }
    }

    [RelayCommand]
    private void OpenStudents() => _navigateToStudents();

    [RelayCommand]
    private void Reset()
    {
        // Clear leaves the status untouched, so Reset empties it here.
        Clear();
        StatusMessage = string.Empty;
    }

    private void Clear()
    {
        // Advancing the version discards any rebuild still running for the cleared file.
        _previewVersion++;
        _workbook = null;
        _filePath = string.Empty;
        _headers = [];
        _dataRows = [];
        _drafts = [];
        // The guard is held while SelectedSheet is nulled, before the sheet list it belongs to is
        // emptied.
        _isSelectingSheet = true;
        try
        {
            SelectedSheet = null;
        }
        finally
        {
            _isSelectingSheet = false;
        }

        Sheets.Clear();
        Mappings.Clear();
        PreviewRows.Clear();
        _rememberedColumns = [];
        FileName = string.Empty;
        SheetSummary = string.Empty;
        UsesRememberedFormat = false;
        ReadyCount = DuplicateCount = InvalidCount = 0;
        OnPropertyChanged(nameof(HasFile));
    }

    /// <summary>
    /// One option for every field value, including Ignore, labelled by the
    /// "SmartImportField"-prefixed key.
    /// </summary>
    private IReadOnlyList<SmartImportFieldOption> BuildFieldOptions() => Enum.GetValues<SmartImportField>()
        .Select(field => new SmartImportFieldOption(field, Language["SmartImportField" + field]))
        .ToArray();

    private string ConfidenceLabel(SmartImportColumnSuggestion suggestion) => ConfidenceLabel(suggestion.ColumnIndex, suggestion.Confidence);

    private string ConfidenceLabel(SmartImportMappingItem mapping) => ConfidenceLabel(mapping.ColumnIndex, mapping.Confidence);

    /// <summary>
    /// A remembered column beats any score; otherwise 0.74 gives High, 0.6 Medium, and 0.49 Low.
    /// The 0.74 bound matches the initial review flag.
    /// </summary>
    private string ConfidenceLabel(int columnIndex, double confidence) => Language[
        _rememberedColumns.Contains(columnIndex) ? "SmartImportConfidenceRemembered"
        : confidence >= 0.74 ? "SmartImportConfidenceHigh"
        : confidence >= 0.5 ? "SmartImportConfidenceMedium"
        : "SmartImportConfidenceLow"];

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a culture change rebuilds labels; other language properties are ignored.
        if (e.PropertyName != "CurrentCulture")
        {
            return;
        }

        // FieldOptions has a plain setter, so its change and the derived FlowDirection are raised
        // by hand.
        FieldOptions = BuildFieldOptions();
        OnPropertyChanged(nameof(FieldOptions));
        OnPropertyChanged(nameof(FlowDirection));
        foreach (var mapping in Mappings)
        {
            mapping.RefreshLanguage(FieldOptions, ConfidenceLabel(mapping));
        }

        // The preview is rebuilt so decision labels, issue texts and balance formatting follow the
        // new language.
        _ = RebuildPreviewAsync();
    }
}
