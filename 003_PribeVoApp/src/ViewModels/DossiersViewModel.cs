/*
 * Drives the dossier list screen. It loads non-archived students from the database and wraps each
 * in a DossierItem that counts which of five documents were received. It then exposes the list,
 * per-state counts and a pager to the view. Editing the search text or the state filter starts a
 * new load, and a version counter lets only the newest load publish results and clear the busy
 * flag. A culture change rebuilds the localized filter options, resets the search and the filter,
 * and rewrites the status message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

public sealed record DashboardActivityItem(
    PackIconKind Icon,
    string Title,
    string Subtitle,
    string Badge,
    string Status,
    string ModuleKey,
    int EntityId);

public sealed record DashboardAlertItem(
    PackIconKind Icon,
    string Title,
    string Subtitle,
    string Detail,
    string Badge,
    string Status,
    string ModuleKey,
    int EntityId);
/// <summary>
/// Read-only view over one Student: forwards its fields for binding and derives document progress
/// from its five received flags.
/// </summary>
public sealed class DossierItem
{
    public required Student Student { get; init; }

    // Convenience forwards for view bindings
    public int    Id                 => Student.Id;
    public string RegistrationNumber => Student.RegistrationNumber;
    public string FullName           => Student.FullName;
    public string LicenseCategory    => Student.LicenseCategory;
    public DateTime RegistrationDate => Student.RegistrationDate;
    public string Phone              => Student.Phone;

    public bool PhotosReceived              => Student.PhotosReceived;
    public bool BirthCertificateReceived    => Student.BirthCertificateReceived;
    public bool ResidenceCertificateReceived => Student.ResidenceCertificateReceived;
    public bool MedicalCertificateReceived  => Student.MedicalCertificateReceived;
    public bool BloodTypeCardReceived       => Student.BloodTypeCardReceived;

    /// <summary>
    /// Counts true flags; for example, with photos and the medical certificate received the count
    /// is 2.
    /// </summary>
    public int ReceivedDocsCount =>
        (PhotosReceived ? 1 : 0) + (BirthCertificateReceived ? 1 : 0) +
        (ResidenceCertificateReceived ? 1 : 0) + (MedicalCertificateReceived ? 1 : 0) +
        (BloodTypeCardReceived ? 1 : 0);

    public int  TotalDocs         => 5;
    public bool AllDocsReceived     => ReceivedDocsCount == TotalDocs;
    /// <summary>
    /// Integer percentage that is exact because 5 divides 100: 2 documents give 200 / 5 = 40, and 3
    /// give 60.
    /// </summary>
    public int  CompletionPercent   => ReceivedDocsCount * 100 / TotalDocs;

    /// <summary>True when all 5 documents are received.</summary>
    public bool IsComplete => AllDocsReceived;
    /// <summary>
    /// Zero documents gives Incomplete, all five gives Complete, and any count from 1 to 4 gives
    /// InProgress.
    /// </summary>
    public DossierState State =>
        ReceivedDocsCount == 0 ? DossierState.Incomplete :
        ReceivedDocsCount == TotalDocs ? DossierState.Complete :
        DossierState.InProgress;

    public string ProgressLabel => $"{ReceivedDocsCount} / {TotalDocs}";

    /// <summary>Two-letter avatar from first + last word of FullName.</summary>
    public string Initials
    {
        get
        {
            if (string.IsNullOrWhiteSpace(FullName)) return "??";
            // Removing empty entries guarantees each part has a first character, so the indexing
            // below cannot go out of range; "jean  paul dupont" yields "JD" and "marie" yields
            // "M".
            var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "??";
            char first = char.ToUpperInvariant(parts[0][0]);
            char last  = parts.Length > 1 ? char.ToUpperInvariant(parts[^1][0]) : ' ';
            return last == ' ' ? $"{first}" : $"{first}{last}";
        }
    }
}

public sealed partial class DossiersViewModel : ObservableObject, IWorkspacePagedViewModel
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;

    /// <summary>Pager over the filtered dossier list.</summary>
    public WorkspacePager<DossierItem> Pager { get; } = new();

    public DossiersViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        RefreshFilterOptions();
        // Setting the search text and filter here reloads through their change hooks, but only
        // when the value actually changes; the status message uses the count already loaded.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture)) return;
            RefreshFilterOptions();
            SearchText = string.Empty;
            SelectedStateFilter = AllFilter;
            StatusMessage = string.Format(Language["DossiersCount"], Dossiers.Count);
        };
    }

    public ILanguageService Language => _language;

    [ObservableProperty]
    private ObservableCollection<DossierItem> dossiers = [];

    [ObservableProperty]
    private DossierItem? selectedDossier;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string selectedStateFilter = AllFilter;

    public ObservableCollection<ChoiceOption> StateFilterOptions { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public bool HasDossiers => Dossiers.Count > 0;

    public void SetPageSize(int value) => Pager.SetPageSize(value);

    // Stat-panel counts derived from the loaded set.
    public int CompleteCount    => Dossiers.Count(d => d.State == DossierState.Complete);
    public int InProgressCount  => Dossiers.Count(d => d.State == DossierState.InProgress);
    public int IncompleteCount  => Dossiers.Count(d => d.State == DossierState.Incomplete);

    /// <summary>
    /// The count properties are recomputed by scanning the collection, so they are re-raised here;
    /// this happens only when the collection is replaced, which is what LoadAsync does.
    /// </summary>
    partial void OnDossiersChanged(ObservableCollection<DossierItem> value)
    {
        Pager.SetSource(value);
        OnPropertyChanged(nameof(HasDossiers));
        OnPropertyChanged(nameof(CompleteCount));
        OnPropertyChanged(nameof(InProgressCount));
        OnPropertyChanged(nameof(IncompleteCount));
    }
    /// <summary>
    /// Each keystroke or filter change starts a separate load; older loads are superseded by the
    /// version check in LoadAsync.
    /// </summary>
    partial void OnSearchTextChanged(string value)        => _ = LoadAsync();
    partial void OnSelectedStateFilterChanged(string value) => _ = LoadAsync();

    private int _loadVersion;

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        // Tags this load so that a slower, older load finishing later cannot overwrite newer
        // results.
        var version = ++_loadVersion;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // Archived students are excluded before any search or filter is applied.
            var baseQuery = db.Students.AsNoTracking().Where(student => student.Status != "Archive");

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Wraps the trimmed text in wildcards for a substring match in any of the four
                // columns; for example, " 0612 " becomes "%0612%".
                var pattern = $"%{SearchText.Trim()}%";
                baseQuery = baseQuery.Where(s =>
                    EF.Functions.Like(s.FullName, pattern) ||
                    EF.Functions.Like(s.RegistrationNumber, pattern) ||
                    EF.Functions.Like(s.Phone, pattern) ||
                    EF.Functions.Like(s.LicenseCategory, pattern));
            }

            // The query runs in the database up to ToListAsync; the wrapping and the state filter
            // below are deferred and evaluated in memory.
            var items = (await baseQuery
                .OrderByDescending(s => s.RegistrationDate)
                .ThenBy(s => s.FullName)
                .ToListAsync())
                .Select(s => new DossierItem { Student = s });

            // Client-side state filter (computed value, not a DB column)
            if (SelectedStateFilter != AllFilter)
            {
                // Any value other than "complete" or "in_progress" falls through to Incomplete.
                var wanted = SelectedStateFilter switch
                {
                    "complete"    => DossierState.Complete,
                    "in_progress" => DossierState.InProgress,
                    _             => DossierState.Incomplete
                };
                items = items.Where(d => d.State == wanted);
            }

            // A newer load has started, so this result is dropped and left for the latest load to
            // publish.
            if (version != _loadVersion) return;
            Dossiers = new ObservableCollection<DossierItem>(items);
            StatusMessage = string.Format(Language["DossiersCount"], Dossiers.Count);
        }
        finally
        {
            // Runs even when the query throws; only the latest load clears the busy flag.
            if (version == _loadVersion) IsBusy = false;
        }
    }

    /// <summary>
    /// Sentinel key for the option that disables state filtering.
    /// </summary>
    private const string AllFilter = "__all";
    /// <summary>
    /// Rebuilds the options in the current language while keeping the same keys, so the selected
    /// filter key stays valid.
    /// </summary>
    private void RefreshFilterOptions()
    {
        StateFilterOptions.Clear();
        StateFilterOptions.Add(new ChoiceOption(AllFilter,     Language["AllDossiers"]));
        StateFilterOptions.Add(new ChoiceOption("complete",    Language["DossierComplete"]));
        StateFilterOptions.Add(new ChoiceOption("in_progress", Language["DossierInProgress"]));
        StateFilterOptions.Add(new ChoiceOption("incomplete",  Language["DossierIncomplete"]));
        // Re-announces the selection so a selector bound to the rebuilt options re-selects the
        // current key.
        OnPropertyChanged(nameof(SelectedStateFilter));
    }
}
