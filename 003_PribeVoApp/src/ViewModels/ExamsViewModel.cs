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

/// <summary>
/// Exams module: the list with each candidate's name and reference, filtered by text and exam
/// type, and the create, edit, delete and convocation actions. Every change to an exam refreshes
/// the candidate's code, driving and lifecycle status from the exam history.
/// </summary>
public sealed partial class ExamsViewModel : ObservableObject
{
    /// <summary>
    /// Filter value that turns the type condition off: LoadAsync skips the type filter when
    /// TypeFilter equals this value or is blank.
    /// </summary>
    private const string AllTypes = "__all";
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Each LoadAsync takes the next number. Only the load whose number is still current publishes
    /// its rows and clears IsBusy.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty] private ObservableCollection<ExamListItem> exams = [];
    [ObservableProperty] private ExamListItem? selectedExam;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private string typeFilter = AllTypes;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;

    public ExamsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        Language = language;
        RefreshTypeFilterOptions();
        // Any property change on the language service rebuilds the type options, not only a
        // culture change.
        Language.PropertyChanged += (_, _) => RefreshTypeFilterOptions();
    }

    public ILanguageService Language { get; }
    public ObservableCollection<ChoiceOption> TypeFilterOptions { get; } = [];
    public bool HasExams => Exams.Count > 0;
    /// <summary>
    /// Supplied by the view and returns true when the user confirms. While it is null, new and edit
    /// save nothing.
    /// </summary>
    public Func<ExamEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    /// <summary>
    /// Builds and opens the convocation PDF of the exam for its candidate.
    /// </summary>
    public Func<Exam, Student, Task>? PrintConvocationCallback { get; set; }

    partial void OnExamsChanged(ObservableCollection<ExamListItem> value) => OnPropertyChanged(nameof(HasExams));

    partial void OnSelectedExamChanged(ExamListItem? value)
    {
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        PrintConvocationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every change starts a load without waiting for it. When loads overlap, _loadVersion keeps
    /// only the last one.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();
    partial void OnTypeFilterChanged(string value) => _ = LoadAsync();

    public async Task ResetFiltersAndLoadAsync()
    {
        SearchText = string.Empty;
        TypeFilter = AllTypes;
        await LoadAsync();
    }

    /// <summary>
    /// Newest date first; the search matches the candidate's name and reference, the centre, the
    /// wilaya and the convocation number.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // Left join, so an exam whose candidate row is missing is still listed, with an empty
            // name and reference.
            var query =
                from exam in db.Exams.AsNoTracking()
                join student in db.Students.AsNoTracking() on exam.StudentId equals student.Id into students
                from student in students.DefaultIfEmpty()
                select new
                {
                    Exam = exam,
                    StudentName = student == null ? string.Empty : student.FullName,
                    RegistrationNumber = student == null ? string.Empty : student.RegistrationNumber
                };

            if (!string.IsNullOrWhiteSpace(TypeFilter) && TypeFilter != AllTypes)
            {
                query = query.Where(row => row.Exam.Type == TypeFilter);
            }

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The trimmed text is wrapped in % so it matches anywhere in a field; for example,
                // " 12 " becomes "%12%".
                var pattern = $"%{SearchText.Trim()}%";
                query = query.Where(row =>
                    EF.Functions.Like(row.StudentName, pattern) ||
                    EF.Functions.Like(row.RegistrationNumber, pattern) ||
                    EF.Functions.Like(row.Exam.Center, pattern) ||
                    EF.Functions.Like(row.Exam.Wilaya, pattern) ||
                    EF.Functions.Like(row.Exam.ConvocationNumber, pattern));
            }

            var rows = await query.OrderByDescending(row => row.Exam.ScheduledAt).ToListAsync();
            // A newer load has started since this one began; its results take precedence.
            if (version != _loadVersion) return;
            Exams = new ObservableCollection<ExamListItem>(rows.Select(row => new ExamListItem
            {
                Exam = row.Exam,
                StudentName = row.StudentName,
                RegistrationNumber = row.RegistrationNumber
            }));
            StatusMessage = $"{Exams.Count} {Language["Exams"].ToLowerInvariant()}";
        }
        finally
        {
            // Only the current load clears IsBusy, so an older load that finishes late cannot hide
            // a newer load's busy state.
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    [RelayCommand]
    private Task NewAsync() => NewCoreAsync(null);

    /// <summary>
    /// Opens a new exam with the candidate already chosen (from the candidate's profile).
    /// </summary>
    public Task NewForStudentAsync(int studentId) => NewCoreAsync(studentId);

    private async Task NewCoreAsync(int? studentId)
    {
        if (!AppPermissionService.CanEdit)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        // The options include the given candidate even if archived, so the preselection below
        // always has a matching entry.
        var editor = new ExamEditViewModel(Language).WithStudents(await LoadStudentOptionsAsync(studentId));
        if (studentId is int id)
        {
            editor.StudentId = id;
        }

        await EditAndSaveAsync(editor, null);
    }

    private bool CanEdit() => SelectedExam is not null && !IsBusy && AppPermissionService.CanEdit;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedExam is null)
        {
            return;
        }

        var editor = ExamEditViewModel.FromEntity(SelectedExam.Exam, Language,
            await LoadStudentOptionsAsync(SelectedExam.Exam.StudentId));
        // The candidate the exam named before editing is passed on, so that candidate's progress
        // is recomputed if the exam moves to someone else.
        await EditAndSaveAsync(editor, SelectedExam.Exam.StudentId);
    }

    private async Task EditAndSaveAsync(ExamEditViewModel editor, int? previousStudentId)
    {
        if (EditDialogHost is null || !await EditDialogHost(editor))
        {
            return;
        }

        // The editor's rules (candidate, time, future start while planned) are read again after
        // the dialog, so a refused exam is never written.
        if (!editor.IsValid)
        {
            StatusMessage = editor.ValidationMessage;
            return;
        }

        var exam = editor.ToEntity();
        // Read before saving, since the insert assigns the Id.
        var isNew = exam.Id == 0;
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            if (isNew)
            {
                db.Exams.Add(exam);
            }
            else
            {
                db.Exams.Update(exam);
            }

            // The exam is written first. The synchronizer then runs on the same context for the
            // candidate the exam now names.
            await db.SaveChangesAsync();
            await CandidateProgressSynchronizer.SynchronizeAsync(db, exam.StudentId);
            // The former candidate is recomputed only when the candidate actually changed.
            if (previousStudentId is int previous && previous != exam.StudentId)
            {
                await CandidateProgressSynchronizer.SynchronizeAsync(db, previous);
            }
        }

        // Recorded through the factory after the editing context is disposed. The detail keeps the
        // status and result as "Status / Result".
        await AuditLogService.RecordAsync(_dbContextFactory, isNew ? "exam_created" : "exam_updated", "exams",
            $"{editor.SummaryCandidateName} · {ExamTypeCatalog.Label(Language, exam.Type)} · {exam.ScheduledAt:dd/MM/yyyy HH:mm}",
            exam.Id, $"{exam.Status} / {exam.Result}");
        await LoadAsync();
        // Reselects the saved row. This stays null when the current filters hide it.
        SelectedExam = Exams.FirstOrDefault(item => item.Id == exam.Id);
        StatusMessage = Language["Save"];
    }

    /// <summary>
    /// Archived candidates are not offered, except the one the exam already names.
    /// </summary>
    private async Task<List<ExamStudentOption>> LoadStudentOptionsAsync(int? studentId)
    {
        await using var db = _dbContextFactory.CreateDbContext();
        return await db.Students.AsNoTracking()
            .Where(student => student.Status != "Archive" || student.Id == studentId)
            .OrderBy(student => student.FullName)
            .Select(student => new ExamStudentOption(student.Id, student.FullName, student.RegistrationNumber, student.LicenseCategory))
            .ToListAsync();
    }

    /// <summary>
    /// Requires a stored exam (Id &gt; 0); the same rule applies to printing.
    /// </summary>
    private bool CanDelete() => SelectedExam?.Id > 0 && !IsBusy && AppPermissionService.CanDeleteRecords;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private Task DeleteAsync() => SelectedExam is null ? Task.CompletedTask : DeleteManyAsync([SelectedExam]);

    /// <summary>
    /// Deletes the given exams after one confirmation; each candidate's progress is then computed
    /// without them.
    /// </summary>
    public async Task DeleteManyAsync(IReadOnlyList<ExamListItem> items)
    {
        // The right is checked here as well, because callers of this public method bypass the
        // command's CanExecute.
        if (items.Count == 0 || !AppPermissionService.CanDeleteRecords)
        {
            return;
        }

        var message = items.Count == 1
            ? string.Format(Language["DeleteRecordConfirm"], items[0].StudentName)
            : string.Format(Language["ContextSelectionSummary"], items.Count);
        if (PribeVoMessageBox.Show(message, Language["Delete"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        var ids = items.Select(item => item.Id).ToArray();
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            // Ids whose rows are already gone are simply not found and not removed.
            var rows = await db.Exams.Where(exam => ids.Contains(exam.Id)).ToListAsync();
            db.Exams.RemoveRange(rows);
            // Each candidate is synchronized once. With saveChanges off and the deleted ids
            // excluded, the removals and the recomputed progress are written together by the
            // single SaveChanges below.
            foreach (var studentId in rows.Select(exam => exam.StudentId).Distinct())
            {
                await CandidateProgressSynchronizer.SynchronizeAsync(db, studentId, saveChanges: false, excludedExamIds: ids);
            }

            await db.SaveChangesAsync();
        }

        // Audit entries come from the list items, so every requested item is logged, even one
        // whose row was already gone.
        foreach (var item in items)
        {
            await AuditLogService.RecordAsync(_dbContextFactory, "exam_deleted", "exams",
                $"{item.StudentName} · {ExamTypeCatalog.Label(Language, item.Type)} · {item.ScheduledAt:dd/MM/yyyy HH:mm}", item.Id);
        }

        SelectedExam = null;
        await LoadAsync();
        StatusMessage = Language["Delete"];
    }

    private bool CanPrint() => SelectedExam?.Id > 0 && !IsBusy && AppPermissionService.CanExportRecords;

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintConvocationAsync()
    {
        if (SelectedExam is null || PrintConvocationCallback is null)
        {
            return;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        // The exam and candidate are read again from the database rather than taken from the list
        // row. If either was deleted meanwhile, nothing is printed and no message is shown.
        var exam = await db.Exams.AsNoTracking().SingleOrDefaultAsync(item => item.Id == SelectedExam.Id);
        var student = exam is null ? null : await db.Students.AsNoTracking().SingleOrDefaultAsync(item => item.Id == exam.StudentId);
        if (exam is null || student is null)
        {
            return;
        }

        // A failing callback is reported in the status line instead of propagating.
        try
        {
            await PrintConvocationCallback(exam, student);
            StatusMessage = Language["PrintDone"];
        }
        catch (Exception ex)
        {
            StatusMessage = $"{Language["PrintError"]}: {ex.Message}";
        }
    }

    private void RefreshTypeFilterOptions()
    {
        // The same collection instance is cleared and refilled, so existing bindings to it stay
        // valid.
        TypeFilterOptions.Clear();
        foreach (var option in ExamTypeCatalog.AllFilterOptions(Language))
        {
            TypeFilterOptions.Add(option);
        }

        // Raised again so a bound selector picks the same value from the rebuilt list.
        OnPropertyChanged(nameof(TypeFilter));
    }
}
