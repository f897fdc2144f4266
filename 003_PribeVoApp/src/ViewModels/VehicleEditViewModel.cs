/*
 * Backs the vehicle create/edit form. Text fields, option lists and validation text are bound
 * properties, and IDataErrorInfo reports plate errors. Typing a brand or model filters catalog
 * suggestions, reorders them by history boost, and runs VehicleTypeDetector, which may overwrite
 * VehicleKind and Category unless the user already picked those by hand. A set of private flags
 * tells change handlers whether a write came from the user, from a suggestion or from an
 * option-list rebuild. When the language changes, the option lists are rebuilt and localized text
 * is re-raised; FromEntity and ToEntity convert to and from the Vehicle model.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class VehicleEditViewModel : ObservableObject, IDataErrorInfo
{
    /// <summary>
    /// True while this class writes Brand, Model, VehicleKind or Category itself, so change
    /// handlers neither record a manual choice nor start another detection pass.
    /// </summary>
    private bool _applyingSuggestion;
    /// <summary>
    /// Marks which text box is being edited; change handlers reopen only the matching suggestion
    /// popup.
    /// </summary>
    private bool _brandInputActive;
    private bool _modelInputActive;
    /// <summary>
    /// Once true, automatic (non-explicit) detection stops overwriting VehicleKind.
    /// </summary>
    private bool _vehicleKindManuallySelected;
    private bool _permitCategoryManuallySelected;
    /// <summary>
    /// True while the option collections are rebuilt; during that time the handlers for
    /// VehicleKind, Category and Status undo any write by restoring the values saved in the three
    /// fields below.
    /// </summary>
    private bool _refreshingChoiceOptions;
    private string _vehicleKindBeforeRefresh = string.Empty;
    private string _categoryBeforeRefresh = string.Empty;
    private string _statusBeforeRefresh = string.Empty;

    [ObservableProperty]
    private int id;

    /// <summary>
    /// The only field with a per-column error through the indexer; it also feeds the validation and
    /// profile properties it notifies.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(PlateNumberValidationMessage), nameof(HasPlateNumberValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfilePlate))]
    private string plateNumber = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfileName), nameof(ProfileBrand))]
    private string brand = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfileName))]
    private string model = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfileKind))]
    private string vehicleKind = "Car";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfileCategory))]
    private string category = "B";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfileYear))]
    private int year = AlgeriaBusinessTime.Today.Year;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfileInsuranceDate))]
    private DateTime? insuranceExpiresOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProfileTechnicalControlDate))]
    private DateTime? technicalControlExpiresOn;

    /// <summary>
    /// Holds the stored value of a StatusOptions entry, not its label; "Disponible" also drives
    /// IsProfileAvailable and IsAvailable in ToEntity.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(ProfileStatus), nameof(IsProfileAvailable))]
    private string status = "Disponible";

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string detectionSummary = string.Empty;

    [ObservableProperty]
    private bool hasSmartSuggestion;

    [ObservableProperty]
    private string detectedBrand = string.Empty;

    /// <summary>
    /// Message set from outside through ShowInputValidationError; when it is not blank it replaces
    /// ValidationMessage in FormValidationMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage), nameof(HasFormValidationMessage))]
    private string inputValidationMessage = string.Empty;

    [ObservableProperty]
    private int detectionConfidencePercent;

    [ObservableProperty]
    private bool isBrandSuggestionsOpen;

    [ObservableProperty]
    private bool isModelSuggestionsOpen;

    /// <summary>
    /// True after a brand is taken from a suggestion, confirmed manually or loaded from an entity;
    /// user typing in Brand clears it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUseManualBrand))]
    [NotifyCanExecuteChangedFor(nameof(UseManualBrandCommand))]
    private bool hasSelectedBrand;

    /// <summary>
    /// The same collection instances stay bound for the object's lifetime; RefreshChoiceOptions
    /// refills them with ChoiceOption value/label pairs.
    /// </summary>
    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = [];
    public ObservableCollection<ChoiceOption> VehicleKindOptions { get; } = [];
    public ObservableCollection<ChoiceOption> StatusOptions { get; } = [];
    public ObservableCollection<VehicleBrandSuggestion> BrandSuggestions { get; } = [];
    public ObservableCollection<VehicleModelSuggestion> ModelSuggestions { get; } = [];

    /// <summary>
    /// RefreshChoiceOptions runs first because ValidationMessage and the Profile properties look
    /// values up in these lists.
    /// </summary>
    public VehicleEditViewModel(ILanguageService language)
    {
        Language = language;
        RefreshChoiceOptions();
        DetectionSummary = Language["VehicleDetectionUnknown"];

        // A language change retranslates the option labels and re-raises every localized property;
        // "Item[]" makes bindings query the indexer again, so the plate error appears in the new
        // language.
        Language.PropertyChanged += (_, _) =>
        {
            RefreshChoiceOptions();
            UpdateDetectionSummary();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(DetectionConfidenceText));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(PlateNumberValidationMessage));
            OnPropertyChanged(nameof(HasPlateNumberValidationMessage));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            RefreshProfileSummary();
            OnPropertyChanged("Item[]");
        };
    }

    public ILanguageService Language { get; }
    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewVehicle"] : Language["Edit"];
    public string SubTitle => Language["VehicleFile"];
    public string ProfileName
    {
        get
        {
            // Joins the non-blank trimmed parts; Brand " Renault " with a blank Model gives
            // "Renault", and if both are blank the localized new-vehicle title is used.
            var value = string.Join(" ", new[] { Brand, Model }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim()));
            return string.IsNullOrWhiteSpace(value) ? Language["NewVehicle"] : value;
        }
    }
    public string ProfilePlate => string.IsNullOrWhiteSpace(PlateNumber)
        ? Language["VehicleEditorPlatePlaceholder"]
        : PlateNumber.Trim();
    public string ProfileBrand => Brand?.Trim() ?? string.Empty;
    public string ProfileYear => Year.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Shows the translated label, or the raw value if it matches no option.
    /// </summary>
    public string ProfileKind => VehicleKindOptions.FirstOrDefault(option => option.Value == VehicleKind)?.Label ?? VehicleKind ?? string.Empty;
    public string ProfileStatus => StatusOptions.FirstOrDefault(option => option.Value == Status)?.Label ?? Status ?? string.Empty;
    public string ProfileCategory => Category?.Trim() ?? string.Empty;
    public string ProfileInsuranceDate => FormatProfileDate(InsuranceExpiresOn);
    public string ProfileTechnicalControlDate => FormatProfileDate(TechnicalControlExpiresOn);
    public bool IsProfileAvailable => Status == "Disponible";
    public string OptionalInsuranceLabel => string.Format(Language["VehicleEditorOptionalLabelFormat"], Language["InsuranceExpiresOn"]);
    public string OptionalTechnicalControlLabel => string.Format(Language["VehicleEditorOptionalLabelFormat"], Language["TechnicalControlExpiresOn"]);
    public string OptionalNotesLabel => string.Format(Language["VehicleEditorOptionalLabelFormat"], Language["Notes"]);
    /// <summary>
    /// Prefers the detector's brand, then the typed brand, then an em dash; DetectedBrandInitial
    /// uses that dash to return "?", and in the other cases the text is non-blank, so [..1] has a
    /// character to take.
    /// </summary>
    public string DetectedBrandDisplay => string.IsNullOrWhiteSpace(DetectedBrand)
        ? string.IsNullOrWhiteSpace(Brand) ? "—" : Brand.Trim()
        : DetectedBrand;
    public string DetectedBrandInitial => DetectedBrandDisplay == "—"
        ? "?"
        : DetectedBrandDisplay[..1].ToUpperInvariant();
    /// <summary>
    /// Zero or negative confidence shows a hint asking for a model instead of a percentage.
    /// </summary>
    public string DetectionConfidenceText => DetectionConfidencePercent <= 0
        ? Language["VehicleDetectionNeedsModel"]
        : string.Format(Language["VehicleDetectionConfidence"], DetectionConfidencePercent);

    public string PlateNumberValidationMessage => string.IsNullOrWhiteSpace(PlateNumber)
        ? Language["VehiclePlateRequired"]
        : string.Empty;

    public bool HasPlateNumberValidationMessage => !string.IsNullOrWhiteSpace(PlateNumberValidationMessage);

    /// <summary>
    /// Object-level IDataErrorInfo error is the full-form message.
    /// </summary>
    public string Error => ValidationMessage;

    /// <summary>
    /// Only PlateNumber gets a per-field error; any other column name returns empty.
    /// </summary>
    public string this[string columnName] => columnName == nameof(PlateNumber)
        ? PlateNumberValidationMessage
        : string.Empty;

    public bool IsValid => string.IsNullOrWhiteSpace(ValidationMessage);
    public string FormValidationMessage => !string.IsNullOrWhiteSpace(InputValidationMessage)
        ? InputValidationMessage
        : ValidationMessage;
    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    /// <summary>
    /// Checks run in a fixed order and return the first failure, so a blank plate hides a blank
    /// brand. For the year, if the current year is Y, then 1886 to Y+1 pass and Y+2 fails.
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            if (HasPlateNumberValidationMessage)
            {
                return PlateNumberValidationMessage;
            }

            // Compares with option values, not labels, so a translated label never counts as
            // valid.
            if (!VehicleKindOptions.Any(option => option.Value == VehicleKind))
            {
                return Language["VehicleKindRequired"];
            }

            if (string.IsNullOrWhiteSpace(Brand))
            {
                return Language["VehicleBrandRequired"];
            }

            if (string.IsNullOrWhiteSpace(Model))
            {
                return Language["VehicleModelRequired"];
            }

            if (Year < 1886 || Year > AlgeriaBusinessTime.Today.Year + 1)
            {
                return string.Format(Language["VehicleYearInvalid"], AlgeriaBusinessTime.Today.Year + 1);
            }

            if (!StatusOptions.Any(option => option.Value == Status))
            {
                return Language["VehicleStatusRequired"];
            }

            if (!CategoryOptions.Any(option => option.Value == Category))
            {
                return Language["VehicleCategoryRequired"];
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Lets the user keep a typed brand that was not picked from the suggestions.
    /// </summary>
    public bool CanUseManualBrand => !HasSelectedBrand && !string.IsNullOrWhiteSpace(Brand);

    /// <summary>
    /// Lets the view report a parse or input error the bound properties cannot express.
    /// </summary>
    public void ShowInputValidationError(string message)
    {
        InputValidationMessage = message;
    }

    public void ClearInputValidationError()
    {
        InputValidationMessage = string.Empty;
    }

    /// <summary>
    /// Unknown kinds fall back to the car icon, the same as "Special".
    /// </summary>
    public PackIconKind VehicleIcon => VehicleKind switch
    {
        "Motorcycle" => PackIconKind.MotorcycleElectric,
        "Truck" => PackIconKind.Truck,
        "Bus" => PackIconKind.Bus,
        "Tractor" => PackIconKind.Tractor,
        "Trailer" => PackIconKind.TruckTrailer,
        "Van" => PackIconKind.VanUtility,
        "Special" => PackIconKind.Car,
        _ => PackIconKind.Car
    };

    /// <summary>
    /// _applyingSuggestion is set first in the initializer so the later assignments run with
    /// handlers that skip detection and manual marking. A blank stored kind is derived from the
    /// category. Afterwards both manual flags are forced true so later automatic detection keeps
    /// the stored kind and category, and detection runs here only to fill the brand, confidence and
    /// summary display.
    /// </summary>
    public static VehicleEditViewModel FromEntity(Vehicle vehicle, ILanguageService language)
    {
        var viewModel = new VehicleEditViewModel(language)
        {
            _applyingSuggestion = true,
            Id = vehicle.Id,
            PlateNumber = vehicle.PlateNumber,
            Brand = vehicle.Brand,
            Model = vehicle.Model,
            VehicleKind = string.IsNullOrWhiteSpace(vehicle.VehicleKind) ? KindFromCategory(vehicle.Category) : vehicle.VehicleKind,
            Category = vehicle.Category,
            Year = vehicle.Year,
            InsuranceExpiresOn = vehicle.InsuranceExpiresOn,
            TechnicalControlExpiresOn = vehicle.TechnicalControlExpiresOn,
            Status = vehicle.Status,
            Notes = vehicle.Notes
        };
        viewModel._applyingSuggestion = false;
        // A loaded non-blank brand counts as chosen, so the manual-brand command starts disabled.
        viewModel.HasSelectedBrand = !string.IsNullOrWhiteSpace(viewModel.Brand);
        viewModel._vehicleKindManuallySelected = true;
        viewModel._permitCategoryManuallySelected = true;
        var suggestion = VehicleTypeDetector.Detect(viewModel.Brand, viewModel.Model);
        viewModel.HasSmartSuggestion = suggestion.IsKnown;
        viewModel.ApplyDetectionPresentation(suggestion);
        viewModel.UpdateDetectionSummary();
        viewModel.RefreshProfileSummary();
        return viewModel;
    }

    /// <summary>
    /// Text fields are trimmed; VehicleKind and Status are option values and are stored as they
    /// are, and IsAvailable follows Status.
    /// </summary>
    public Vehicle ToEntity() => new()
    {
        Id = Id,
        PlateNumber = PlateNumber.Trim(),
        Brand = Brand.Trim(),
        Model = Model.Trim(),
        VehicleKind = VehicleKind,
        Category = Category.Trim(),
        Year = Year,
        InsuranceExpiresOn = InsuranceExpiresOn,
        TechnicalControlExpiresOn = TechnicalControlExpiresOn,
        Status = Status,
        IsAvailable = Status == "Disponible",
        Notes = Notes.Trim()
    };

    /// <summary>
    /// The guard stops a nested rebuild. The current selections are saved before the lists change,
    /// so the change handlers can restore them if a rebuild writes to the bound properties.
    /// </summary>
    private void RefreshChoiceOptions()
    {
        if (_refreshingChoiceOptions)
        {
            return;
        }

        _vehicleKindBeforeRefresh = VehicleKind;
        _categoryBeforeRefresh = Category;
        _statusBeforeRefresh = Status;

        _refreshingChoiceOptions = true;
        try
        {
        // Category codes are their own labels and are not translated.
        ReplaceOptions(CategoryOptions,
        [
        new ChoiceOption("A1", "A1"),
        new ChoiceOption("A", "A"),
        new ChoiceOption("B", "B"),
        new ChoiceOption("B(E)", "B(E)"),
        new ChoiceOption("C1", "C1"),
        new ChoiceOption("C1(E)", "C1(E)"),
        new ChoiceOption("C", "C"),
        new ChoiceOption("C(E)", "C(E)"),
        new ChoiceOption("D", "D"),
        new ChoiceOption("D(E)", "D(E)"),
        new ChoiceOption("F", "F")
        ]);

        // Values are fixed keys used by VehicleIcon, KindFromCategory and the detector; only the
        // labels are translated.
        ReplaceOptions(VehicleKindOptions,
        [
        new ChoiceOption("Motorcycle", Language["VehicleKindMotorcycle"]),
        new ChoiceOption("Car", Language["VehicleKindCar"]),
        new ChoiceOption("Van", Language["VehicleKindVan"]),
        new ChoiceOption("Truck", Language["VehicleKindTruck"]),
        new ChoiceOption("Bus", Language["VehicleKindBus"]),
        new ChoiceOption("Tractor", Language["VehicleKindTractor"]),
        new ChoiceOption("Trailer", Language["VehicleKindTrailer"]),
        new ChoiceOption("Special", Language["VehicleKindSpecial"])
        ]);

        // Values are the stored status strings; only labels follow the language.
        ReplaceOptions(StatusOptions,
        [
        new ChoiceOption("Disponible", Language["AvailableStatus"]),
        new ChoiceOption("En maintenance", Language["MaintenanceStatus"]),
        new ChoiceOption("Hors service", Language["OutOfServiceStatus"]),
        new ChoiceOption("Retire", Language["RetiredStatus"])
        ]);
        }
        finally
        {
            // Clearing in finally means an exception while building labels does not leave later
            // property writes being reverted.
            _refreshingChoiceOptions = false;
        }

        // Re-raised after the rebuild so selectors match the preserved values against the new
        // items.
        OnPropertyChanged(nameof(VehicleKind));
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(Status));
    }

    /// <summary>
    /// The explicit command drops both manual flags, so detection may overwrite kind and category.
    /// </summary>
    [RelayCommand]
    private void DetectVehicleType()
    {
        _vehicleKindManuallySelected = false;
        _permitCategoryManuallySelected = false;
        DetectVehicleType(explicitRequest: true);
    }

    /// <summary>
    /// Opens the brand popup only when there are matches, and closes the model popup so only one
    /// list shows.
    /// </summary>
    public void BeginBrandInput()
    {
        _brandInputActive = true;
        _modelInputActive = false;
        IsModelSuggestionsOpen = false;
        RefreshBrandSuggestions(Brand);
        IsBrandSuggestionsOpen = BrandSuggestions.Count > 0;
    }

    public void BeginModelInput()
    {
        _modelInputActive = true;
        _brandInputActive = false;
        IsBrandSuggestionsOpen = false;
        RefreshModelSuggestions(Model);
        IsModelSuggestionsOpen = ModelSuggestions.Count > 0;
    }

    /// <summary>
    /// The guard keeps OnBrandChanged from clearing HasSelectedBrand and from detecting on its own.
    /// _brandInputActive is cleared first so that handler does not reopen the popup. Model
    /// suggestions are then refiltered for the new brand, and detection runs once.
    /// </summary>
    public void AcceptBrandSuggestion(VehicleBrandSuggestion suggestion)
    {
        _brandInputActive = false;
        _applyingSuggestion = true;
        Brand = suggestion.Brand;
        _applyingSuggestion = false;
        HasSelectedBrand = true;
        IsBrandSuggestionsOpen = false;
        RefreshModelSuggestions(Model);
        DetectVehicleType(explicitRequest: false);
    }

    private bool CanChooseManualBrand() => CanUseManualBrand;

    /// <summary>
    /// Enabled only while a brand is typed and not yet confirmed; it keeps the text as typed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanChooseManualBrand))]
    private void UseManualBrand()
    {
        _brandInputActive = false;
        HasSelectedBrand = true;
        IsBrandSuggestionsOpen = false;
        RefreshModelSuggestions(Model);
    }

    /// <summary>
    /// All four values are written under the guard, so OnVehicleKindChanged neither marks a manual
    /// kind nor derives a category. Both manual flags are then cleared so the detection pass that
    /// follows may apply its result.
    /// </summary>
    public void AcceptModelSuggestion(VehicleModelSuggestion suggestion)
    {
        _brandInputActive = false;
        _modelInputActive = false;
        _applyingSuggestion = true;
        Brand = suggestion.Brand;
        Model = suggestion.Model;
        VehicleKind = suggestion.VehicleKind;
        Category = suggestion.PermitCategory;
        _applyingSuggestion = false;
        HasSelectedBrand = true;
        _vehicleKindManuallySelected = false;
        _permitCategoryManuallySelected = false;
        IsBrandSuggestionsOpen = false;
        IsModelSuggestionsOpen = false;
        DetectVehicleType(explicitRequest: false);
        OnPropertyChanged(nameof(VehicleIcon));
    }

    /// <summary>
    /// Takes up to 8 catalog matches and reorders them by history boost, highest first, keeping
    /// catalog order for ties; boosts [0, 3, 0] give the order second, first, third. It only
    /// reorders, so a boosted brand outside those 8 stays out.
    /// </summary>
    private void RefreshBrandSuggestions(string? query)
    {
        var scored = VehicleCatalog.SearchBrands(query, 8)
            .Select((item, i) => new { item, i, boost = VehicleSuggestionHistory.GetBoost(item.Brand, null) })
            .OrderByDescending(x => x.boost).ThenBy(x => x.i);
        ReplaceOptions(BrandSuggestions, scored.Select(x => x.item));
    }

    /// <summary>
    /// Model suggestions are limited to the current Brand, so a brand change must refilter them.
    /// </summary>
    private void RefreshModelSuggestions(string? query)
    {
        var scored = VehicleCatalog.SearchModels(Brand, query, 8)
            .Select((item, i) => new { item, i, boost = VehicleSuggestionHistory.GetBoost(item.Brand, item.Model) })
            .OrderByDescending(x => x.boost).ThenBy(x => x.i);
        ReplaceOptions(ModelSuggestions, scored.Select(x => x.item));
    }

    /// <summary>
    /// The brand and confidence display is always updated. If the kind was chosen by hand and this
    /// is not an explicit request, kind and category stay unchanged and confidence drops to 0 when
    /// the detector is unsure or disagrees. If the detector does not know the vehicle, only the
    /// summary changes; otherwise the kind is written, and the category is written only when it was
    /// not chosen by hand or the user asked.
    /// </summary>
    private void DetectVehicleType(bool explicitRequest)
    {
        if (_applyingSuggestion)
        {
            return;
        }

        var suggestion = VehicleTypeDetector.Detect(Brand, Model);
        ApplyDetectionPresentation(suggestion);
        HasSmartSuggestion = suggestion.IsKnown;
        if (_vehicleKindManuallySelected && !explicitRequest)
        {
            if (!suggestion.IsKnown || !string.Equals(suggestion.VehicleKind, VehicleKind, StringComparison.Ordinal))
            {
                DetectionConfidencePercent = 0;
                OnPropertyChanged(nameof(DetectionConfidenceText));
            }

            UpdateDetectionSummary();
            return;
        }

        if (!suggestion.IsKnown)
        {
            DetectionSummary = suggestion.IsBrandKnown
                ? string.Format(Language["VehicleDetectionBrandOnly"], suggestion.DetectedBrand)
                : Language["VehicleDetectionUnknown"];
            return;
        }

        // The guard stops OnVehicleKindChanged from marking the kind as manual and from replacing
        // Category with its own kind-based permit.
        _applyingSuggestion = true;
        VehicleKind = suggestion.VehicleKind;
        if (!_permitCategoryManuallySelected || explicitRequest)
        {
            Category = suggestion.PermitCategory;
        }

        _applyingSuggestion = false;
        OnPropertyChanged(nameof(VehicleIcon));
        UpdateDetectionSummary();
    }

    /// <summary>
    /// Format arguments are, in order: displayed brand, kind label, category, confidence.
    /// </summary>
    private void UpdateDetectionSummary()
    {
        var kindLabel = VehicleKindOptions.FirstOrDefault(option => option.Value == VehicleKind)?.Label ?? VehicleKind;
        DetectionSummary = string.Format(Language["VehicleDetectionResult"], DetectedBrandDisplay, kindLabel, Category, DetectionConfidencePercent);
    }

    /// <summary>
    /// Dates always use dd/MM/yyyy with the invariant culture, whatever the UI language; null shows
    /// the localized "not provided" text.
    /// </summary>
    private string FormatProfileDate(DateTime? date) => date is null
        ? Language["VehicleEditorNotProvided"]
        : date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Used after loading and after a language change, when many profile values change at once.
    /// </summary>
    private void RefreshProfileSummary()
    {
        OnPropertyChanged(nameof(ProfileName));
        OnPropertyChanged(nameof(ProfilePlate));
        OnPropertyChanged(nameof(ProfileBrand));
        OnPropertyChanged(nameof(ProfileYear));
        OnPropertyChanged(nameof(ProfileKind));
        OnPropertyChanged(nameof(ProfileStatus));
        OnPropertyChanged(nameof(ProfileCategory));
        OnPropertyChanged(nameof(ProfileInsuranceDate));
        OnPropertyChanged(nameof(ProfileTechnicalControlDate));
        OnPropertyChanged(nameof(IsProfileAvailable));
        OnPropertyChanged(nameof(OptionalInsuranceLabel));
        OnPropertyChanged(nameof(OptionalTechnicalControlLabel));
        OnPropertyChanged(nameof(OptionalNotesLabel));
    }

    /// <summary>
    /// DetectedBrand and the confidence value feed computed properties, so those are raised by
    /// hand.
    /// </summary>
    private void ApplyDetectionPresentation(VehicleTypeSuggestion suggestion)
    {
        DetectedBrand = suggestion.DetectedBrand;
        DetectionConfidencePercent = suggestion.ConfidencePercent;
        OnPropertyChanged(nameof(DetectedBrandDisplay));
        OnPropertyChanged(nameof(DetectedBrandInitial));
        OnPropertyChanged(nameof(DetectionConfidenceText));
    }

    /// <summary>
    /// Case-insensitive; "c1(e)" gives Truck, and "B" or any unlisted code gives Car. Used only
    /// when a stored vehicle has no kind.
    /// </summary>
    private static string KindFromCategory(string category) => category.ToUpperInvariant() switch
    {
        "A1" or "A" => "Motorcycle",
        "C1" or "C1(E)" or "C(E)" or "C" => "Truck",
        "D(E)" or "D" => "Bus",
        "F" => "Tractor",
        "B(E)" => "Trailer",
        _ => "Car"
    };

    /// <summary>
    /// Leaves the collection untouched when the new items equal the current ones under the element
    /// type's equality, which avoids a clear and refill of the bound list. C# picks this overload
    /// over the generic one for ChoiceOption collections.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<ChoiceOption> target, IEnumerable<ChoiceOption> options)
    {
        var allOptions = options.ToArray();
        if (target.SequenceEqual(allOptions))
        {
            return;
        }

        target.Clear();
        foreach (var option in allOptions)
        {
            target.Add(option);
        }
    }

    /// <summary>
    /// Always clears and refills; used for suggestion lists.
    /// </summary>
    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> options)
    {
        target.Clear();
        foreach (var option in options)
        {
            target.Add(option);
        }
    }

    /// <summary>
    /// User typing un-confirms the brand. Both suggestion lists are refiltered because models
    /// depend on the brand, and the popup reopens only while the brand field is active.
    /// </summary>
    partial void OnBrandChanged(string value)
    {
        if (!_applyingSuggestion)
        {
            HasSelectedBrand = false;
        }

        OnPropertyChanged(nameof(CanUseManualBrand));
        UseManualBrandCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(DetectedBrandDisplay));
        OnPropertyChanged(nameof(DetectedBrandInitial));
        RefreshBrandSuggestions(value);
        RefreshModelSuggestions(Model);
        if (_brandInputActive)
        {
            IsBrandSuggestionsOpen = BrandSuggestions.Count > 0;
        }

        DetectVehicleType(explicitRequest: false);
    }

    /// <summary>
    /// The popup reopens only while the model field is active, so programmatic writes do not show
    /// it.
    /// </summary>
    partial void OnModelChanged(string value)
    {
        RefreshModelSuggestions(value);
        if (_modelInputActive)
        {
            IsModelSuggestionsOpen = ModelSuggestions.Count > 0;
        }

        DetectVehicleType(explicitRequest: false);
    }

    /// <summary>
    /// During a rebuild the backing field is restored directly, with no new notification;
    /// RefreshChoiceOptions raises VehicleKind afterwards. A user choice marks the kind as manual
    /// and, unless the category was picked by hand, sets Category from the detector's permit for
    /// that kind.
    /// </summary>
    partial void OnVehicleKindChanged(string value)
    {
        if (_refreshingChoiceOptions)
        {
            vehicleKind = _vehicleKindBeforeRefresh;
            return;
        }

        OnPropertyChanged(nameof(VehicleIcon));
        if (_applyingSuggestion)
        {
            return;
        }

        _vehicleKindManuallySelected = true;
        if (!_permitCategoryManuallySelected)
        {
            _applyingSuggestion = true;
            Category = VehicleTypeDetector.SuggestedPermit(value);
            _applyingSuggestion = false;
        }

        UpdateDetectionSummary();
    }

    /// <summary>
    /// Only a user edit marks the category as manual; guarded writes from detection or suggestions
    /// do not.
    /// </summary>
    partial void OnCategoryChanged(string value)
    {
        if (_refreshingChoiceOptions)
        {
            category = _categoryBeforeRefresh;
            return;
        }

        if (!_applyingSuggestion)
        {
            _permitCategoryManuallySelected = true;
        }

        UpdateDetectionSummary();
    }

    /// <summary>
    /// Restores the saved status if a rebuild writes to it; other changes need no extra handling.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        if (_refreshingChoiceOptions)
        {
            status = _statusBeforeRefresh;
        }
    }
}
