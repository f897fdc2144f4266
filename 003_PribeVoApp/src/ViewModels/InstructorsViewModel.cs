/*
 * Backs an admin-only instructor list screen. Each load, save and delete opens its own short-lived
 * database context, and loaded rows are published as a fresh collection that the pager pages
 * through. New and edited records go through a dialog supplied by the view. Deletes either remove
 * an instructor or only deactivate it when lessons point to it, and every change is written to the
 * audit log. Each read path first checks for admin rights and wipes what is shown if they are
 * missing, and a version counter keeps a slow, older search from overwriting a newer one.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

using System.Windows;

namespace PribeVo.App.ViewModels;

public sealed partial class PermitCategorySelection : ObservableObject
{
    public PermitCategorySelection(string code, bool isSelected)
    {
        Code = code;
        IsSelected = isSelected;
    }

    /// <summary>
    /// Label simply echoes Code, so the shown text and the stored value are the same string.
    /// </summary>
    public string Code { get; }
    public string Label => Code;

    [ObservableProperty]
    private bool isSelected;
}

public sealed partial class InstructorsViewModel : ObservableObject, IWorkspacePagedViewModel
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Bumped at the start of every LoadAsync query; only the load whose number still matches when
    /// its query returns may publish results.
    /// </summary>
    private int _loadVersion;

    public WorkspacePager<Instructor> Pager { get; } = new();
    [ObservableProperty] private ObservableCollection<Instructor> instructors = new();
    [ObservableProperty] private Instructor? selectedInstructor;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private int activeCount;
    [ObservableProperty] private int inactiveCount;
    [ObservableProperty] private int categoryCoverageCount;

    public InstructorsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;

        // A culture change clears the search, which reloads through OnSearchTextChanged only if
        // the text was not already empty, then re-renders the status text in the new language or
        // wipes the data for non-admins.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
                return;

            SearchText = string.Empty;

            if (!AppPermissionService.IsAdmin)
            {
                ClearSensitiveData();
                return;
            }

            StatusMessage = string.Format(Language["InstructorsCount"], Instructors.Count);
        };
    }

    public ILanguageService Language => _language;
    public bool HasInstructors => Instructors.Count > 0;
    /// <summary>
    /// Set by the view; it shows the dialog and returns true when the user saves. While it is null,
    /// NewAsync saves nothing and EditAsync returns at once.
    /// </summary>
    public Func<InstructorEditViewModel, Task<bool>>? EditDialogHost { get; set; }

    partial void OnInstructorsChanged(ObservableCollection<Instructor> value)
    {
        // LoadAsync always replaces the whole collection rather than mutating it, so the pager is
        // re-sourced on every reload. HasInstructors is raised here because it reads Instructors.
        Pager.SetSource(value);
        OnPropertyChanged(nameof(HasInstructors));
    }

    public void SetPageSize(int value) => Pager.SetPageSize(value);

    partial void OnSelectedInstructorChanged(Instructor? value)
    {
        // CanEdit and CanDelete both read SelectedInstructor, so the buttons must re-query them
        // when the selection moves.
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every change to the text starts a load that is not awaited; overlapping loads are settled by
    /// _loadVersion.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Checked again after the query, because the admin state can change while it awaits.
        if (!EnsureCanRead())
            return;

        IsBusy = true;

        try
        {
            await using var db = _dbContextFactory.CreateDbContext();

            var loadVersion = ++_loadVersion;
            var query = db.Instructors.AsNoTracking();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // For example, " ana " becomes "%ana%", which matches the text anywhere in any of
                // the five columns.
                var searchPattern = "%" + SearchText.Trim() + "%";

                query = query.Where(instructor =>
                    EF.Functions.Like(instructor.FullName, searchPattern)
                    || EF.Functions.Like(instructor.Phone, searchPattern)
                    || EF.Functions.Like(instructor.Wilaya, searchPattern)
                    || EF.Functions.Like(instructor.Commune, searchPattern)
                    || EF.Functions.Like(instructor.LicenseCategories, searchPattern));
            }

            // Descending on a bool puts active instructors (true) first, each group sorted by
            // name.
            var loadedInstructors = await query
                .OrderByDescending(instructor => instructor.IsActive)
                .ThenBy(instructor => instructor.FullName)
                .ToListAsync();

            if (!EnsureCanRead())
                return;

            // A newer load has started since this query began; its results take precedence.
            if (loadVersion != _loadVersion)
                return;

            Instructors = new ObservableCollection<Instructor>(loadedInstructors);
            ActiveCount = loadedInstructors.Count(item => item.IsActive);
            InactiveCount = loadedInstructors.Count - ActiveCount;
            // Counts distinct category codes across all rows. For example, "B, C" and "c,D" give
            // B, C and D, which is 3, since entries are trimmed, blanks dropped and case ignored.
            CategoryCoverageCount = loadedInstructors
                .SelectMany(item => item.LicenseCategories.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            StatusMessage = string.Format(Language["InstructorsCount"], loadedInstructors.Count);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        // Creating needs both the edit right and admin rights, the same pair that CanEdit demands
        // for editing.
        if (!AppPermissionService.CanEdit || !AppPermissionService.IsAdmin)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        var vm = new InstructorEditViewModel(_language);
        vm.Wilaya = string.Empty;
        vm.LicenseCategories = string.Empty;
        vm.HireDate = AlgeriaBusinessTime.Today;
        vm.IsActive = true;
        
        // With no dialog host, the && short-circuits and saved is false.
        var saved = EditDialogHost != null && await EditDialogHost(vm);
        if (!saved || !vm.IsValid)
            return;

        await SaveEntityAsync(vm.ToEntity());
    }

    private bool CanEdit() => SelectedInstructor != null && !IsBusy && AppPermissionService.CanEdit && AppPermissionService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedInstructor == null || EditDialogHost == null)
            return;

        var vm = InstructorEditViewModel.FromEntity(SelectedInstructor, _language);
        var saved = await EditDialogHost(vm);

        if (!saved || !vm.IsValid)
            return;

        await SaveEntityAsync(vm.ToEntity());
    }

    private async Task SaveEntityAsync(Instructor instructor)
    {
        if (!AppPermissionService.CanEdit || !EnsureCanRead())
            return;

        IsBusy = true;
        // Captured up front so the audit entry can still tell a create from an update once saving
        // has given the new row its Id.
        var isNew = instructor.Id == 0;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();

            if (instructor.Id == 0)
            {
                db.Instructors.Add(instructor);
            }
            else
            {
                // Update attaches the detached entity built by the dialog and marks it modified,
                // so the row with that Id is overwritten.
                db.Instructors.Update(instructor);
            }

            await db.SaveChangesAsync();

            // Recorded after SaveChangesAsync so the logged Id is the stored one.
            await AuditLogService.RecordAsync(_dbContextFactory, isNew ? "instructor_created" : "instructor_updated", "instructors", instructor.FullName, instructor.Id, instructor.LicenseCategories);
            StatusMessage = Language["Save"];

            await LoadAsync();
            // Reselects the saved row by Id, falling back to an identical full name.
            SelectedInstructor = Instructors.FirstOrDefault(item => item.Id == instructor.Id || item.FullName == instructor.FullName);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDelete() => SelectedInstructor?.Id > 0 && !IsBusy && AppPermissionService.CanDeleteRecords && AppPermissionService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        // Repeats the CanDelete rules, since the command can be executed without the button's
        // check.
        if (SelectedInstructor == null || SelectedInstructor.Id == 0 || !AppPermissionService.CanDeleteRecords || !EnsureCanRead())
            return;

        var confirmation = PribeVoMessageBox.Show(string.Format(Language["DeleteRecordConfirm"], SelectedInstructor.FullName), Language["Delete"], MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.OK)
            return;

        // Checked again because the modal confirmation may have stayed open while permissions
        // changed.
        if (!AppPermissionService.CanDeleteRecords || !EnsureCanRead())
            return;

        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // Fetches a tracked copy by Id; SingleAsync throws if the row is gone.
            var instructor = await db.Instructors.SingleAsync(item => item.Id == SelectedInstructor.Id);
            var hasHistory = await db.Lessons.AnyAsync(item => item.InstructorId == instructor.Id);

            // Instructors with lessons are only deactivated, so those lessons keep a valid
            // instructor.
            if (hasHistory)
            {
                instructor.IsActive = false;
            }
            else
            {
                db.Instructors.Remove(instructor);
            }

            await db.SaveChangesAsync();

            // SelectedInstructor is read here before it is cleared two lines below.
            await AuditLogService.RecordAsync(_dbContextFactory, hasHistory ? "instructor_deactivated" : "instructor_deleted", "instructors", SelectedInstructor.FullName, SelectedInstructor.Id, hasHistory ? "Historical lessons were preserved." : string.Empty);

            SelectedInstructor = null;
            StatusMessage = Language["Delete"];
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The bulk form of Delete: one confirmation, then each instructor is deleted, or only
    /// deactivated when lessons refer to it.
    /// </summary>
    public async Task DeleteManyAsync(IReadOnlyList<Instructor> items)
    {
        if (items.Count == 0 || !AppPermissionService.CanDeleteRecords || !EnsureCanRead()
            || PribeVoMessageBox.Show(string.Format(Language["ContextSelectionSummary"], items.Count), Language["Delete"],
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // The Id array is used in Contains, which the provider turns into an IN list in SQL.
        var ids = items.Select(item => item.Id).ToArray();
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            // One query finds which of the chosen instructors have any lessons, deciding
            // deactivate versus remove for each.
            var referenced = await db.Lessons.Where(item => ids.Contains(item.InstructorId)).Select(item => item.InstructorId).Distinct().ToListAsync();
            foreach (var instructor in await db.Instructors.Where(item => ids.Contains(item.Id)).ToListAsync())
            {
                if (referenced.Contains(instructor.Id))
                    instructor.IsActive = false;
                else
                    db.Instructors.Remove(instructor);
            }

            await db.SaveChangesAsync();
            // The audit action for each passed item is chosen from the same referenced list used
            // for the database change.
            foreach (var item in items)
                await AuditLogService.RecordAsync(_dbContextFactory, referenced.Contains(item.Id) ? "instructor_deactivated" : "instructor_deleted", "instructors", item.FullName, item.Id);
        }

        // Reset and reload run after the context block has been disposed.
        SelectedInstructor = null;
        StatusMessage = Language["Delete"];
        await LoadAsync();
    }

    /// <summary>
    /// Gate for every read path: admins pass, and anyone else gets the view wiped and false.
    /// </summary>
    private bool EnsureCanRead()
    {
        if (AppPermissionService.IsAdmin)
            return true;

        ClearSensitiveData();
        return false;
    }

    private void ClearSensitiveData()
    {
        SelectedInstructor = null;
        // Replacing Instructors fires OnInstructorsChanged, so the pager is emptied as well.
        Instructors = new ObservableCollection<Instructor>();
        ActiveCount = 0;
        InactiveCount = 0;
        CategoryCoverageCount = 0;
        StatusMessage = Language["PermissionDenied"];
    }
}
