/*
 * Runs a delayed, cancellable search over active students, archived students, instructors and
 * vehicles whenever the search text changes, and exposes the merged hits to bindings. Each text
 * change cancels the previous token source and starts SearchAsync, which waits, queries through a
 * fresh context, and only then replaces Results and the selection. The two permission delegates
 * are consulted both while querying and while merging. RemoveUnauthorizedAdministrativeResults
 * applies them again to results already on screen. HasResults is computed from Results, so
 * NotifyResultState must be called after every change to the collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class GlobalSearchViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Token source of the search in flight; OnSearchTextChanged replaces it on every text change.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    private readonly ILanguageService _language;
    /// <summary>
    /// Kept as delegates rather than booleans so a permission change after construction takes
    /// effect at the next search or filter pass.
    /// </summary>
    private readonly Func<bool> _canViewAdministrativeModules;
    private readonly Func<bool> _canViewArchives;

    [ObservableProperty] private bool isSearching;
    [ObservableProperty] private GlobalSearchResult? selectedResult;
    [ObservableProperty] private bool hasSearched;

    /// <summary>
    /// Both permissions default to false, so this instance searches active students only.
    /// </summary>
    public GlobalSearchViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
        : this(dbContextFactory, language, () => false, () => false)
    {
    }

    /// <summary>
    /// A single delegate here governs both administrative modules and archives.
    /// </summary>
    public GlobalSearchViewModel(
        IAppDbContextFactory dbContextFactory,
        ILanguageService language,
        Func<bool> canViewAdministrativeModules)
        : this(dbContextFactory, language, canViewAdministrativeModules, canViewAdministrativeModules)
    {
    }

    public GlobalSearchViewModel(
        IAppDbContextFactory dbContextFactory,
        ILanguageService language,
        Func<bool> canViewAdministrativeModules,
        Func<bool> canViewArchives)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        // Only the permission delegates are null-checked; the factory and language service are
        // stored as given.
        _canViewAdministrativeModules = canViewAdministrativeModules
                                     ?? throw new ArgumentNullException(nameof(canViewAdministrativeModules));
        _canViewArchives = canViewArchives
                           ?? throw new ArgumentNullException(nameof(canViewArchives));
    }

    public ObservableCollection<GlobalSearchResult> Results { get; } = [];
    public ILanguageService Language => _language;
    public bool HasResults => Results.Count > 0;

    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>
    /// Meant for permission changes after results are shown; removes instructor, vehicle and
    /// archive entries the current delegates no longer allow.
    /// </summary>
    public void RemoveUnauthorizedAdministrativeResults()
    {
        bool mayViewAdministrativeModules = _canViewAdministrativeModules();
        bool mayViewArchives = _canViewArchives();
        // ToArray snapshots the matches first, because removing items from Results while
        // enumerating it would throw.
        foreach (GlobalSearchResult result in Results
            .Where(item => ((item.ModuleKey is "instructors" or "vehicles") && !mayViewAdministrativeModules)
                || (item.ModuleKey == "archives" && !mayViewArchives))
            .ToArray())
        {
            Results.Remove(result);
        }

        // If the selected item was just removed, selection moves to the first remaining result, or
        // null when none remain.
        if (SelectedResult is not null
            && (((SelectedResult.ModuleKey is "instructors" or "vehicles")
                    && !mayViewAdministrativeModules)
                || (SelectedResult.ModuleKey == "archives" && !mayViewArchives)))
        {
            SelectedResult = Results.FirstOrDefault();
        }

        NotifyResultState();
    }

    private async Task SearchAsync(string value, CancellationToken cancellationToken)
    {
        // Trimmed queries under two characters clear everything without touching the database; for
        // example " a " trims to "a", length 1, and HasSearched goes back to false.
        string query = value.Trim();
        if (query.Length < 2)
        {
            Results.Clear();
            SelectedResult = null;
            HasSearched = false;
            IsSearching = false;
            NotifyResultState();
            return;
        }

        try
        {
            // Acts as a typing delay: a keystroke within 180 ms cancels this wait, throwing
            // OperationCanceledException before any query runs. IsSearching is set only
            // afterwards, so fast typing does not toggle the busy state.
            await Task.Delay(180, cancellationToken);
            IsSearching = true;

            await using AppDbContext dbContext = _dbContextFactory.CreateDbContext();
            // Wraps the query for a LIKE substring match, so "ab" becomes "%ab%".
            string pattern = $"%{query}%";

            // At most 6 non-archived students, ordered by name; students with status "Archive"
            // appear only through the archive branch below.
            List<GlobalSearchResult> students = await dbContext.Students
                .AsNoTracking()
                .Where(item => item.Status != "Archive"
                               && (EF.Functions.Like(item.FullName, pattern)
                                || EF.Functions.Like(item.RegistrationNumber, pattern)
                                || EF.Functions.Like(item.Phone, pattern)))
                .OrderBy(item => item.FullName)
                .Take(6)
                .Select(item => new GlobalSearchResult(
                    "students",
                    item.Id,
                    PackIconKind.AccountSchool,
                    item.FullName,
                    item.RegistrationNumber + "  ·  " + item.Phone,
                    _language["Candidates"],
                    item.RegistrationNumber,
                    false))
                .ToListAsync(cancellationToken);

            IReadOnlyList<GlobalSearchResult> archivedStudents = Array.Empty<GlobalSearchResult>();
            if (_canViewArchives())
            {
                // Archived students can also be matched by national ID number, which the
                // active-student query does not search.
                archivedStudents = await dbContext.Students
                    .AsNoTracking()
                    .Where(item => item.Status == "Archive"
                                   && (EF.Functions.Like(item.FullName, pattern)
                                       || EF.Functions.Like(item.RegistrationNumber, pattern)
                                       || EF.Functions.Like(item.Phone, pattern)
                                       || EF.Functions.Like(item.NationalIdNumber, pattern)))
                    .OrderBy(item => item.FullName)
                    .Take(6)
                    .Select(item => new GlobalSearchResult(
                        "archives",
                        item.Id,
                        PackIconKind.Archive,
                        item.FullName,
                        item.RegistrationNumber + "  ·  " + item.Phone,
                        _language["ArchivedCandidateSearchCategory"],
                        item.RegistrationNumber,
                        true))
                    .ToListAsync(cancellationToken);
            }

            IReadOnlyList<GlobalSearchResult> administrativeResults = Array.Empty<GlobalSearchResult>();
            IReadOnlyList<GlobalSearchResult> instructorResults = Array.Empty<GlobalSearchResult>();
            if (_canViewAdministrativeModules())
            {
                // Instructors and vehicles are capped at 5 each and queried only when
                // administrative access is allowed.
                instructorResults = await dbContext.Instructors
                    .AsNoTracking()
                    .Where(item => EF.Functions.Like(item.FullName, pattern)
                                   || EF.Functions.Like(item.Phone, pattern))
                    .OrderBy(item => item.FullName)
                    .Take(5)
                    .Select(item => new GlobalSearchResult(
                        "instructors",
                        item.Id,
                        PackIconKind.AccountTie,
                        item.FullName,
                        item.Phone,
                        _language["Instructors"],
                        item.Phone,
                        false))
                    .ToListAsync(cancellationToken);

                administrativeResults = await dbContext.Vehicles
                    .AsNoTracking()
                    .Where(item => EF.Functions.Like(item.Brand, pattern)
                                   || EF.Functions.Like(item.Model, pattern)
                                   || EF.Functions.Like(item.PlateNumber, pattern))
                    .OrderBy(item => item.Brand)
                    .ThenBy(item => item.Model)
                    .Take(5)
                    .Select(item => new GlobalSearchResult(
                        "vehicles",
                        item.Id,
                        PackIconKind.CarOutline,
                        item.Brand + " " + item.Model,
                        item.PlateNumber + "  ·  " + item.Category,
                        _language["Vehicles"],
                        item.PlateNumber,
                        false))
                    .ToListAsync(cancellationToken);
            }

            // Checked after all queries and before touching Results, so a superseded search cannot
            // overwrite the results of a newer one.
            cancellationToken.ThrowIfCancellationRequested();
            Results.Clear();
            IEnumerable<GlobalSearchResult> orderedResults = students.AsEnumerable();
            // Permissions are read again here; if access was revoked while the queries ran, those
            // lists are left out even though they were fetched.
            if (_canViewArchives())
                orderedResults = orderedResults.Concat(archivedStudents);
            if (_canViewAdministrativeModules())
                orderedResults = orderedResults.Concat(instructorResults).Concat(administrativeResults);

            // Order is students, archives, instructors, vehicles, capped at 12 overall; for
            // example 6 + 6 + 5 + 5 hits keep all students and archives and drop every instructor
            // and vehicle.
            foreach (GlobalSearchResult result in orderedResults.Take(12))
                Results.Add(result);
            SelectedResult = Results.FirstOrDefault();
            HasSearched = true;
            NotifyResultState();
        }
        catch (OperationCanceledException)
        {
            // A newer search supersedes this request.
        }
        finally
        {
            // A cancelled search leaves IsSearching alone because the newer search that cancelled
            // it now owns that flag.
            if (!cancellationToken.IsCancellationRequested)
                IsSearching = false;
        }
    }

    private void NotifyResultState()
    {
        OnPropertyChanged(nameof(HasResults));
    }
    /// <summary>
    /// Generated hook for the SearchText property; each change cancels the previous search and
    /// starts a new one.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // The old source is cancelled before a new one is created, so the earlier SearchAsync
        // stops at its next await or cancellation check.
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        // The task is discarded; SearchAsync handles cancellation itself and reports progress only
        // through properties and Results.
        _ = SearchAsync(value, _searchCancellation.Token);
    }
}
