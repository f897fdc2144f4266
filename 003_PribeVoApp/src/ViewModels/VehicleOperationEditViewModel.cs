/*
 * One view model backs the edit dialog for five kinds of vehicle record: mileage, maintenance,
 * fuel, document and incident. The kind string fixed at construction decides which field groups
 * the dialog shows through the Has flags, which title resource is used and which rule IsValid
 * applies. From builds an instance from a stored record by matching its runtime type and copying
 * its fields into the shared observable properties. Fields a kind does not use keep their
 * defaults.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class VehicleOperationEditViewModel(string kind, PribeVo.Core.Services.ILanguageService language) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Starts at the current Algeria business time; From overwrites it with the record's own date.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DateTime date = AlgeriaBusinessTime.LocalNow;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int odometerKm;
    /// <summary>
    /// Holds the maintenance type, the document type or the incident title, depending on Kind.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string recordType = string.Empty;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private decimal cost;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private decimal liters;
    /// <summary>
    /// For documents this carries the expiry date rather than a service due date.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DateTime? nextDueOn;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int? nextDueKm;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string provider = string.Empty;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string status = string.Empty;
    /// <summary>
    /// Defaults to "Medium"; of the records From handles, only an incident overwrites it.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string severity = "Medium";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string documentNumber = string.Empty;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string filePath = string.Empty;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string notes = string.Empty;

    public string Kind { get; } = kind;
    public PribeVo.Core.Services.ILanguageService Language { get; } = language;
    /// <summary>
    /// Stays 0 unless set; From copies the stored record's id here.
    /// </summary>
    public int Id { get; set; }
    public bool IsMileage => Kind == "Mileage";
    public bool IsMaintenance => Kind == "Maintenance";
    public bool IsFuel => Kind == "Fuel";
    public bool IsDocument => Kind == "Document";
    public bool IsIncident => Kind == "Incident";
    public bool HasOdometer => IsMileage || IsMaintenance || IsFuel;
    public bool HasRecordType => IsMaintenance || IsDocument || IsIncident;
    public bool HasStatus => IsMaintenance || IsIncident;
    /// <summary>
    /// The resource key is built from Kind, so "Fuel" looks up "VehicleFuelDialogTitle".
    /// </summary>
    public string Title => Language[$"Vehicle{Kind}DialogTitle"];
    /// <summary>
    /// Computed on each read. A fuel entry needs positive liters and a non-negative cost, so 40
    /// liters at cost 0 passes. An unrecognised kind is never valid.
    /// </summary>
    public bool IsValid => Kind switch
    {
        "Mileage" => OdometerKm > 0,
        "Maintenance" => !string.IsNullOrWhiteSpace(RecordType),
        "Fuel" => Liters > 0 && Cost >= 0,
        "Document" => !string.IsNullOrWhiteSpace(RecordType),
        "Incident" => !string.IsNullOrWhiteSpace(RecordType),
        _ => false
    };

    /// <summary>
    /// A null record or an unhandled type reaches the discard arm and throws
    /// ArgumentOutOfRangeException. The document arm copies no notes, so Notes stays empty for
    /// documents.
    /// </summary>
    public static VehicleOperationEditViewModel From(object record, PribeVo.Core.Services.ILanguageService language) => record switch
    {
        VehicleMileageEntry mileage => new("Mileage", language)
        {
            Id = mileage.Id,
            Date = mileage.RecordedOn,
            OdometerKm = mileage.OdometerKm,
            Notes = mileage.Notes
        },
        VehicleMaintenanceRecord maintenance => new("Maintenance", language)
        {
            Id = maintenance.Id,
            Date = maintenance.ServiceDate,
            RecordType = maintenance.MaintenanceType,
            OdometerKm = maintenance.OdometerKm,
            Cost = maintenance.Cost,
            NextDueOn = maintenance.NextDueOn,
            NextDueKm = maintenance.NextDueKm,
            Provider = maintenance.Provider,
            Status = maintenance.Status,
            Notes = maintenance.Notes
        },
        VehicleFuelEntry fuel => new("Fuel", language)
        {
            Id = fuel.Id,
            Date = fuel.FueledOn,
            Liters = fuel.Liters,
            Cost = fuel.Cost,
            OdometerKm = fuel.OdometerKm,
            Notes = fuel.Notes
        },
        VehicleDocument document => new("Document", language)
        {
            Id = document.Id,
            Date = document.AddedOn,
            RecordType = document.DocumentType,
            DocumentNumber = document.DocumentNumber,
            NextDueOn = document.ExpiresOn,
            FilePath = document.FilePath
        },
        VehicleIncident incident => new("Incident", language)
        {
            Id = incident.Id,
            Date = incident.IncidentOn,
            RecordType = incident.Title,
            Severity = incident.Severity,
            Cost = incident.Cost,
            Status = incident.Status,
            Notes = incident.Notes
        },
        _ => throw new ArgumentOutOfRangeException(nameof(record))
    };
}
