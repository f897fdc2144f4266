/*
 * Loads vehicles from the database into an observable list that the pager splits into pages, and
 * runs create, edit, profile and delete flows through dialog callbacks the view assigns. Loads,
 * saves, deletes and profile openings check the admin flag through EnsureCanRead, which on failure
 * empties the list and selection and shows a permission message. LoadAsync is the common refresh
 * path: a search change, a save, a delete and a closed profile window all end in it. A version
 * counter lets only the newest load publish its rows and clear the busy flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class VehiclesViewModel : ObservableObject, IWorkspacePagedViewModel
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load whose captured number no longer matches
    /// has been overtaken and discards its rows.
    /// </summary>
    private int _loadVersion;

    public WorkspacePager<Vehicle> Pager { get; } = new();

    [ObservableProperty]
    private ObservableCollection<Vehicle> vehicles = [];

    [ObservableProperty]
    private Vehicle? selectedVehicle;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    public VehiclesViewModel(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
        // On a culture change, clearing a non-empty SearchText reloads through
        // OnSearchTextChanged. Non-admins get the list cleared, and admins get the count message
        // rebuilt in the new language.
        _language.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ILanguageService.CurrentCulture))
            {
                return;
            }

            SearchText = string.Empty;
            if (!AppPermissionService.IsAdmin)
            {
                ClearSensitiveData();
                return;
            }
            StatusMessage = string.Format(Language["VehiclesCount"], Vehicles.Count);
        };
    }

    public ILanguageService Language => _language;

    public bool HasVehicles => Vehicles.Count > 0;

    /// <summary>
    /// Assigned by the view; a false result is treated as a cancelled dialog, and a null host makes
    /// the create and edit commands do nothing.
    /// </summary>
    public Func<VehicleEditViewModel, Task<bool>>? EditDialogHost { get; set; }
    public Func<Vehicle, Task>? ProfileWindowHost { get; set; }

    public void SetPageSize(int value) => Pager.SetPageSize(value);

    public async Task ResetFiltersAndLoadAsync()
    {
        SearchText = string.Empty;
        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (!EnsureCanRead())
        {
            return;
        }

        // Captured before the first await so the checks after the query can tell whether a newer
        // load started meanwhile.
        var version = ++_loadVersion;
        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var query = db.Vehicles.AsNoTracking();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Example: a SearchText of " 16 " becomes "%16%", which matches any of the six
                // columns containing 16.
                var pattern = $"%{SearchText.Trim()}%";
                query = query.Where(vehicle =>
                    EF.Functions.Like(vehicle.PlateNumber, pattern) ||
                    EF.Functions.Like(vehicle.Brand, pattern) ||
                    EF.Functions.Like(vehicle.Model, pattern) ||
                    EF.Functions.Like(vehicle.VehicleKind, pattern) ||
                    EF.Functions.Like(vehicle.Category, pattern) ||
                    EF.Functions.Like(vehicle.Status, pattern));
            }

            // Rows with Disponible come first, then En maintenance, then every other status, each
            // group sorted by brand and then model.
            var list = await query
                .OrderBy(vehicle => vehicle.Status == "Disponible" ? 0 : vehicle.Status == "En maintenance" ? 1 : 2)
                .ThenBy(vehicle => vehicle.Brand)
                .ThenBy(vehicle => vehicle.Model)
                .ToListAsync();
            if (version != _loadVersion)
            {
                return;
            }
            // Checked again after the query, because the admin flag can change while the await is
            // pending.
            if (!EnsureCanRead())
            {
                return;
            }

            Vehicles = new ObservableCollection<Vehicle>(list);
            StatusMessage = string.Format(Language["VehiclesCount"], list.Count);
        }
        finally
        {
            // Only the newest load clears the flag, so an overtaken load cannot hide the busy
            // state of one still running.
            if (version == _loadVersion)
            {
                IsBusy = false;
            }
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        if (!AppPermissionService.CanEdit || !AppPermissionService.IsAdmin)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        // A new vehicle starts in category B with the current business-time year and the
        // Disponible status.
        var vm = new VehicleEditViewModel(_language)
        {
            Category = "B",
            Year = AlgeriaBusinessTime.Today.Year,
            Status = "Disponible"
        };
        if (EditDialogHost is null || !await EditDialogHost(vm) || !vm.IsValid)
        {
            return;
        }

        await SaveEntityAsync(vm.ToEntity());
        // Opens the profile of the row SaveEntityAsync reselected. Nothing opens when the saved
        // vehicle is missing from the reloaded list, for example because the current search
        // excludes it.
        if (SelectedVehicle is not null && ProfileWindowHost is not null)
        {
            await ProfileWindowHost(SelectedVehicle);
        }
    }

    private bool CanEdit() => SelectedVehicle is not null && !IsBusy && AppPermissionService.CanEdit && AppPermissionService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (SelectedVehicle is null || EditDialogHost is null)
        {
            return;
        }

        var vm = VehicleEditViewModel.FromEntity(SelectedVehicle, _language);
        if (!await EditDialogHost(vm) || !vm.IsValid)
        {
            return;
        }

        await SaveEntityAsync(vm.ToEntity());
    }

    /// <summary>
    /// Lets a caller supply its own dialog in place of EditDialogHost. Permissions are checked here
    /// because no CanExecute guard applies.
    /// </summary>
    public async Task EditWithHostAsync(Vehicle vehicle, Func<VehicleEditViewModel, Task<bool>> host)
    {
        if (!AppPermissionService.CanEdit || !AppPermissionService.IsAdmin)
        {
            StatusMessage = Language["PermissionDenied"];
            return;
        }

        var editor = VehicleEditViewModel.FromEntity(vehicle, _language);
        if (!await host(editor) || !editor.IsValid)
        {
            return;
        }

        await SaveEntityAsync(editor.ToEntity());
    }

    [RelayCommand]
    private async Task OpenProfileAsync(Vehicle? vehicle)
    {
        // An explicit command parameter wins; otherwise the current selection is used.
        vehicle ??= SelectedVehicle;
        if (vehicle is null || ProfileWindowHost is null || !EnsureCanRead())
        {
            return;
        }

        SelectedVehicle = vehicle;
        await ProfileWindowHost(vehicle);
        // Reloads after the profile window finishes so any changes made there appear in the list.
        await LoadAsync();
    }

    private async Task SaveEntityAsync(Vehicle vehicle)
    {
        if (!AppPermissionService.CanEdit || !EnsureCanRead())
        {
            return;
        }

        IsBusy = true;
        // Captured before saving, because the save can fill in the Id of a new entity.
        var isNew = vehicle.Id == 0;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // An Id of 0 marks a vehicle not yet stored, so Add inserts it. Otherwise Update
            // attaches the detached entity with all of its properties marked modified.
            if (vehicle.Id == 0)
            {
                db.Vehicles.Add(vehicle);
            }
            else
            {
                db.Vehicles.Update(vehicle);
            }

            await db.SaveChangesAsync();
            // Recorded after SaveChangesAsync so that vehicle.Id holds the stored key.
            await AuditLogService.RecordAsync(_dbContextFactory,
                isNew ? "vehicle_created" : "vehicle_updated",
                "vehicles",
                $"{vehicle.Brand} {vehicle.Model} ({vehicle.PlateNumber})",
                vehicle.Id,
                $"{vehicle.VehicleKind} - {vehicle.Category} - {vehicle.Status}");
            StatusMessage = Language["Save"];
            await LoadAsync();
            // Matches by Id, or by plate number as a fallback. The selection becomes null when the
            // filtered list no longer contains the vehicle.
            SelectedVehicle = Vehicles.FirstOrDefault(item => item.Id == vehicle.Id || item.PlateNumber == vehicle.PlateNumber);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanDelete() => SelectedVehicle?.Id > 0 && !IsBusy && AppPermissionService.CanDeleteRecords && AppPermissionService.IsAdmin;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (SelectedVehicle is null || SelectedVehicle.Id == 0 || !AppPermissionService.CanDeleteRecords || !EnsureCanRead())
        {
            return;
        }

        var subject = $"{SelectedVehicle.Brand} {SelectedVehicle.Model} ({SelectedVehicle.PlateNumber})";
        if (PribeVoMessageBox.Show(string.Format(Language["DeleteRecordConfirm"], subject), Language["Delete"],
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        // Checked again because permissions can change while the confirmation box is open.
        if (!AppPermissionService.CanDeleteRecords || !EnsureCanRead())
        {
            return;
        }

        IsBusy = true;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            var stored = await db.Vehicles.SingleAsync(item => item.Id == SelectedVehicle.Id);
            var hasHistory = await db.Lessons.AnyAsync(item => item.VehicleId == stored.Id);
            // A vehicle referenced by lessons is retired and marked unavailable instead of
            // removed, so its lesson history keeps its vehicle. Only a vehicle without lessons is
            // deleted.
            if (hasHistory)
            {
                stored.IsAvailable = false;
                stored.Status = "Retire";
            }
            else
            {
                db.Vehicles.Remove(stored);
            }

            await db.SaveChangesAsync();
            await AuditLogService.RecordAsync(_dbContextFactory,
                hasHistory ? "vehicle_retired" : "vehicle_deleted",
                "vehicles",
                subject,
                SelectedVehicle.Id,
                hasHistory ? "Historical lessons were preserved." : string.Empty);
            // Cleared only after the audit entry, which still reads SelectedVehicle.Id.
            SelectedVehicle = null;
            StatusMessage = Language["Delete"];
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool EnsureCanRead()
    {
        if (AppPermissionService.IsAdmin)
        {
            return true;
        }

        ClearSensitiveData();
        return false;
    }

    private void ClearSensitiveData()
    {
        SelectedVehicle = null;
        Vehicles = [];
        StatusMessage = Language["PermissionDenied"];
    }

    /// <summary>
    /// Each replacement of Vehicles resets the pager to page 1 with a snapshot of the new rows.
    /// </summary>
    partial void OnVehiclesChanged(ObservableCollection<Vehicle> value)
    {
        Pager.SetSource(value);
        OnPropertyChanged(nameof(HasVehicles));
    }

    partial void OnSelectedVehicleChanged(Vehicle? value)
    {
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every change to the search text starts a reload without awaiting it; overlapping reloads are
    /// resolved by _loadVersion.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();
}
