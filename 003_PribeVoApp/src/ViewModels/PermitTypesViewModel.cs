/*
 * Lists permit types from the database, filters them by a search text and shows summary figures
 * for the listed rows, and lets an admin edit one permit type through a dialog. Every load and
 * save opens its own short-lived database context from the factory. LoadAsync replaces the whole
 * collection, and a version counter keeps only the most recently started load. Edits re-read the
 * permit from the database, hand it to a dialog view model through the EditDialogHost callback,
 * then save it, write an audit entry, reload, and select the saved row again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Services;
using PribeVo.Core.Models;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class PermitTypesViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Incremented at the start of every load, so a finishing load can tell whether a newer one has
    /// started since.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPermitTypes))]
    private ObservableCollection<PermitType> permitTypes = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    private PermitType? selectedPermitType;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private int activeCount;

    [ObservableProperty]
    private decimal averagePrice;

    [ObservableProperty]
    private int totalRequiredHours;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public PermitTypesViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        // When the culture changes, clearing the search starts a reload only if the text was not
        // already empty. The status line is rebuilt straight away from the current count so its
        // wording follows the new language.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
            {
                return;
            }

            SearchText = string.Empty;
            StatusMessage = $"{PermitTypes.Count} {Language["PermitTypes"].ToLowerInvariant()}";
        };
    }

    public ILanguageService Language => _language;

    public bool HasPermitTypes => PermitTypes.Count > 0;

    public Func<PermitTypeEditViewModel, Task<bool>>? EditDialogHost { get; set; }

    /// <summary>
    /// Each change starts a new load without awaiting it, so fast typing can run several loads at
    /// once; only the most recently started load sets the list.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        // If load 1 and then load 2 start, load 1 sees version 1 but _loadVersion 2 when it
        // finishes, so it drops its rows and leaves IsBusy alone; only load 2 publishes and clears
        // IsBusy.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            IQueryable<PermitType> query = db.PermitTypes.AsNoTracking();
            // Whitespace-only text applies no filter and lists every row. Otherwise the trimmed
            // text is wrapped as "%text%", so it matches anywhere in category, display name or
            // circuit address.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var pattern = $"%{SearchText.Trim()}%";
                query = query.Where(p =>
                    EF.Functions.Like(p.Category, pattern)
                    || EF.Functions.Like(p.DisplayName, pattern)
                    || EF.Functions.Like(p.CircuitAddress, pattern));
            }

            var permits = await query
                .OrderByDescending(p => p.IsActive)
                .ThenBy(p => p.Category)
                .ToListAsync();
            if (version != _loadVersion)
            {
                return;
            }

            PermitTypes = new ObservableCollection<PermitType>(permits);
            ActiveCount = permits.Count(item => item.IsActive);
            // Average throws on an empty sequence, so an empty result shows 0.
            AveragePrice = permits.Count == 0 ? 0m : permits.Average(item => item.BasePrice);
            // Two permits needing 20+10 and 15+5 hours give 50.
            TotalRequiredHours = permits.Sum(item => item.CodeHoursRequired + item.DrivingHoursRequired);
            StatusMessage = $"{permits.Count} {Language["PermitTypes"].ToLowerInvariant()}";
        }
        finally
        {
            if (version == _loadVersion)
            {
                IsBusy = false;
            }
        }
    }

    private bool CanEdit()
        => SelectedPermitType is not null && !IsBusy && AppPermissionService.CanEdit && AppPermissionService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedPermitType is null || EditDialogHost is null)
        {
            return;
        }

        var selectedId = SelectedPermitType.Id;
        List<PermitType> savedPermits;
        // The permit is read fresh from the database rather than taken from the listed row. The
        // full sorted list is kept and also given to the dialog.
        await using (var db = _dbContextFactory.CreateDbContext())
        {
            savedPermits = await db.PermitTypes
                .AsNoTracking()
                .OrderByDescending(permit => permit.IsActive)
                .ThenBy(permit => permit.Category)
                .ToListAsync();
        }

        var persisted = savedPermits.FirstOrDefault(permit => permit.Id == selectedId);
        // If the permit was deleted since the list was loaded, editing stops quietly.
        if (persisted is null)
        {
            return;
        }

        var dialogVm = PermitTypeEditViewModel.FromEntity(persisted, _language);
        dialogVm.ConfigureSavedPermits(savedPermits);
        var saved = await EditDialogHost(dialogVm);
        // Nothing is saved unless the dialog reports a save and its view model is still valid.
        if (!saved || !dialogVm.IsValid)
        {
            return;
        }

        await SaveEntityAsync(dialogVm.ToEntity());
    }

    private async Task SaveEntityAsync(PermitType permit)
    {
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // Update attaches the detached entity as modified, so all its columns are written.
            db.PermitTypes.Update(permit);
            await db.SaveChangesAsync();
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "permit_type_updated",
                "permit_types",
                permit.Category,
                permit.Id,
                $"{permit.BasePrice:N0} DA - active={permit.IsActive}");
            StatusMessage = Language["Save"];
            // The reload builds new instances, so the selection is restored by Id rather than by
            // reference.
            await LoadAsync();
            SelectedPermitType = PermitTypes.FirstOrDefault(item => item.Id == permit.Id);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
