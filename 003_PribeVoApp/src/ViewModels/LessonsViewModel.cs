/*
 * Lists lessons with their candidate, instructor and vehicle resolved through left joins, filtered
 * by a search text and ordered by start, newest first. Creating and editing both fill the editor's
 * choice lists from the database and attach the overlap check as the editor's schedule validator.
 * They then show the dialog the view supplies, validate again, save, write an audit entry and
 * reload with the saved lesson selected. Deletion handles one or several lessons after a single
 * confirmation. A version counter lets only the latest load publish its rows and clear the busy
 * state.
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

/// <summary>
/// Lessons module: the planning list with its names resolved, and the create, edit and delete
/// actions. Every save passes the editor's own checks (future start, duration, vehicle) and then
/// the conflict check against the other planned lessons of the same candidate, instructor and
/// vehicle.
/// </summary>
public sealed partial class LessonsViewModel : ObservableObject
{
    /// <summary>
    /// A new context is opened for each query or write and disposed at its end.
    /// </summary>
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Incremented by each LoadAsync; only the load holding the latest number replaces Lessons.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Replaced wholesale by each load, so OnLessonsChanged raises HasLessons.
    /// </summary>
    [ObservableProperty] private ObservableCollection<LessonListItem> lessons = [];
    [ObservableProperty] private LessonListItem? selectedLesson;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;

    public LessonsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        Language = language;
    }

    public ILanguageService Language { get; }
    public bool HasLessons => Lessons.Count > 0;
    public Func<LessonEditViewModel, Task<bool>>? EditDialogHost { get; set; }

    /// <summary>
    /// HasLessons is computed, so it must be raised whenever the collection is replaced.
    /// </summary>
    partial void OnLessonsChanged(ObservableCollection<LessonListItem> value) => OnPropertyChanged(nameof(HasLessons));

    /// <summary>
    /// CanEdit and CanDelete both depend on the selection, so both commands re-evaluate here.
    /// </summary>
    partial void OnSelectedLessonChanged(LessonListItem? value)
    {
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every keystroke starts a reload; earlier loads still in flight are discarded by the version
    /// check.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    public async Task ResetFiltersAndLoadAsync()
    {
        // An unchanged empty text raises nothing, so the reload is explicit.
        SearchText = string.Empty;
        await LoadAsync();
    }

    /// <summary>
    /// Newest start first; the search matches the candidate, the instructor, the vehicle plate,
    /// the type and the status.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // The number is taken before the first await, so a later call always holds a higher value.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // Each join uses "into ... DefaultIfEmpty" as a left join. A lesson whose candidate,
            // instructor or vehicle row is missing is still listed, with empty text in place of
            // the name.
            var query =
                from lesson in db.Lessons.AsNoTracking()
                join student in db.Students.AsNoTracking() on lesson.StudentId equals student.Id into students
                from student in students.DefaultIfEmpty()
                join instructor in db.Instructors.AsNoTracking() on lesson.InstructorId equals instructor.Id into instructors
                from instructor in instructors.DefaultIfEmpty()
                join vehicle in db.Vehicles.AsNoTracking() on lesson.VehicleId equals (int?)vehicle.Id into vehicles
                from vehicle in vehicles.DefaultIfEmpty()
                select new
                {
                    // Names are projected as plain strings so that the search below can filter on
                    // them in the query.
                    Lesson = lesson,
                    StudentName = student == null ? string.Empty : student.FullName,
                    InstructorName = instructor == null ? string.Empty : instructor.FullName,
                    Plate = vehicle == null ? string.Empty : vehicle.PlateNumber,
                    Brand = vehicle == null ? string.Empty : vehicle.Brand,
                    Model = vehicle == null ? string.Empty : vehicle.Model
                };

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Trimmed and wrapped in wildcards for a contains match. For example, "  12 "
                // becomes "%12%".
                var pattern = $"%{SearchText.Trim()}%";
                query = query.Where(row =>
                    EF.Functions.Like(row.StudentName, pattern) ||
                    EF.Functions.Like(row.InstructorName, pattern) ||
                    EF.Functions.Like(row.Plate, pattern) ||
                    EF.Functions.Like(row.Lesson.LessonType, pattern) ||
                    EF.Functions.Like(row.Lesson.Status, pattern));
            }

            // Only the start orders the rows; lessons with the same start have no further
            // ordering.
            var rows = await query.OrderByDescending(row => row.Lesson.StartsAt).ToListAsync();
            // A newer load has started since this one began; its results take precedence.
            if (version != _loadVersion) return;
            // The vehicle label is built in memory because VehicleLabel is a C# method.
            Lessons = new ObservableCollection<LessonListItem>(rows.Select(row => new LessonListItem
            {
                Lesson = row.Lesson,
                StudentName = row.StudentName,
                InstructorName = row.InstructorName,
                VehicleLabel = VehicleLabel(row.Plate, row.Brand, row.Model)
            }));
            // Counts the loaded rows and lower-cases the localized module name for the status
            // line.
            StatusMessage = $"{Lessons.Count} {Language["Lessons"].ToLowerInvariant()}";
        }
        finally
        {
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    [RelayCommand]
    private Task NewAsync() => NewCoreAsync(null);

    /// <summary>
    /// Opens a new lesson with the candidate already chosen (from the candidate's profile).
    /// </summary>
    public Task NewForStudentAsync(int studentId) => NewCoreAsync(studentId);

    private async Task NewCoreAsync(int? studentId)
    {
        // New lessons need only the general edit right.
        if (!AppPermissionService.CanEdit)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        var editor = new LessonEditViewModel(Language);
        // The given candidate Id is passed so that the candidate stays in the list even if
        // archived.
        await FillLookupsAsync(editor, studentId);
        if (studentId is int id)
        {
            // Set after the lookups are filled so the choice exists when the editor selects it.
            editor.StudentId = id;
        }

        await EditAndSaveAsync(editor);
    }

    /// <summary>
    /// Requires a selection, no operation in progress and the edit right.
    /// </summary>
    private bool CanEdit() => SelectedLesson is not null && !IsBusy && AppPermissionService.CanEdit;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedLesson is null)
        {
            return;
        }

        // Empty choice lists are passed here; FillLookupsAsync fills them next, using the lesson's
        // own Ids so that its current people and vehicle stay offered.
        var editor = LessonEditViewModel.FromEntity(SelectedLesson.Lesson, Language, [], [], []);
        await FillLookupsAsync(editor, editor.StudentId);
        await EditAndSaveAsync(editor);
    }

    private async Task EditAndSaveAsync(LessonEditViewModel editor)
    {
        // The editor calls this validator to check for overlaps, both during the dialog and in
        // ValidateAsync below.
        editor.ScheduleValidationProvider = FindScheduleConflictAsync;
        // The checks run again after the dialog, so nothing reaches the database unchecked.
        if (EditDialogHost is null || !await EditDialogHost(editor))
        {
            return;
        }

        // A non-null result is the refusal text; it is shown and nothing is written.
        if (await editor.ValidateAsync() is { } refusal)
        {
            StatusMessage = refusal;
            return;
        }

        var lesson = editor.ToEntity();
        // An Id of 0 marks a new lesson. Add lets the database assign the Id that the audit entry
        // and reselection use.
        var isNew = lesson.Id == 0;
        // The block disposes the context before the audit entry and the reload open their own
        // contexts.
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            if (isNew)
            {
                db.Lessons.Add(lesson);
            }
            else
            {
                db.Lessons.Update(lesson);
            }

            await db.SaveChangesAsync();
        }

        // The summary pairs the candidate name with the start in day/month/year hour:minute form;
        // the status is stored as detail.
        await AuditLogService.RecordAsync(_dbContextFactory, isNew ? "lesson_created" : "lesson_updated", "lessons",
            $"{editor.SummaryCandidateName} · {lesson.StartsAt:dd/MM/yyyy HH:mm}", lesson.Id, lesson.Status);
        await LoadAsync();
        // The reload replaced the items, so the saved lesson is reselected by Id.
        SelectedLesson = Lessons.FirstOrDefault(item => item.Id == lesson.Id);
        // Set after the reload because LoadAsync writes the row count into StatusMessage.
        StatusMessage = Language["Save"];
    }

    /// <summary>
    /// A planned lesson may not overlap another planned lesson of the same candidate, instructor
    /// or vehicle; the end is the start plus the duration, and touching ends do not overlap.
    /// Lessons that are not planned never conflict.
    /// </summary>
    private async Task<string?> FindScheduleConflictAsync(LessonEditViewModel editor)
    {
        var lesson = editor.ToEntity();
        if (!PlanningStatusPolicy.IsLessonPlanned(lesson.Status))
        {
            return null;
        }

        // For example, a start at 10:00 with 90 minutes ends at 11:30.
        var endsAt = lesson.StartsAt.AddMinutes(lesson.DurationMinutes);
        await using var db = _dbContextFactory.CreateDbContext();
        // The query keeps other lessons that start before this end and share the candidate or the
        // instructor, or share the vehicle when this lesson has one. The Id test excludes the
        // lesson itself; a new lesson has Id 0.
        var overlapping = await db.Lessons.AsNoTracking()
            .Where(other => other.Id != lesson.Id && other.StartsAt < endsAt &&
                            (other.StudentId == lesson.StudentId || other.InstructorId == lesson.InstructorId ||
                             (lesson.VehicleId != null && other.VehicleId == lesson.VehicleId)))
            .ToListAsync();
        // Planned status and the other end are checked in memory. For this 10:00–11:30 lesson,
        // another ending exactly at 10:00 does not conflict, and one starting at 11:30 was already
        // excluded by the query.
        var conflict = overlapping.FirstOrDefault(other =>
            PlanningStatusPolicy.IsLessonPlanned(other.Status) &&
            other.StartsAt.AddMinutes(other.DurationMinutes) > lesson.StartsAt);
        // When a lesson clashes on several counts, the instructor message takes precedence, then
        // the candidate message, then the vehicle message.
        return conflict is null ? null
            : conflict.InstructorId == lesson.InstructorId ? Language["ScheduleInstructorConflict"]
            : conflict.StudentId == lesson.StudentId ? Language["ScheduleCandidateConflict"]
            : Language["ScheduleVehicleConflict"];
    }

    /// <summary>
    /// Archived candidates, inactive instructors and unavailable vehicles are not offered, except
    /// the ones the lesson already names.
    /// </summary>
    private async Task FillLookupsAsync(LessonEditViewModel editor, int? studentId)
    {
        await using var db = _dbContextFactory.CreateDbContext();
        // Candidates are shown as "registration - name". With a null Id only non-archived
        // candidates match, because the Id comparison is then never true.
        var students = await db.Students.AsNoTracking()
            .Where(student => student.Status != "Archive" || student.Id == studentId)
            .OrderBy(student => student.FullName)
            .Select(student => new LookupOption(student.Id, student.RegistrationNumber + " - " + student.FullName))
            .ToListAsync();
        // The editor's current instructor is kept even when inactive; a new lesson has none, so
        // only active instructors are listed.
        var instructors = await db.Instructors.AsNoTracking()
            .Where(instructor => instructor.IsActive || instructor.Id == editor.InstructorId)
            .OrderBy(instructor => instructor.FullName)
            .Select(instructor => new LookupOption(instructor.Id, instructor.FullName))
            .ToListAsync();
        // Only plate, brand and model are projected; the label is built in memory by VehicleLabel.
        var vehicles = await db.Vehicles.AsNoTracking()
            .Where(vehicle => vehicle.IsAvailable || vehicle.Id == editor.VehicleId)
            .OrderBy(vehicle => vehicle.PlateNumber)
            .Select(vehicle => new { vehicle.Id, vehicle.PlateNumber, vehicle.Brand, vehicle.Model })
            .ToListAsync();
        editor.WithLookups(students, instructors,
            vehicles.Select(vehicle => new LookupOption(vehicle.Id, VehicleLabel(vehicle.PlateNumber, vehicle.Brand, vehicle.Model))));
    }

    /// <summary>
    /// A null selection makes the comparison false, and an unsaved Id of 0 also disables the
    /// command.
    /// </summary>
    private bool CanDelete() => SelectedLesson?.Id > 0 && !IsBusy && AppPermissionService.CanDeleteRecords;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private Task DeleteAsync() => SelectedLesson is null ? Task.CompletedTask : DeleteManyAsync([SelectedLesson]);

    /// <summary>
    /// Deletes the given lessons after one confirmation.
    /// </summary>
    public async Task DeleteManyAsync(IReadOnlyList<LessonListItem> items)
    {
        // An empty list or a missing delete right returns without asking.
        if (items.Count == 0 || !AppPermissionService.CanDeleteRecords)
        {
            return;
        }

        // One lesson is named by its candidate; several are summarised by their count.
        var message = items.Count == 1
            ? string.Format(Language["DeleteRecordConfirm"], items[0].StudentName)
            : string.Format(Language["ContextSelectionSummary"], items.Count);
        // Anything other than OK leaves every lesson in place.
        if (PribeVoMessageBox.Show(message, Language["Delete"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        var ids = items.Select(item => item.Id).ToArray();
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            // One query loads all the chosen rows; an Id that no longer exists is simply not found
            // and not removed.
            db.Lessons.RemoveRange(await db.Lessons.Where(lesson => ids.Contains(lesson.Id)).ToListAsync());
            await db.SaveChangesAsync();
        }

        // Audit entries are written one per item, only after the deletion has been saved.
        foreach (var item in items)
        {
            await AuditLogService.RecordAsync(_dbContextFactory, "lesson_deleted", "lessons",
                $"{item.StudentName} · {item.StartsAt:dd/MM/yyyy HH:mm}", item.Id);
        }

        // The selection is cleared first so that the reload does not look for a deleted item.
        SelectedLesson = null;
        await LoadAsync();
        // Set after the reload, which would otherwise overwrite it with the row count.
        StatusMessage = Language["Delete"];
    }

    /// <summary>
    /// "PLATE - Brand Model", the "reference - name" shape the lesson editor splits; no vehicle
    /// gives an empty label.
    /// </summary>
    private static string VehicleLabel(string plate, string brand, string model)
        => string.IsNullOrWhiteSpace(plate) ? string.Empty : $"{plate} - {$"{brand} {model}".Trim()}";
}
