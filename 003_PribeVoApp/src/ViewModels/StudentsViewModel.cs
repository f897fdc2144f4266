/*
 * Backs a WPF student list: it loads students from the database with text, status, category and
 * wilaya filters, pages the results, and opens edit dialogs to create, update or archive
 * candidates. Every query and save uses a fresh context from the factory. Filter and page setters
 * trigger reloads or re-paging through the generated change hooks, and a load-version counter lets
 * the newest load win. Financial fields are hidden or left untouched unless the current user may
 * manage payments. Saves can carry a phone document batch, whose receipt is written in the same
 * transaction as the student.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Data.Mobile;

namespace PribeVo.App.ViewModels;

public sealed partial class StudentsViewModel : ObservableObject
{
    /// <summary>
    /// Sentinel filter value meaning "no filter". The filter checks in LoadAsync compare against
    /// it, so it must not equal any real status, category or wilaya.
    /// </summary>
    private const string AllFilterValue = "__all";
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Incremented by each LoadAsync call. A load only publishes results and clears IsBusy when its
    /// captured number still equals this field.
    /// </summary>
    private int _loadVersion;

    public StudentsViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        RefreshFilterOptions();
        // On a culture change, the option labels are rebuilt and the filters reset. The status
        // text and page summary are also regenerated, because both embed localized strings.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture)) return;
            RefreshFilterOptions();
            SearchText = string.Empty;
            SelectedCategoryFilter = AllFilterValue;
            SelectedStatusFilter = AllFilterValue;
            SelectedWilayaFilter = AllFilterValue;
            StatusMessage = $"{Students.Count} {Language["Students"].ToLowerInvariant()}";
            UpdatePagination();
        };
    }

    [ObservableProperty]
    private ObservableCollection<Student> students = [];

    public ILanguageService Language => _language;
    public bool HasStudents => Students.Count > 0;

    [ObservableProperty]
    private ObservableCollection<Student> visibleStudents = [];

    [ObservableProperty]
    private ObservableCollection<CandidatePageOption> pageOptions = [];

    [ObservableProperty]
    private int currentPage = 1;

    [ObservableProperty]
    private int pageSize = 19;

    /// <summary>
    /// Rounds up so a partial last page counts. For example, 45 students at 19 per page gives
    /// ceil(2.37) = 3 pages.
    /// </summary>
    public int TotalPages => Students.Count == 0
        ? 0
        : (int)Math.Ceiling(Students.Count / (double)PageSize);

    /// <summary>
    /// First row number on the current page, 1-based. With 45 students and 19 per page, page 2
    /// starts at 20.
    /// </summary>
    public int PageStart => Students.Count == 0 ? 0 : ((CurrentPage - 1) * PageSize) + 1;

    /// <summary>
    /// Last row number on the current page, capped at the student count. With 45 students and 19
    /// per page, page 2 ends at 38 and page 3 at min(57, 45) = 45.
    /// </summary>
    public int PageEnd => Students.Count == 0
        ? 0
        : Math.Min(CurrentPage * PageSize, Students.Count);

    public string PageSummary => string.Format(_language["CandidatePageSummary"], PageStart, PageEnd, Students.Count);

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private string selectedStatusFilter = AllFilterValue;

    [ObservableProperty]
    private string selectedCategoryFilter = AllFilterValue;

    [ObservableProperty]
    private string selectedWilayaFilter = AllFilterValue;

    [ObservableProperty]
    private Student? selectedStudent;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public ObservableCollection<ChoiceOption> CategoryFilterOptions { get; } = [];
    public ObservableCollection<ChoiceOption> StatusFilterOptions { get; } = [];
    public ObservableCollection<ChoiceOption> WilayaFilterOptions { get; } = [];
    /// <summary>
    /// Set by the view. It shows the edit dialog and returns true when the user confirms. While it
    /// is null, the dialog-driven commands do nothing.
    /// </summary>
    public Func<StudentEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    public Func<IEnumerable<PermitType>>? PermitTypeProvider { get; set; }
    public Func<Student, Task>? PrintStudentFileCallback { get; set; }
    public Func<Student, Task>? PrintAttestationCallback { get; set; }
    /// <summary>
    /// Raised after a save or archive actually changed data. It is not raised when a document batch
    /// had already been applied.
    /// </summary>
    public event EventHandler? StudentsChanged;

    /// <summary>
    /// The filter setters only start a load when their value changes, so resetting filters that are
    /// already at defaults would load nothing. The explicit LoadAsync covers that case, and the
    /// version counter keeps only the last of any overlapping loads.
    /// </summary>
    [RelayCommand]
    public async Task ResetFiltersAndLoadAsync()
    {
        SearchText = string.Empty;
        SelectedCategoryFilter = AllFilterValue;
        SelectedStatusFilter = AllFilterValue;
        SelectedWilayaFilter = AllFilterValue;
        await LoadAsync();
    }

    public void SetPageSize(int value)
    {
        // Zero or negative sizes become 1. Setting PageSize re-pages through OnPageSizeChanged,
        // and the reset to page 1 re-pages again.
        var normalized = Math.Max(1, value);
        if (normalized == PageSize) return;
        PageSize = normalized;
        CurrentPage = 1;
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private void PreviousPage()
    {
        if (CurrentPage > 1) CurrentPage--;
    }

    private bool CanGoToPreviousPage() => CurrentPage > 1;

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private void NextPage()
    {
        if (CurrentPage < TotalPages) CurrentPage++;
    }

    private bool CanGoToNextPage() => CurrentPage < TotalPages;

    [RelayCommand]
    private void SelectPage(int page)
    {
        // Out-of-range requests are ignored rather than clamped.
        if (page >= 1 && page <= TotalPages) CurrentPage = page;
    }

    private void UpdatePagination()
    {
        var total = TotalPages;
        // Keeps CurrentPage within 1..TotalPages. With no students, it falls back to 1 so the Skip
        // offset never goes negative.
        var normalizedPage = total == 0 ? 1 : Math.Clamp(CurrentPage, 1, total);
        if (normalizedPage != CurrentPage)
        {
            // Setting CurrentPage re-enters this method through OnCurrentPageChanged, which does
            // the rest of the work with the corrected page. Returning here avoids building the
            // page twice.
            CurrentPage = normalizedPage;
            return;
        }

        VisibleStudents = new ObservableCollection<Student>(Students
            .Skip((normalizedPage - 1) * PageSize)
            .Take(PageSize));

        if (total == 0)
        {
            PageOptions = [];
        }
        else
        {
            // Shows a window of at most five page buttons, centred on the current page where
            // possible.
            var visiblePages = Math.Min(5, total);
            // For example, with 10 pages: page 7 gives start clamp(5, 1, 6) = 5, so pages 5 to 9.
            // Page 10 gives clamp(8, 1, 6) = 6, so pages 6 to 10. Page 1 gives clamp(-1, 1, 6) =
            // 1.
            var start = Math.Clamp(normalizedPage - visiblePages / 2, 1, total - visiblePages + 1);
            PageOptions = new ObservableCollection<CandidatePageOption>(Enumerable.Range(start, visiblePages)
                .Select(page => new CandidatePageOption(page, page == normalizedPage)));
        }

        // These are computed properties with no backing field, so their change must be raised by
        // hand. The command CanExecute states depend on CurrentPage and TotalPages in the same
        // way.
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageStart));
        OnPropertyChanged(nameof(PageEnd));
        OnPropertyChanged(nameof(PageSummary));
        PreviousPageCommand.NotifyCanExecuteChanged();
        FirstPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Captures this call's number. Any later call makes it stale, so its results are
        // discarded.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var canSeeFinanceForFilter = AppPermissionService.CanManagePayments;
            // The finance permission is read once here, to shape the query, and checked again
            // after the awaits below.
            var query = StudentFinancialReadScope.WithFinancialScope(db.Students.AsNoTracking(), canSeeFinanceForFilter);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The trimmed text becomes a contains-pattern for SQL LIKE, matched against any of
                // ten text columns. For example, "ali" becomes "%ali%".
                var pattern = $"%{SearchText.Trim()}%";
                query = query.Where(student =>
                    EF.Functions.Like(student.FullName, pattern) ||
                    EF.Functions.Like(student.RegistrationNumber, pattern) ||
                    EF.Functions.Like(student.Phone, pattern) ||
                    EF.Functions.Like(student.NationalIdNumber, pattern) ||
                    EF.Functions.Like(student.Wilaya, pattern) ||
                    EF.Functions.Like(student.Commune, pattern) ||
                    EF.Functions.Like(student.LicenseCategory, pattern) ||
                    EF.Functions.Like(student.Status, pattern) ||
                    EF.Functions.Like(student.CodeStatus, pattern) ||
                    EF.Functions.Like(student.DrivingStatus, pattern));
            }

            // With no specific status chosen, archived students are excluded. They appear only
            // when "Archive" is picked as the status filter.
            if (!string.IsNullOrWhiteSpace(SelectedStatusFilter) && SelectedStatusFilter != AllFilterValue)
                query = query.Where(student => student.Status == SelectedStatusFilter);
            else
                query = query.Where(student => student.Status != "Archive");

            if (!string.IsNullOrWhiteSpace(SelectedCategoryFilter) && SelectedCategoryFilter != AllFilterValue)
                query = query.Where(student => student.LicenseCategory == SelectedCategoryFilter);

            if (!string.IsNullOrWhiteSpace(SelectedWilayaFilter) && SelectedWilayaFilter != AllFilterValue)
                query = query.Where(student => student.Wilaya == SelectedWilayaFilter);

            // Newest registrations come first, and ties are sorted by name.
            var results = await query
                .OrderByDescending(student => student.RegistrationDate)
                .ThenBy(student => student.FullName)
                .ToListAsync();

            // Hour requirements per permit category are loaded in the same context and joined in
            // memory onto each student below.
            var requirements = await db.PermitTypes
                .AsNoTracking()
                .Select(permit => new
                {
                    permit.Category,
                    permit.CodeHoursRequired,
                    permit.DrivingHoursRequired
                })
                .ToListAsync();
#pragma warning disable CA1304, CA1311
            // Categories are grouped without regard to case, and the first permit type wins when
            // several share a category. For example, "b" and "B" both map to the first row found.
            var byCategory = requirements
                .GroupBy(permit => permit.Category, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.OrdinalIgnoreCase);
#pragma warning restore CA1304, CA1311

            foreach (var student in results)
            {
                // Students whose category has no permit type keep their required-hour values
                // unchanged.
                if (!byCategory.TryGetValue(student.LicenseCategory, out var requirement)) continue;
                student.RequiredCodeHours = requirement.CodeHoursRequired;
                student.RequiredDrivingHours = requirement.DrivingHoursRequired;
            }

            // The permission is checked again after the awaits. If it was revoked while the query
            // ran, the financial details are still stripped before display.
            var canSeeFinance = canSeeFinanceForFilter && AppPermissionService.CanManagePayments;
            if (!canSeeFinance)
                results = results.Select(StudentFinancialReadScope.WithoutFinancialDetails).ToList();

            // A newer load has started since this one began; its results take precedence.
            if (version != _loadVersion) return;
            // Replacing the collection triggers OnStudentsChanged, which raises HasStudents and
            // rebuilds the visible page.
            Students = new ObservableCollection<Student>(results);
            StatusMessage = $"{results.Count} {Language["Students"].ToLowerInvariant()}";
        }
        finally
        {
            // Only the newest load clears the busy flag, so an older load that finishes first does
            // not hide the indicator while a newer one is still running.
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        // Permission is checked up front so the dialog never opens for a read-only user. The
        // status bar shows why instead.
        if (!AppPermissionService.CanEdit)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        var vm = CreateNewEditViewModel();
        // Nothing is saved if there is no dialog host, the user cancels, or the edited values fail
        // validation.
        if (EditDialogHost is null || !await EditDialogHost(vm) || !vm.IsValid) return;
        await SaveEntityAsync(vm.ToEntity());
    }

    /// <summary>
    /// Opens the edit dialog pre-filled from one scanned document. Returns true only when the user
    /// confirms and the save (or an already-applied receipt) succeeds.
    /// </summary>
    public async Task<bool> ReviewDocumentSuggestionsAsync(
        int candidateId,
        DocumentKind documentKind,
        IReadOnlyDictionary<DocumentField, string> selectedFields,
        MobileDocumentCaptureApplicationBatch? applicationBatch = null,
        int? appliedByUserId = null)
    {
        // Document kinds that cannot feed a candidate file return false silently, without a status
        // message.
        if (!CandidateFileDocumentPolicy.CanContributeToCandidate(documentKind)) return false;
        if (!AppPermissionService.CanEdit || EditDialogHost is null)
        {
            StatusMessage = Language["PermissionDenied"];
            return false;
        }

        StudentEditViewModel vm;
        // A positive id edits that existing student, and anything else starts a new draft. If the
        // id no longer exists, the method returns false without opening the dialog.
        if (candidateId > 0)
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var student = await StudentFinancialReadScope.WithFinancialScope(
                    db.Students.AsNoTracking(),
                    AppPermissionService.CanManagePayments)
                .FirstOrDefaultAsync(candidate => candidate.Id == candidateId);
            if (student is null) return false;
            vm = CreateEditViewModel(student);
            vm.DuplicateWarningProvider = FindDuplicateWarningAsync;
        }
        else
        {
            vm = CreateNewEditViewModel();
        }
        ApplyDocumentFields(vm, documentKind, selectedFields);
        if (!await EditDialogHost(vm) || !vm.IsValid) return false;
        return await SaveEntityAsync(vm.ToEntity(), applicationBatch, appliedByUserId);
    }

    /// <summary>
    /// Reviews every mappable document from one phone capture package as a single candidate draft.
    /// </summary>
    public async Task<bool> ReviewDocumentBatchSuggestionsAsync(
        int candidateId,
        IReadOnlySet<DocumentKind> documentKinds,
        IReadOnlyDictionary<DocumentField, string> selectedFields,
        MobileDocumentCaptureApplicationBatch? applicationBatch = null,
        int? appliedByUserId = null)
    {
        // Non-contributing document kinds are dropped. If none remain, the call returns false
        // without any permission message.
        var candidateDocumentKinds = documentKinds
            .Where(CandidateFileDocumentPolicy.CanContributeToCandidate)
            .ToHashSet();
        if (candidateDocumentKinds.Count == 0) return false;

        if (!AppPermissionService.CanEdit || EditDialogHost is null)
        {
            StatusMessage = Language["PermissionDenied"];
            return false;
        }

        StudentEditViewModel vm;
        if (candidateId > 0)
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var student = await StudentFinancialReadScope.WithFinancialScope(
                    db.Students.AsNoTracking(),
                    AppPermissionService.CanManagePayments)
                .FirstOrDefaultAsync(candidate => candidate.Id == candidateId);
            if (student is null) return false;
            vm = CreateEditViewModel(student);
            vm.DuplicateWarningProvider = FindDuplicateWarningAsync;
        }
        else
        {
            vm = CreateNewEditViewModel();
        }

        // Fields are filtered against the whole set of kinds at once, then applied once. After
        // that, every kind in the set is flagged as received.
        var applicableFields = CandidateDocumentFieldPolicy.KeepMappableValues(candidateDocumentKinds, selectedFields);
        ApplyMappedDocumentFields(vm, applicableFields);
        foreach (var documentKind in candidateDocumentKinds)
        {
            MarkDocumentReceived(vm, documentKind);
        }

        if (!await EditDialogHost(vm) || !vm.IsValid) return false;
        return await SaveEntityAsync(vm.ToEntity(), applicationBatch, appliedByUserId);
    }

    /// <summary>
    /// Builds a blank candidate draft. The default price of 45000 is applied only for users who may
    /// see finance, so other users start with zeros.
    /// </summary>
    private StudentEditViewModel CreateNewEditViewModel()
    {
        var canSeeFinance = AppPermissionService.CanManagePayments;
        var vm = new StudentEditViewModel(_language, PermitTypeProvider, () => AppPermissionService.CanManagePayments)
        {
            RegistrationDate = AlgeriaBusinessTime.Today,
            LicenseCategory = "B",
            BasePrice = canSeeFinance ? 45000 : 0,
            ReductionAmount = 0,
            FinalPrice = canSeeFinance ? 45000 : 0,
            PaidAmount = 0,
            Wilaya = string.Empty,
            Status = "Actif",
            CodeStatus = "Non commence",
            DrivingStatus = "Non commence"
        };
        vm.InitializeAutoDossier();
        // Called after the initializer so the permit defaults act on the category "B" set above.
        // Passing true lets them set the price for a new draft.
        vm.ApplyPermitDefaults(applyDefaultPrice: true);
        vm.DuplicateWarningProvider = FindDuplicateWarningAsync;
        return vm;
    }

    private StudentEditViewModel CreateEditViewModel(Student candidate)
    {
        var vm = StudentEditViewModel.FromEntity(candidate, _language, PermitTypeProvider, () => AppPermissionService.CanManagePayments);
        // Passing false keeps the stored price of an existing candidate.
        vm.ApplyPermitDefaults(applyDefaultPrice: false);
        vm.DuplicateWarningProvider = FindDuplicateWarningAsync;
        return vm;
    }

    /// <summary>
    /// Applies the document's fields, then flags that document as received.
    /// </summary>
    private static void ApplyDocumentFields(
        StudentEditViewModel vm,
        DocumentKind documentKind,
        IReadOnlyDictionary<DocumentField, string> selectedFields)
    {
        var applicableFields = CandidateDocumentFieldPolicy.KeepMappableValues(documentKind, selectedFields);
        ApplyMappedDocumentFields(vm, applicableFields);
        MarkDocumentReceived(vm, documentKind);
    }

    private static void ApplyMappedDocumentFields(StudentEditViewModel vm, IReadOnlyDictionary<DocumentField, string> selectedFields)
    {
        if (selectedFields.TryGetValue(DocumentField.FullName, out var name)) vm.FullName = name;
        // The birth date is taken only in the exact form yyyy-MM-dd with invariant culture. For
        // example, "2001-03-09" parses, while "09/03/2001" leaves BirthDate unchanged.
        if (selectedFields.TryGetValue(DocumentField.BirthDate, out var birth) &&
            DateTime.TryParseExact(birth, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            vm.BirthDate = d;
        if (selectedFields.TryGetValue(DocumentField.BirthPlace, out var place)) vm.BirthPlace = place;
        if (selectedFields.TryGetValue(DocumentField.NationalIdNumber, out var value)) vm.NationalIdNumber = value;
        if (selectedFields.TryGetValue(DocumentField.Address, out var address)) vm.Address = address;

        // Missing keys leave these values null. Geography is applied only when at least one of the
        // two is non-blank, and then both are passed together.
        selectedFields.TryGetValue(DocumentField.Wilaya, out var wilaya);
        selectedFields.TryGetValue(DocumentField.Commune, out var commune);
        if (!string.IsNullOrWhiteSpace(wilaya) || !string.IsNullOrWhiteSpace(commune))
            vm.ApplyReviewedGeography(wilaya, commune);
    }

    private static void MarkDocumentReceived(StudentEditViewModel vm, DocumentKind documentKind)
    {
        // Only these four kinds set a received flag. Any other kind leaves the draft unchanged.
        switch (documentKind)
        {
            case DocumentKind.BirthCertificate: vm.BirthCertificateReceived = true; break;
            case DocumentKind.ResidenceCertificate: vm.ResidenceCertificateReceived = true; break;
            case DocumentKind.MedicalCertificate: vm.MedicalCertificateReceived = true; break;
            case DocumentKind.BloodTypeCard: vm.BloodTypeCardReceived = true; break;
        }
    }

    /// <summary>
    /// Requires a selection, no operation in progress, and edit permission.
    /// </summary>
    private bool CanEdit()
    {
        return SelectedStudent is not null && !IsBusy && AppPermissionService.CanEdit;
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedStudent is null || EditDialogHost is null) return;
        var vm = CreateEditViewModel(SelectedStudent);
        vm.DuplicateWarningProvider = FindDuplicateWarningAsync;
        if (!await EditDialogHost(vm) || !vm.IsValid) return;
        await SaveEntityAsync(vm.ToEntity());
    }

    /// <summary>
    /// Persists a new or edited student. Returns true when changes were saved or the batch had
    /// already been applied, and false when the row vanished, a duplicate persisted, or nothing was
    /// saved.
    /// </summary>
    private async Task<bool> SaveEntityAsync(Student student, MobileDocumentCaptureApplicationBatch? applicationBatch = null, int? appliedByUserId = null)
    {
        IsBusy = true;
        try
        {
            var isNew = student.Id == 0;
            var changesSaved = false;
            var alreadyApplied = false;
            const int maxAttempts = 5;
            // Each attempt uses a fresh context, so an entity left from a failed attempt is not
            // tracked into the next one.
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                await using var db = _dbContextFactory.CreateDbContext();
                Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? receiptTransaction = null;
                try
                {
                    // With a batch, the student save and the receipt staging share one
                    // transaction, so they commit or fail together.
                    if (applicationBatch is not null)
                        receiptTransaction = await db.Database.BeginTransactionAsync();

                    var receiptState = applicationBatch is null
                        ? MobileDocumentCaptureApplicationState.NotApplied
                        : await MobileDocumentCaptureApplicationReceiptStore.GetStateAsync(db, applicationBatch);
                    // A receipt already exists for this batch. The work is rolled back and
                    // skipped, but the list is still reloaded and true is returned, with no audit
                    // entry or change event.
                    if (receiptState == MobileDocumentCaptureApplicationState.Applied)
                    {
                        alreadyApplied = true;
                        if (receiptTransaction is not null)
                            await receiptTransaction.RollbackAsync();
                        break;
                    }

                    // This exception is not caught by the DbUpdateException handlers. It
                    // propagates to the caller after the finally blocks dispose the transaction
                    // and clear IsBusy.
                    if (receiptState == MobileDocumentCaptureApplicationState.Conflict)
                        throw new InvalidOperationException("The phone document batch conflicts with its durable local application receipt.");

                    if (student.Id == 0)
                    {
                        // New students created by users without payment permission get their
                        // financial fields zeroed before insert.
                        if (!AppPermissionService.CanManagePayments)
                            ClearFinancialFields(student);
                        db.Students.Add(student);
                    }
                    else
                    {
                        // The tracked row is updated field by field instead of attaching the
                        // edited copy, so columns outside the editable set stay as stored.
                        var existing = await db.Students.SingleOrDefaultAsync(item => item.Id == student.Id);
                        // If the student was deleted meanwhile, the method returns false. The
                        // inner finally still disposes any transaction.
                        if (existing is null)
                            return false;

                        CopyEditableCandidateFields(
                            student,
                            existing,
                            AppPermissionService.CanManagePayments);
                    }

                    // This first save assigns the generated Id to a new student. The receipts
                    // staged next need that Id.
                    await db.SaveChangesAsync();
                    if (applicationBatch is not null)
                    {
                        await MobileDocumentCaptureApplicationReceiptStore.StageReceiptsAsync(
                            db,
                            applicationBatch,
                            student.Id,
                            appliedByUserId,
                            DateTime.UtcNow);
                        await db.SaveChangesAsync();
                        await receiptTransaction!.CommitAsync();
                    }

                    changesSaved = true;
                    break;
                }
                catch (DbUpdateException) when (student.Id == 0 && attempt < maxAttempts - 1)
                {
                    // Another workstation created the same generated dossier before this device.
                    // Allocate a fresh suffix and retry so no locally completed intake is lost.
                    student.RegistrationNumber = DossierNumberGenerator.Build(
                        student.FullName,
                        student.RegistrationDate.Year,
                        DossierNumberGenerator.GenerateSuffix(4));
                }
                finally
                {
                    if (receiptTransaction is not null)
                        await receiptTransaction.DisposeAsync();
                }
            }

            // Reached when every attempt ended without saving and no receipt existed.
            if (!changesSaved && !alreadyApplied) return false;

            StatusMessage = Language["Save"];
            if (changesSaved)
            {
                // The audit entry is written through its own context, after this save has
                // completed.
                await AuditLogService.RecordAsync(
                    _dbContextFactory,
                    isNew ? "candidate_created" : "candidate_updated",
                    "students",
                    $"{student.FullName} ({student.RegistrationNumber})",
                    student.Id,
                    $"{Language["PermitBannerLabel"]} {student.LicenseCategory} - {student.Wilaya}");
            }

            await LoadAsync();
            // The selection is restored by registration number, which reflects any suffix
            // regenerated during the retries.
            SelectedStudent = Students.FirstOrDefault(item => item.RegistrationNumber == student.RegistrationNumber);

            if (changesSaved)
            {
                StudentsChanged?.Invoke(this, EventArgs.Empty);
            }

            return true;
        }
        catch (DbUpdateException)
        {
            StatusMessage = Language["SaveErrorDuplicateStudent"];
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Called when payment permission may have been lost. It rebuilds the list from finance-free
    /// students and reselects by Id within the rebuilt list, or clears the selection if that Id is
    /// gone.
    /// </summary>
    public void RemoveUnauthorizedFinancialData()
    {
        if (AppPermissionService.CanManagePayments) return;
        var selectedId = SelectedStudent?.Id;
        Students = new ObservableCollection<Student>(Students.Select(StudentFinancialReadScope.WithoutFinancialDetails));
        SelectedStudent = selectedId is int id
            ? Students.FirstOrDefault(item => item.Id == id)
            : null;
    }

    private static void ClearFinancialFields(Student student)
    {
        student.BasePrice = 0;
        student.ReductionAmount = 0;
        student.FinalPrice = 0;
        student.PaidAmount = 0;
    }

    /// <summary>
    /// Copies the user-editable columns onto the tracked entity. Price and payment fields are
    /// copied only when includeFinance is true, so a user without that permission cannot overwrite
    /// stored amounts.
    /// </summary>
    private static void CopyEditableCandidateFields(Student source, Student target, bool includeFinance)
    {
        target.RegistrationNumber = source.RegistrationNumber;
        target.FullName = source.FullName;
        target.BirthDate = source.BirthDate;
        target.BirthPlace = source.BirthPlace;
        target.NationalIdNumber = source.NationalIdNumber;
        target.Phone = source.Phone;
        target.Address = source.Address;
        target.Wilaya = source.Wilaya;
        target.Commune = source.Commune;
        target.LicenseCategory = source.LicenseCategory;
        target.RegistrationDate = source.RegistrationDate;
        target.CodeStatus = source.CodeStatus;
        target.DrivingStatus = source.DrivingStatus;
        target.CodeHoursCompleted = source.CodeHoursCompleted;
        target.DrivingHoursCompleted = source.DrivingHoursCompleted;
        target.MedicalCertificateReceived = source.MedicalCertificateReceived;
        target.PhotosReceived = source.PhotosReceived;
        target.ResidenceCertificateReceived = source.ResidenceCertificateReceived;
        target.BirthCertificateReceived = source.BirthCertificateReceived;
        target.BloodTypeCardReceived = source.BloodTypeCardReceived;
        target.Status = source.Status;
        target.Notes = source.Notes;

        if (!includeFinance) return;
        target.BasePrice = source.BasePrice;
        target.ReductionAmount = source.ReductionAmount;
        target.FinalPrice = source.FinalPrice;
        target.PaidAmount = source.PaidAmount;
    }

    private bool CanPrint()
    {
        // Only saved students (Id above 0) can be printed. A null selection compares as false.
        return SelectedStudent?.Id > 0 && !IsBusy && AppPermissionService.CanExportRecords;
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintFileAsync()
    {
        // Print failures appear in the status bar instead of propagating out of the command.
        if (SelectedStudent is null || PrintStudentFileCallback is null) return;
        try
        {
            await PrintStudentFileCallback(SelectedStudent);
            StatusMessage = Language["PrintDone"];
        }
        catch (Exception ex)
        {
            StatusMessage = $"{Language["PrintError"]}: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintAttestationAsync()
    {
        if (SelectedStudent is null || PrintAttestationCallback is null) return;
        try
        {
            await PrintAttestationCallback(SelectedStudent);
            StatusMessage = Language["PrintDone"];
        }
        catch (Exception ex)
        {
            StatusMessage = $"{Language["PrintError"]}: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns a localized warning listing up to three other students that share a phone, national
    /// ID, or name plus birth date with the draft. Returns null when there are none.
    /// </summary>
    private async Task<string?> FindDuplicateWarningAsync(StudentEditViewModel candidate)
    {
        var phone = AlgeriaPhoneInspector.Normalize(candidate.Phone);
        var nin = candidate.NationalIdNumber.Trim();
        var name = candidate.FullName.Trim();
        var birthDate = candidate.BirthDate?.Date;
        // With no phone, no national ID, and not both a name and a birth date, there is nothing to
        // match on, so the database is not queried.
        if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(nin) &&
            (string.IsNullOrWhiteSpace(name) || birthDate is null))
            return null;

        await using var db = _dbContextFactory.CreateDbContext();
        // Five columns of every other student are loaded and compared in memory, because phone
        // matching goes through the .NET normalizer. Excluding candidate.Id keeps an edited
        // student from matching itself.
        var studentIds = await db.Students.AsNoTracking()
            .Where(student => student.Id != candidate.Id)
            .Select(student => new
            {
                student.FullName,
                student.RegistrationNumber,
                student.Phone,
                student.NationalIdNumber,
                student.BirthDate
            })
            .ToListAsync();

        // A match needs any one of three rules. The phone must be equal after normalization, the
        // national ID equal after trimming and ignoring case, or the trimmed name equal ignoring
        // case plus the same birth day.
        var duplicates = studentIds
            .Where(student =>
                (!string.IsNullOrWhiteSpace(phone) && AlgeriaPhoneInspector.Normalize(student.Phone) == phone) ||
                (!string.IsNullOrWhiteSpace(nin) && string.Equals(student.NationalIdNumber.Trim(), nin, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(name) && birthDate is not null &&
                    string.Equals(student.FullName.Trim(), name, StringComparison.CurrentCultureIgnoreCase) &&
                    student.BirthDate?.Date == birthDate.Value))
            .Take(3)
            .ToList();

        if (duplicates.Count == 0) return null;
        // The same three rules run again per match, to list which ones fired. For example: "- Name
        // (number) - Phone / National ID".
        var lines = duplicates.Select(student =>
        {
            var reasons = new List<string>();
            if (!string.IsNullOrWhiteSpace(phone) && AlgeriaPhoneInspector.Normalize(student.Phone) == phone) reasons.Add(Language["Phone"]);
            if (!string.IsNullOrWhiteSpace(nin) && string.Equals(student.NationalIdNumber.Trim(), nin, StringComparison.OrdinalIgnoreCase)) reasons.Add(Language["NationalId"]);
            if (!string.IsNullOrWhiteSpace(name) && birthDate is not null &&
                string.Equals(student.FullName.Trim(), name, StringComparison.CurrentCultureIgnoreCase) &&
                student.BirthDate?.Date == birthDate.Value)
                reasons.Add($"{Language["FullName"]} / {Language["BirthDate"]}");
            return $"- {student.FullName} ({student.RegistrationNumber}) - {string.Join(" / ", reasons)}";
        });
        return $"{Language["DuplicateCandidateWarning"]}{Environment.NewLine}{string.Join(Environment.NewLine, lines)}";
    }

    /// <summary>
    /// Deletion requires a saved selection, no operation in progress, and delete permission.
    /// </summary>
    private bool CanDelete()
    {
        return SelectedStudent?.Id > 0 && !IsBusy && AppPermissionService.CanDeleteRecords;
    }

    /// <summary>
    /// Does not remove the row. It sets the status to "Archive" and appends a timestamped note,
    /// which hides the student from the default list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (SelectedStudent is null || SelectedStudent.Id == 0) return;

        var subject = $"{SelectedStudent.FullName} ({SelectedStudent.RegistrationNumber})";
        var message = string.Format(Language["ArchiveCandidateConfirm"], subject);
        var result = PribeVoMessageBox.Show(
            message,
            Language["ArchivedStatus"],
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Warning);

        // Any result other than OK cancels the archive before the database is touched.
        if (result != System.Windows.MessageBoxResult.OK) return;

        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // SingleAsync throws if the row no longer exists. The finally block still clears
            // IsBusy.
            var student = await db.Students.SingleAsync(item => item.Id == SelectedStudent.Id);
            student.Status = "Archive";
            // An existing note is kept, and the archive line is appended on a new line.
            student.Notes = string.IsNullOrWhiteSpace(student.Notes)
                ? $"Archived {AlgeriaBusinessTime.LocalNow:yyyy-MM-dd HH:mm}."
                : $"{student.Notes}{Environment.NewLine}Archived {AlgeriaBusinessTime.LocalNow:yyyy-MM-dd HH:mm}.";
            await db.SaveChangesAsync();
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "candidate_archived",
                "students",
                subject,
                SelectedStudent.Id);
            // The selection is cleared only after the audit entry has used its Id.
            SelectedStudent = null;
            StatusMessage = Language["CandidateArchived"];
            await LoadAsync();
            StudentsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Archives several candidates in one save. Unsaved entries (Id of 0 or less) are ignored, and
    /// duplicates by Id are collapsed first.
    /// </summary>
    public async Task ArchiveManyAsync(IEnumerable<Student> candidates)
    {
        var candidateReferences = candidates
            .Where(candidate => candidate.Id > 0)
            .Select(candidate => new { candidate.Id, candidate.FullName, candidate.RegistrationNumber })
            .DistinctBy(candidate => candidate.Id)
            .ToList();
        if (candidateReferences.Count == 0) return;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var ids = candidateReferences.Select(candidate => candidate.Id).ToHashSet();
            var persisted = await db.Students.Where(candidate => ids.Contains(candidate.Id)).ToListAsync();
            // One timestamp is shared by every note in this batch.
            var stamp = AlgeriaBusinessTime.LocalNow.ToString("yyyy-MM-dd HH:mm");
            foreach (var candidate in persisted)
            {
                // Rows already archived are left untouched, so their notes do not gain a second
                // archive line.
                if (candidate.Status == StudentStatuses.Archived) continue;
                candidate.Status = StudentStatuses.Archived;
                candidate.Notes = string.IsNullOrWhiteSpace(candidate.Notes)
                    ? $"Archived {stamp}."
                    : $"{candidate.Notes}{Environment.NewLine}Archived {stamp}.";
            }
            await db.SaveChangesAsync();
            // An audit entry is written for every distinct reference passed in, including any that
            // were already archived.
            foreach (var candidate in candidateReferences)
            {
                await AuditLogService.RecordAsync(
                    _dbContextFactory,
                    "candidate_archived",
                    "students",
                    $"{candidate.FullName} ({candidate.RegistrationNumber})",
                    candidate.Id);
            }
            await LoadAsync();
            StudentsChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each new list raises HasStudents and re-pages. Together with LoadAsync, this is the only
    /// path that fills VisibleStudents.
    /// </summary>
    partial void OnStudentsChanged(ObservableCollection<Student> value)
    {
        OnPropertyChanged(nameof(HasStudents));
        UpdatePagination();
    }

    partial void OnCurrentPageChanged(int value) => UpdatePagination();

    partial void OnPageSizeChanged(int value) => UpdatePagination();

    /// <summary>
    /// Each filter change returns to page 1 and starts a load without awaiting it. Overlapping
    /// loads are resolved by the version counter.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CurrentPage = 1;
        _ = LoadAsync();
    }

    partial void OnSelectedStatusFilterChanged(string value)
    {
        CurrentPage = 1;
        _ = LoadAsync();
    }

    partial void OnSelectedCategoryFilterChanged(string value)
    {
        CurrentPage = 1;
        _ = LoadAsync();
    }

    partial void OnSelectedWilayaFilterChanged(string value)
    {
        CurrentPage = 1;
        _ = LoadAsync();
    }

    /// <summary>
    /// Edit, delete and print all depend on the selection, so their enabled state is re-evaluated
    /// here.
    /// </summary>
    partial void OnSelectedStudentChanged(Student? value)
    {
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        PrintFileCommand.NotifyCanExecuteChanged();
        PrintAttestationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The option values are the stored database strings, and only the labels are localized.
    /// Rebuilding after a culture change therefore leaves existing filter values valid.
    /// </summary>
    private void RefreshFilterOptions()
    {
        ReplaceOptions(CategoryFilterOptions,
        [
            new ChoiceOption(AllFilterValue, Language["AllCategories"]),
            new ChoiceOption("A1", "A1"),
            new ChoiceOption("A", "A"),
            new ChoiceOption("B", "B"),
            new ChoiceOption("C", "C"),
            new ChoiceOption("D", "D"),
            new ChoiceOption("E", "E")
        ]);

        ReplaceOptions(StatusFilterOptions,
        [
            new ChoiceOption(AllFilterValue, Language["AllStatuses"]),
            new ChoiceOption("Actif", Language["ActiveStatus"]),
            new ChoiceOption("En attente", Language["PendingStatus"]),
            new ChoiceOption("Reussi", Language["SucceededStatus"]),
            new ChoiceOption("Suspendu", Language["SuspendedStatus"]),
            new ChoiceOption("Archive", Language["ArchivedStatus"])
        ]);

        var wilayaOptions = new List<ChoiceOption> { new(AllFilterValue, Language["AllWilayas"]) };
        // One option per wilaya, with the stored name as the value and a label localized to the
        // current culture.
        wilayaOptions.AddRange(Services.AlgeriaGeoData.Wilayas
            .Select(wilaya => new ChoiceOption(wilaya, Services.AlgeriaGeoData.Localize(wilaya, Language.CurrentCulture))));
        ReplaceOptions(WilayaFilterOptions, wilayaOptions);

        // These are raised again after the items are replaced, so bound selectors re-select the
        // current value in the rebuilt lists.
        OnPropertyChanged(nameof(SelectedCategoryFilter));
        OnPropertyChanged(nameof(SelectedStatusFilter));
        OnPropertyChanged(nameof(SelectedWilayaFilter));
    }

    /// <summary>
    /// Replaces the items in place, so bindings to the collection stay attached.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<ChoiceOption> target, IEnumerable<ChoiceOption> options)
    {
        target.Clear();
        foreach (var option in options)
            target.Add(option);
    }
}
