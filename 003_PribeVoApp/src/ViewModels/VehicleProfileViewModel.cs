/*
 * Loads one vehicle's profile from the database and turns it into bindable collections, cost and
 * usage metrics, a health score and a merged timeline, then lets the user add, edit, delete and
 * open the vehicle's records. LoadAsync is the single refresh path: it re-reads the vehicle and
 * its records into the observable collections, then computes metrics, timeline and health in that
 * order and raises change notifications for the computed properties. Every write command saves
 * through a fresh context and then calls LoadAsync, so the view is rebuilt from stored data.
 * Document files are copied into a per-vehicle folder under local application data, and only files
 * inside that folder are deleted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PribeVo.App.ViewModels;

public sealed partial class VehicleProfileViewModel : ObservableObject
{
    /// <summary>
    /// Each load or write creates and disposes its own context from this factory, so no tracked
    /// entities survive between operations.
    /// </summary>
    private readonly IAppDbContextFactory _dbContextFactory;

    /// <summary>
    /// Replaced on every LoadAsync by a freshly read copy; the computed text properties below read
    /// from it.
    /// </summary>
    [ObservableProperty] private Vehicle vehicle;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int currentMileage;
    /// <summary>
    /// Starts at 100 so the view shows a full score before the first LoadAsync finishes.
    /// </summary>
    [ObservableProperty] private int healthScore = 100;
    [ObservableProperty] private string healthLabel = string.Empty;
    [ObservableProperty] private string nextAttention = string.Empty;
    [ObservableProperty] private int totalLessons;
    [ObservableProperty] private double totalLessonHours;
    [ObservableProperty] private int upcomingLessons;
    [ObservableProperty] private decimal fuelCost;
    [ObservableProperty] private decimal maintenanceCost;
    [ObservableProperty] private decimal incidentCost;
    [ObservableProperty] private decimal estimatedRevenue;
    [ObservableProperty] private double utilizationPercent;
    /// <summary>
    /// Null when fewer than two fuel entries with a usable odometer exist; ConsumptionText then
    /// shows a dash.
    /// </summary>
    [ObservableProperty] private double? averageConsumption;
    [ObservableProperty] private int selectedTabIndex;

    /// <summary>
    /// Only stores dependencies and creates empty collections; nothing is read until the caller
    /// runs LoadAsync. The collections are get-only and are refilled in place, so bindings made to
    /// them stay attached.
    /// </summary>
    public VehicleProfileViewModel(
        Vehicle vehicle,
        PribeVo.Core.Services.ILanguageService language,
        IAppDbContextFactory dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
        this.vehicle = vehicle;
        Language = language;
        MileageEntries = [];
        MaintenanceRecords = [];
        FuelEntries = [];
        Documents = [];
        Incidents = [];
        Schedule = [];
        Timeline = [];
    }

    public PribeVo.Core.Services.ILanguageService Language { get; }
    /// <summary>
    /// Shows the editor and returns true when the user confirms; while it is null, add and edit
    /// commands return without saving.
    /// </summary>
    public Func<VehicleOperationEditViewModel, Task<bool>>? EditRecordDialogHost { get; set; }
    public Func<Task>? EditVehicleCallback { get; set; }
    public Func<Task>? ScheduleLessonCallback { get; set; }
    /// <summary>
    /// TryDemandVehicleWrite treats an UnauthorizedAccessException thrown from this callback as a
    /// refusal.
    /// </summary>
    public Action<AppOperation>? DemandOperation { get; set; }
    public ObservableCollection<VehicleMileageEntry> MileageEntries { get; }
    public ObservableCollection<VehicleMaintenanceRecord> MaintenanceRecords { get; }
    public ObservableCollection<VehicleFuelEntry> FuelEntries { get; }
    public ObservableCollection<VehicleDocument> Documents { get; }
    public ObservableCollection<VehicleIncident> Incidents { get; }
    public ObservableCollection<VehicleScheduleItem> Schedule { get; }
    public ObservableCollection<VehicleTimelineItem> Timeline { get; }

    /// <summary>
    /// Trim removes the stray space left when the brand or the model is empty.
    /// </summary>
    public string Title => $"{Vehicle.Brand} {Vehicle.Model}".Trim();

    public string Subtitle =>
        $"{Vehicle.PlateNumber} · {Vehicle.Category} · {Vehicle.Year}";

    /// <summary>
    /// Example: fuel 20000, maintenance 15000 and incidents 5000 give 40000, formatted with N0 in
    /// the current culture.
    /// </summary>
    public string TotalOperatingCost =>
        $"{FuelCost + MaintenanceCost + IncidentCost:N0} DA";

    /// <summary>
    /// Example: revenue 120000 minus the same 40000 of costs gives 80000; the result can be
    /// negative.
    /// </summary>
    public string EstimatedMargin =>
        $"{EstimatedRevenue - FuelCost - MaintenanceCost - IncidentCost:N0} DA";

    public string ConsumptionText =>
        AverageConsumption is { } value ? $"{value:N1} L/100 km" : "—";

    /// <summary>
    /// The localized template receives the count as its first format argument.
    /// </summary>
    public string UpcomingLessonsText =>
        string.Format(Language["VehicleUpcomingCount"], UpcomingLessons);

    public bool HasSchedule => Schedule.Count > 0;
    public bool HasMileage => MileageEntries.Count > 0;
    public bool HasMaintenance => MaintenanceRecords.Count > 0;
    public bool HasFuel => FuelEntries.Count > 0;
    public bool HasDocuments => Documents.Count > 0;
    public bool HasIncidents => Incidents.Count > 0;
    public bool HasTimeline => Timeline.Count > 0;

    /// <summary>
    /// Any kind not listed, including null, falls back to the car icon.
    /// </summary>
    public MaterialDesignThemes.Wpf.PackIconKind VehicleIcon =>
        Vehicle.VehicleKind switch
        {
            "Motorcycle" => MaterialDesignThemes.Wpf.PackIconKind.MotorbikeElectric,
            "Truck" => MaterialDesignThemes.Wpf.PackIconKind.Truck,
            "Bus" => MaterialDesignThemes.Wpf.PackIconKind.Bus,
            "Tractor" => MaterialDesignThemes.Wpf.PackIconKind.Tractor,
            "Trailer" => MaterialDesignThemes.Wpf.PackIconKind.TruckTrailer,
            "Van" => MaterialDesignThemes.Wpf.PackIconKind.Van,
            "Special" => MaterialDesignThemes.Wpf.PackIconKind.Toolbox,
            _ => MaterialDesignThemes.Wpf.PackIconKind.Car
        };

    public async Task LoadAsync()
    {
        await using var db = _dbContextFactory.CreateDbContext();
        // If the vehicle row is no longer found, the instance already held is kept so the page
        // still has something to show.
        var currentVehicle = await db.Vehicles.AsNoTracking().SingleOrDefaultAsync(x => x.Id == Vehicle.Id)
            ?? Vehicle;
        Vehicle = currentVehicle;
        // Mileage, maintenance and fuel are capped at the 100 newest rows while documents and
        // incidents are loaded in full, so every sum and maximum computed later covers only what
        // is loaded here.
        Replace(MileageEntries, await db.VehicleMileageEntries.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id).OrderByDescending(x => x.RecordedOn).Take(100).ToListAsync());
        Replace(MaintenanceRecords, await db.VehicleMaintenanceRecords.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id).OrderByDescending(x => x.ServiceDate).Take(100).ToListAsync());
        Replace(FuelEntries, await db.VehicleFuelEntries.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id).OrderByDescending(x => x.FueledOn).Take(100).ToListAsync());
        Replace(Documents, await db.VehicleDocuments.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id).OrderByDescending(x => x.AddedOn).ToListAsync());
        Replace(Incidents, await db.VehicleIncidents.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id).OrderByDescending(x => x.IncidentOn).ToListAsync());
        // Read into a local before the query so the projection uses a plain string value.
        var unknownStudent = Language["UnknownStudent"];
        // Takes the 150 lessons with the latest start, which can include future ones, and resolves
        // student and instructor names with correlated subqueries; a missing instructor becomes an
        // empty string.
        var lessons = await db.Lessons.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id)
            .OrderByDescending(x => x.StartsAt).Take(150)
            .Select(x => new VehicleScheduleItem(
                x.Id,
                x.StartsAt,
                x.DurationMinutes,
                x.Status,
                x.LessonType,
                db.Students.Where(s => s.Id == x.StudentId).Select(s => s.FullName).FirstOrDefault() ?? unknownStudent,
                db.Instructors.Where(i => i.Id == x.InstructorId).Select(i => i.FullName).FirstOrDefault() ?? string.Empty))
            .ToListAsync();

        Replace(Schedule, lessons);
        // Order matters: metrics set CurrentMileage, which CalculateHealth compares against
        // maintenance due distances, and NotifyDerived runs last because the computed properties
        // depend on everything set before it.
        await CalculateMetricsAsync(db, lessons);
        BuildTimeline();
        CalculateHealth();
        NotifyDerived();
    }

    private async Task CalculateMetricsAsync(AppDbContext db, IReadOnlyList<VehicleScheduleItem> lessons)
    {
        // Takes the highest odometer across the three record kinds, e.g. mileage 48000,
        // maintenance 47500 and fuel 48200 give 48200; with no records it stays 0.
        CurrentMileage = Math.Max(
            MileageEntries.MaxBy(x => x.OdometerKm)?.OdometerKm ?? 0,
            Math.Max(
                MaintenanceRecords.MaxBy(x => x.OdometerKm)?.OdometerKm ?? 0,
                FuelEntries.MaxBy(x => x.OdometerKm)?.OdometerKm ?? 0));

        TotalLessons = lessons.Count;
        // Example: lessons of 90 and 60 minutes give 2.5 hours.
        TotalLessonHours = lessons.Sum(x => x.DurationMinutes) / 60.0;
        var localNow = AlgeriaBusinessTime.LocalNow;
        // A lesson counts as upcoming only if its status is a planned one and it starts at or
        // after the current local time.
        UpcomingLessons = lessons.Count(x => PlanningStatusPolicy.IsLessonPlanned(x.Status) && x.StartsAt >= localNow);

        // Sums run over the loaded rows only, so maintenance and fuel costs reflect at most the
        // 100 newest entries.
        FuelCost = FuelEntries.Sum(x => x.Cost);
        MaintenanceCost = MaintenanceRecords.Sum(x => x.Cost);
        IncidentCost = Incidents.Sum(x => x.Cost);

        var today = AlgeriaBusinessTime.Today;
        // The window runs from 30 days before today up to the end of today, 31 calendar days, and
        // each day counts once however many lessons it holds; 12 such days give 40 percent, and
        // the cap keeps a full window at 100.
        var utilizedLast30Days = lessons.Where(x => x.StartsAt >= today.AddDays(-30) && x.StartsAt < today.AddDays(1))
            .Select(x => x.StartsAt.Date).Distinct().Count();
        UtilizationPercent = Math.Min(100, utilizedLast30Days * 100.0 / 30);

        // Entries without an odometer are dropped and the rest sorted by distance.
        var fuelDistance = FuelEntries.Where(x => x.OdometerKm > 0).OrderBy(x => x.OdometerKm).ToList();
        // All litres are divided by the distance between the lowest and highest odometer: 40, 35
        // and 38 litres at 10000, 10500 and 11000 km give 113 / 1000 × 100 = 11.3 L/100 km.
        AverageConsumption = fuelDistance.Count >= 2 && fuelDistance[^1].OdometerKm > fuelDistance[0].OdometerKm
            ? (double)(fuelDistance.Sum(x => x.Liters) / (fuelDistance[^1].OdometerKm - fuelDistance[0].OdometerKm) * 100)
            : null;

        // This query is not limited to the 150 lessons loaded for the schedule, so revenue covers
        // every completed lesson on this vehicle.
        var lessonRows = await db.Lessons.AsNoTracking()
            .Where(x => x.VehicleId == Vehicle.Id && x.Status == PlanningStatusPolicy.LessonCompleted)
            .Select(x => new { x.StudentId })
            .ToListAsync();
        // Each student's price is read once, and their non-cancelled lessons are counted across
        // all vehicles, not only this one.
        var candidateIds = lessonRows.Select(x => x.StudentId).Distinct().ToArray();
        var students = await db.Students.AsNoTracking().Where(x => candidateIds.Contains(x.Id))
            .Select(x => new { x.Id, x.FinalPrice })
            .ToListAsync();
        var allCounts = await db.Lessons.AsNoTracking()
            .Where(x => candidateIds.Contains(x.StudentId) && x.Status != PlanningStatusPolicy.LessonCancelled)
            .GroupBy(x => x.StudentId)
            .Select(g => new { StudentId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.StudentId, x => x.Count);
        // Each completed lesson earns its student's price divided by that student's lesson count,
        // e.g. a price of 30000 over 10 lessons with 4 completed here adds 12000; a missing
        // student or a zero count adds nothing.
        EstimatedRevenue = lessonRows.Sum(row =>
        {
            var student = students.FirstOrDefault(x => x.Id == row.StudentId);
            return student != null && allCounts.TryGetValue(row.StudentId, out var count) && count != 0
                ? student.FinalPrice / count
                : decimal.Zero;
        });
    }

    private void CalculateHealth()
    {
        // An unavailable vehicle starts 35 points down, already at the boundary of the attention
        // band.
        var score = Vehicle.IsAvailable ? 100 : 65;
        var attentions = new List<(DateTime? Date, string Label)>();

        // Every non-null date is recorded as a candidate for NextAttention, even one that is not
        // yet close; only expired or near dates reduce the score.
        void CheckExpiry(DateTime? date, string label)
        {
            if (date is null)
            {
                return;
            }

            // An expired date costs 20 points and one due within the next 30 days costs 8; dates
            // further out cost nothing.
            if (date.Value.Date < AlgeriaBusinessTime.Today)
            {
                score -= 20;
            }
            else if (date.Value.Date <= AlgeriaBusinessTime.Today.AddDays(30))
            {
                score -= 8;
            }

            attentions.Add((date, label));
        }

        CheckExpiry(Vehicle.InsuranceExpiresOn, Language["InsuranceExpiresOn"]);
        CheckExpiry(Vehicle.TechnicalControlExpiresOn, Language["TechnicalControlExpiresOn"]);
        foreach (var document in Documents)
        {
            CheckExpiry(document.ExpiresOn, document.DocumentType);
        }

        // A maintenance item is overdue when its due date has passed or the current mileage has
        // reached its due distance, and each overdue item costs 18 points.
        foreach (var item in MaintenanceRecords.Where(x => x.NextDueOn.HasValue || x.NextDueKm.HasValue))
        {
            if ((item.NextDueOn.HasValue && item.NextDueOn.Value < AlgeriaBusinessTime.Today) ||
                (item.NextDueKm.HasValue && item.NextDueKm.Value <= CurrentMileage))
            {
                score -= 18;
            }

            // Items with only a due distance carry a null date and are therefore skipped when
            // NextAttention is picked.
            attentions.Add((item.NextDueOn, item.MaintenanceType));
        }

        // Open incidents cost 15 points once, however many are open.
        if (Incidents.Any(x => x.Status == "Open"))
        {
            score -= 15;
        }

        // Example: available (100), insurance expired (−20) and technical control due in 10 days
        // (−8) give 72, which falls in the attention band of 65 to 84.
        HealthScore = Math.Clamp(score, 0, 100);
        HealthLabel = HealthScore >= 85
            ? Language["VehicleHealthExcellent"]
            : HealthScore >= 65
                ? Language["VehicleHealthAttention"]
                : Language["VehicleHealthCritical"];
        // Picks the earliest dated entry, which may already be in the past, and shows it as label
        // and day/month/year.
        NextAttention = attentions.Where(x => x.Date.HasValue).OrderBy(x => x.Date)
            .Select(x => $"{x.Label} · {x.Date:dd/MM/yyyy}").FirstOrDefault() ?? Language["VehicleNoAttention"];
    }

    private void BuildTimeline()
    {
        // Every record kind gets its own icon and a pair of background and foreground hex colours
        // for the view.
        var entries = new List<VehicleTimelineItem>();
        entries.AddRange(Schedule.Select(x => new VehicleTimelineItem(
            MaterialDesignThemes.Wpf.PackIconKind.Steering,
            x.LessonType,
            $"{x.StudentName} · {x.InstructorName} · {x.Status}",
            x.StartsAt,
            "#E0F2FE",
            "#0369A1")));
        entries.AddRange(MileageEntries.Select(x => new VehicleTimelineItem(
            MaterialDesignThemes.Wpf.PackIconKind.Counter,
            $"{x.OdometerKm:N0} km",
            x.Notes,
            x.RecordedOn,
            "#EEF2FF",
            "#4F46E5")));
        entries.AddRange(MaintenanceRecords.Select(x => new VehicleTimelineItem(
            MaterialDesignThemes.Wpf.PackIconKind.Wrench,
            x.MaintenanceType,
            $"{x.Cost:N0} DA · {x.Provider}",
            x.ServiceDate,
            "#FEF3C7",
            "#B45309")));
        entries.AddRange(FuelEntries.Select(x => new VehicleTimelineItem(
            MaterialDesignThemes.Wpf.PackIconKind.GasStation,
            $"{x.Liters:N1} L",
            $"{x.Cost:N0} DA · {x.OdometerKm:N0} km",
            x.FueledOn,
            "#DCFCE7",
            "#15803D")));
        entries.AddRange(Documents.Select(x => new VehicleTimelineItem(
            MaterialDesignThemes.Wpf.PackIconKind.FileDocument,
            x.DocumentType,
            x.DocumentNumber,
            x.AddedOn,
            "#F3E8FF",
            "#7E22CE")));
        entries.AddRange(Incidents.Select(x => new VehicleTimelineItem(
            MaterialDesignThemes.Wpf.PackIconKind.Alert,
            x.Title,
            $"{x.Severity} · {x.Status} · {x.Cost:N0} DA",
            x.IncidentOn,
            "#FEE2E2",
            "#B91C1C")));
        // All kinds are merged and shown newest first by their own date field.
        Replace(Timeline, entries.OrderByDescending(x => x.When));
    }

    /// <summary>
    /// New mileage, maintenance and fuel records start from the current computed mileage.
    /// </summary>
    [RelayCommand]
    private Task AddMileageAsync() => EditOperationAsync(new VehicleOperationEditViewModel("Mileage", Language)
    {
        OdometerKm = CurrentMileage
    });

    [RelayCommand]
    private Task AddMaintenanceAsync() => EditOperationAsync(new VehicleOperationEditViewModel("Maintenance", Language)
    {
        OdometerKm = CurrentMileage,
        Status = "Completed"
    });

    [RelayCommand]
    private Task AddFuelAsync() => EditOperationAsync(new VehicleOperationEditViewModel("Fuel", Language)
    {
        OdometerKm = CurrentMileage
    });

    [RelayCommand]
    private Task AddDocumentAsync() => EditOperationAsync(new VehicleOperationEditViewModel("Document", Language));

    /// <summary>
    /// New incidents start as Open, which counts against the health score until the status changes.
    /// </summary>
    [RelayCommand]
    private Task AddIncidentAsync() => EditOperationAsync(new VehicleOperationEditViewModel("Incident", Language)
    {
        Status = "Open"
    });

    /// <summary>
    /// Used for existing rows: the record is wrapped in an editor carrying its Id, so saving
    /// updates rather than inserts.
    /// </summary>
    [RelayCommand]
    private async Task EditOperationAsync(object record)
        => await EditOperationAsync(VehicleOperationEditViewModel.From(record, Language));

    private async Task EditOperationAsync(VehicleOperationEditViewModel editor)
    {
        // Stops, in order, when the user cannot edit, no dialog host is set, the dialog is
        // cancelled, the input is invalid or the write demand is refused.
        if (!AppPermissionService.CanEdit || EditRecordDialogHost is null ||
            !await EditRecordDialogHost(editor) || !editor.IsValid || !TryDemandVehicleWrite())
        {
            return;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        // The stored file path is read before saving so the old file can be removed once the row
        // points elsewhere.
        string? previousDocumentPath = editor.Kind == "Document" && editor.Id > 0
            ? await db.VehicleDocuments.AsNoTracking()
                .Where(x => x.Id == editor.Id).Select(x => x.FilePath).SingleOrDefaultAsync()
            : null;
        string? copiedDocumentPath = null;
        bool copiedDocument = false;
        // The chosen file is copied into the managed folder unless it already lives there; IsNew
        // tells whether a fresh copy was made.
        if (editor.Kind == "Document")
        {
            if (!TryDemandVehicleWrite())
            {
                return;
            }

            var copy = CopyDocument(editor.FilePath);
            copiedDocumentPath = copy.Path;
            copiedDocument = copy.IsNew;
        }
        // The editor's Id is copied onto the new entity, so an existing row is matched by key and
        // overwritten with these values.
        object entity = editor.Kind switch
        {
            "Mileage" => new VehicleMileageEntry { Id = editor.Id, VehicleId = Vehicle.Id, RecordedOn = editor.Date, OdometerKm = editor.OdometerKm, Notes = editor.Notes.Trim() },
            "Maintenance" => new VehicleMaintenanceRecord { Id = editor.Id, VehicleId = Vehicle.Id, ServiceDate = editor.Date, MaintenanceType = editor.RecordType.Trim(), OdometerKm = editor.OdometerKm, Cost = editor.Cost, NextDueOn = editor.NextDueOn, NextDueKm = editor.NextDueKm, Provider = editor.Provider.Trim(), Status = editor.Status, Notes = editor.Notes.Trim() },
            "Fuel" => new VehicleFuelEntry { Id = editor.Id, VehicleId = Vehicle.Id, FueledOn = editor.Date, Liters = editor.Liters, Cost = editor.Cost, OdometerKm = editor.OdometerKm, Notes = editor.Notes.Trim() },
            "Document" => new VehicleDocument { Id = editor.Id, VehicleId = Vehicle.Id, DocumentType = editor.RecordType.Trim(), DocumentNumber = editor.DocumentNumber.Trim(), ExpiresOn = editor.NextDueOn, FilePath = copiedDocumentPath ?? string.Empty, AddedOn = editor.Date },
            "Incident" => new VehicleIncident { Id = editor.Id, VehicleId = Vehicle.Id, IncidentOn = editor.Date, Title = editor.RecordType.Trim(), Severity = editor.Severity, Cost = editor.Cost, Status = editor.Status, Notes = editor.Notes.Trim() },
            _ => throw new InvalidOperationException()
        };
        try
        {
            // Attaching the detached entity with an explicit state inserts it when Id is 0 and
            // updates every column otherwise.
            db.Entry(entity).State = editor.Id == 0 ? EntityState.Added : EntityState.Modified;
            await db.SaveChangesAsync();
        }
        catch
        {
            // A failed save removes only a copy made in this call, so no orphan file is left, and
            // the exception still propagates.
            if (copiedDocument && !string.IsNullOrWhiteSpace(copiedDocumentPath))
            {
                DeleteManagedDocument(copiedDocumentPath);
            }

            throw;
        }

        // The old file is deleted only after a successful save and only if the saved path differs,
        // compared ignoring case.
        if (!string.IsNullOrWhiteSpace(previousDocumentPath) &&
            entity is VehicleDocument savedDocument &&
            !string.Equals(previousDocumentPath, savedDocument.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            DeleteManagedDocument(previousDocumentPath);
        }

        // The audit entry records whether the row was created or updated along with the plate and
        // record kind.
        await AuditLogService.RecordAsync(_dbContextFactory, editor.Id == 0 ? "vehicle_record_created" : "vehicle_record_updated",
            "vehicles", $"{Vehicle.PlateNumber} · {editor.Kind}", Vehicle.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteOperationAsync(object record)
    {
        // Requires the delete permission and an explicit Yes in the confirmation box.
        if (!AppPermissionService.CanDeleteRecords || PribeVoMessageBox.Show(
                Language["VehicleDeleteRecordConfirm"], Language["Delete"],
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        // Remove attaches the detached record and marks it deleted, so the row is removed by its
        // key.
        db.Remove(record);
        await db.SaveChangesAsync();
        // The file is removed only after the row is gone, and DeleteManagedDocument ignores paths
        // outside the managed folder.
        if (record is VehicleDocument document)
        {
            DeleteManagedDocument(document.FilePath);
        }

        await AuditLogService.RecordAsync(_dbContextFactory, "vehicle_record_deleted", "vehicles",
            Vehicle.PlateNumber, Vehicle.Id, record.GetType().Name);
        await LoadAsync();
    }

    [RelayCommand]
    private void OpenDocument(VehicleDocument document)
    {
        // Shell execution opens the file with the application registered for its type; a missing
        // file does nothing.
        if (!string.IsNullOrWhiteSpace(document.FilePath) && File.Exists(document.FilePath))
        {
            Process.Start(new ProcessStartInfo(document.FilePath) { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private async Task EditVehicleAsync()
    {
        if (EditVehicleCallback is not null)
        {
            await EditVehicleCallback();
        }

        // Reloads even without a callback, so the page is refreshed from the database.
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ScheduleLessonAsync()
    {
        if (ScheduleLessonCallback is not null)
        {
            await ScheduleLessonCallback();
        }

        await LoadAsync();
    }

    private bool TryDemandVehicleWrite()
    {
        try
        {
            // Without a callback the demand cannot be checked and the exception thrown here leaves
            // the method.
            if (DemandOperation is null)
            {
                throw new DataPermissionException(Language["PermissionDenied"]);
            }
            // Both demands must pass: editing rights and administration rights.
            DemandOperation(AppOperation.Edit);
            DemandOperation(AppOperation.ManageAdministration);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private (string Path, bool IsNew) CopyDocument(string? source)
    {
        // A missing or empty source is returned unchanged and marked not new, so the record keeps
        // that path or an empty one.
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return (source ?? string.Empty, false);
        }

        var root = GetManagedDocumentRoot();
        Directory.CreateDirectory(root);
        // A file already inside this vehicle's folder is reused rather than copied again.
        if (IsManagedDocument(source))
        {
            return (Path.GetFullPath(source), false);
        }

        // A new GUID name keeps the original extension and avoids clashes; the copy refuses to
        // overwrite an existing file.
        var destination = Path.Combine(root, $"{Guid.NewGuid():N}{Path.GetExtension(source)}");
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(source, destination, false);
        }

        return (destination, true);
    }

    /// <summary>
    /// Each vehicle has its own folder, named by its Id, under the user's local application data.
    /// </summary>
    private string GetManagedDocumentRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo", "VehicleDocuments", Vehicle.Id.ToString());

    private bool IsManagedDocument(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // The trailing separator stops a folder such as …\12 from matching a path inside …\123.
        var root = Path.GetFullPath(GetManagedDocumentRoot()).TrimEnd(Path.DirectorySeparatorChar) +
                   Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private void DeleteManagedDocument(string? path)
    {
        try
        {
            // Only existing files inside the managed folder are deleted; I/O and access errors are
            // swallowed so a locked file does not undo a completed database change.
            if (File.Exists(path) && IsManagedDocument(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void NotifyDerived()
    {
        // These properties are computed from Vehicle or collection counts and do not raise change
        // events on their own.
        foreach (var property in new[]
        {
            nameof(Title), nameof(Subtitle), nameof(TotalOperatingCost), nameof(EstimatedMargin), nameof(ConsumptionText),
            nameof(UpcomingLessonsText), nameof(HasSchedule), nameof(HasMileage), nameof(HasMaintenance),
            nameof(HasFuel), nameof(HasDocuments), nameof(HasIncidents), nameof(HasTimeline), nameof(VehicleIcon)
        })
        {
            OnPropertyChanged(property);
        }
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // Clears and refills the same instance so bindings keep working; the view sees a reset
        // followed by one add per item.
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
