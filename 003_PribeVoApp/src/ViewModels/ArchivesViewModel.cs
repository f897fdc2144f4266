/*
 * Lists candidates whose status is "Archive", filtered by a free-text search, with per-candidate
 * lesson, exam and permission-gated payment counts, and lets a permitted user restore one to
 * "Actif". LoadAsync runs on every search text change and after a restore, and each call bumps a
 * version counter so that a slower, older load discards its results and leaves IsBusy to the newer
 * one. Assigning a new Candidates collection hands it to the pager and refreshes HasCandidates,
 * while IsBusy changes make the restore command re-evaluate its availability. A successful restore
 * appends a timestamped note, writes an audit entry, reloads the list and raises ArchivesChanged.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class ArchivesViewModel : ObservableObject, IWorkspacePagedViewModel
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load publishes results and clears IsBusy only
    /// while its captured value still equals this field.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private ObservableCollection<ArchivedCandidateItem> candidates = new();

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public WorkspacePager<ArchivedCandidateItem> Pager { get; } = new();

    public ArchivesViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        // Reformats the count message in the newly chosen culture using the current list size,
        // without reloading from the database.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ILanguageService.CurrentCulture))
                StatusMessage = string.Format(Language["ArchivedCandidatesCount"], Candidates.Count);
        };
    }

    public ILanguageService Language => _language;
    public bool HasCandidates => Candidates.Count > 0;
    public event EventHandler? ArchivesChanged;
    public void SetPageSize(int value) => Pager.SetPageSize(value);

    /// <summary>
    /// HasCandidates is computed, so its change notification is raised here each time a new
    /// collection is assigned.
    /// </summary>
    partial void OnCandidatesChanged(ObservableCollection<ArchivedCandidateItem> value)
    {
        Pager.SetSource(value);
        OnPropertyChanged(nameof(HasCandidates));
    }

    /// <summary>
    /// Fire-and-forget: each keystroke starts a new load, and the version check in LoadAsync lets
    /// only the latest one publish.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    /// <summary>
    /// CanRestore depends on IsBusy, so the restore command must be re-queried whenever IsBusy
    /// flips.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RestoreCommand.NotifyCanExecuteChanged();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Captured before any await. Example: load 2 is awaiting its queries when load 3 starts;
        // load 2 then sees 2 != 3 and returns without touching Candidates or IsBusy.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // An empty or whitespace search matches every archived candidate. The most recently
            // registered come first.
            var archivedRows = await (from candidate in db.Students.AsNoTracking()
                                      where candidate.Status == "Archive" &&
                                            (string.IsNullOrWhiteSpace(SearchText) ||
                                             candidate.FullName.Contains(SearchText) ||
                                             candidate.RegistrationNumber.Contains(SearchText) ||
                                             candidate.Phone.Contains(SearchText) ||
                                             candidate.Wilaya.Contains(SearchText) ||
                                             candidate.Commune.Contains(SearchText))
                                      orderby candidate.RegistrationDate descending
                                      select new
                                      {
                                          candidate.Id,
                                          candidate.RegistrationNumber,
                                          candidate.FullName,
                                          candidate.Phone,
                                          candidate.Wilaya,
                                          candidate.Commune,
                                          candidate.LicenseCategory,
                                          candidate.RegistrationDate
                                      }).ToListAsync();

            // The matching ids limit the count queries; a candidate with no lessons, exams or
            // payments is missing from its dictionary, and GetValueOrDefault then yields 0.
            var ids = archivedRows.Select(candidate => candidate.Id).ToArray();
            var lessonCounts = await db.Lessons
                .AsNoTracking()
                .Where(lesson => ids.Contains(lesson.StudentId))
                .GroupBy(lesson => lesson.StudentId)
                .Select(group => new { StudentId = group.Key, Count = group.Count() })
                .ToDictionaryAsync(item => item.StudentId, item => item.Count);
            var examCounts = await db.Exams
                .AsNoTracking()
                .Where(exam => ids.Contains(exam.StudentId))
                .GroupBy(exam => exam.StudentId)
                .Select(group => new { StudentId = group.Key, Count = group.Count() })
                .ToDictionaryAsync(item => item.StudentId, item => item.Count);
            // Read once so the query and the item construction agree; without permission no
            // payment query runs and PaymentCount is null rather than 0.
            var mayShowPayments = AppPermissionService.CanManagePayments;
            var paymentCounts = mayShowPayments
                ? await db.Payments
                    .AsNoTracking()
                    .Where(payment => ids.Contains(payment.StudentId))
                    .GroupBy(payment => payment.StudentId)
                    .Select(group => new { StudentId = group.Key, Count = group.Count() })
                    .ToDictionaryAsync(item => item.StudentId, item => item.Count)
                : [];

            // A newer load has started since this one began; its results take precedence.
            if (version != _loadVersion) return;
            // Only the newest load reaches this point, and replacing the collection rather than
            // mutating it triggers OnCandidatesChanged.
            Candidates = new ObservableCollection<ArchivedCandidateItem>(archivedRows.Select(candidate => new ArchivedCandidateItem(
                candidate.Id,
                candidate.RegistrationNumber,
                candidate.FullName,
                candidate.Phone,
                candidate.Wilaya,
                candidate.Commune,
                candidate.LicenseCategory,
                candidate.RegistrationDate,
                lessonCounts.GetValueOrDefault(candidate.Id),
                examCounts.GetValueOrDefault(candidate.Id),
                mayShowPayments ? paymentCounts.GetValueOrDefault(candidate.Id) : null)));
            StatusMessage = string.Format(Language["ArchivedCandidatesCount"], Candidates.Count);
        }
        catch (Exception ex)
        {
            // A failed load empties the shown list and reports the exception message.
            Candidates.Clear();
            StatusMessage = string.Format(Language["StatusOperationFailed"], ex.Message);
        }
        finally { if (version == _loadVersion) IsBusy = false; }
    }

    /// <summary>
    /// Restore needs a selected item, no operation in progress and delete permission.
    /// </summary>
    private bool CanRestore(ArchivedCandidateItem? item) => item != null && !IsBusy && AppPermissionService.CanDeleteRecords;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync(ArchivedCandidateItem? item)
    {
        // Checked again at run time because the command can be executed without consulting
        // CanExecute first.
        if (item == null || !AppPermissionService.CanDeleteRecords)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }
        // Any answer but OK cancels before IsBusy is set or the database is touched.
        if (PribeVoMessageBox.Show(string.Format(Language["RestoreCandidateConfirm"], item.FullName), Language["Archives"], MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // The list item is an untracked snapshot, so the row is fetched fresh; if it is gone
            // or no longer archived, the list is only refreshed.
            var stored = await db.Students.SingleOrDefaultAsync(candidate => candidate.Id == item.Id);
            if (stored == null || stored.Status != "Archive")
            {
                await LoadAsync();
                return;
            }

            stored.Status = "Actif";
            var note = $"Restored {AlgeriaBusinessTime.LocalNow:yyyy-MM-dd HH:mm}.";
            // Blank notes are replaced by the restore line; otherwise the line is appended after a
            // newline, keeping earlier notes.
            stored.Notes = string.IsNullOrWhiteSpace(stored.Notes) ? note : stored.Notes + Environment.NewLine + note;
            await db.SaveChangesAsync();
            // Runs after SaveChangesAsync, so the audit entry is written only once the status
            // change has been saved.
            await AuditLogService.RecordAsync(_dbContextFactory, "candidate_restored", "students", $"{stored.FullName} ({stored.RegistrationNumber})", stored.Id);
            // Reloads before setting the message, so the confirmation replaces the count text that
            // LoadAsync writes.
            await LoadAsync();
            StatusMessage = Language["CandidateRestored"];
            ArchivesChanged?.Invoke(this, EventArgs.Empty);
        }
        finally { IsBusy = false; }
    }
}

/// <summary>
/// Immutable row shown in the archive list; a null PaymentCount means payments are hidden for the
/// current user, not that there are none.
/// </summary>
public sealed record ArchivedCandidateItem(
    int Id,
    string RegistrationNumber,
    string FullName,
    string Phone,
    string Wilaya,
    string Commune,
    string LicenseCategory,
    DateTime RegistrationDate,
    int LessonCount,
    int ExamCount,
    int? PaymentCount)
{
    public bool HasPaymentHistory => PaymentCount.HasValue;
    /// <summary>
    /// Skips blank parts: Wilaya "A" with a blank Commune gives "A", and both present gives "A ·
    /// B".
    /// </summary>
    public string Location => string.Join(" · ", new[] { Wilaya, Commune }.Where(value => !string.IsNullOrWhiteSpace(value)));
}
