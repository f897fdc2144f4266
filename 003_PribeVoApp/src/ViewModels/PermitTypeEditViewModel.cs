/*
 * Holds the editable state of one permit type for a bound form, and lets the user switch between
 * saved permit types. Each editable property matches a field of PermitType. FromEntity,
 * TrySelectSavedPermit and ConfigureSavedPermits record a baseline snapshot, and HasUnsavedChanges
 * compares the live values against it. ConfigureSavedPermits fills a private dictionary of cloned
 * permits, which RefreshSavedPermitOptions turns into sorted, localized selector entries. Any
 * change on the language service re-raises every localized property and rebuilds those entries.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class PermitTypeEditViewModel : ObservableObject
{
    /// <summary>
    /// Saved permits keyed by Id, stored as clones so edits in the form never reach these entries;
    /// filled only by ConfigureSavedPermits.
    /// </summary>
    private readonly Dictionary<int, PermitType> _savedPermits = [];
    /// <summary>
    /// Snapshot of the last loaded values; while it is null, HasUnsavedChanges is false.
    /// </summary>
    private PermitType? _baseline;
    /// <summary>
    /// Set while TrySelectSavedPermit copies a permit in, so the notifications raised mid-copy
    /// report no unsaved changes even though fields briefly differ from the old baseline.
    /// </summary>
    private bool _isLoadingSavedPermit;

    public PermitTypeEditViewModel(ILanguageService language)
    {
        Language = language;
        // Reacts to any property name on the language service, because titles, labels, validation
        // texts and selector labels all read from it.
        Language.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            NotifyFormPresentation();
            // Selector labels depend on IsRightToLeft and on the localized inactive suffix, so
            // they are rebuilt, not just re-notified.
            RefreshSavedPermitOptions();
        };
    }

    public ILanguageService Language { get; }

    public ObservableCollection<LookupOption> SavedPermitOptions { get; } = [];

    /// <summary>
    /// A computed count is not raised by the collection itself; RefreshSavedPermitOptions raises it
    /// after each rebuild.
    /// </summary>
    public bool HasSavedPermits => SavedPermitOptions.Count > 0;

    /// <summary>
    /// Mirrors Id so a selector bound to SavedPermitOptions follows the loaded permit; a new form
    /// (Id 0) matches no option.
    /// </summary>
    public int SelectedSavedPermitId => Id;

    /// <summary>
    /// Compares field by field with the baseline; strings use ordinal equality, so a trailing space
    /// counts as a change, while decimal equality treats 1500 and 1500.00 as equal.
    /// </summary>
    public bool HasUnsavedChanges =>
        !_isLoadingSavedPermit
        && _baseline is { } baseline
        && (
            Id != baseline.Id
            || Category != baseline.Category
            || DisplayName != baseline.DisplayName
            || DisplayNameAr != baseline.DisplayNameAr
            || BasePrice != baseline.BasePrice
            || TrainingPeriodMonths != baseline.TrainingPeriodMonths
            || CodeHoursRequired != baseline.CodeHoursRequired
            || DrivingHoursRequired != baseline.DrivingHoursRequired
            || CircuitAddress != baseline.CircuitAddress
            || CircuitMapUrl != baseline.CircuitMapUrl
            || Notes != baseline.Notes
            || IsActive != baseline.IsActive);

    /// <summary>
    /// Id notifies SelectedSavedPermitId and HasUnsavedChanges but not IsNew or Title;
    /// TrySelectSavedPermit raises those two itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedSavedPermitId))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial int Id { get; set; }

    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewPermitType"] : Language["Edit"];
    public string SubTitle => Language["PermitTypeFile"];
    /// <summary>
    /// Defaults to "B" and is the only value placed into FormTitle, hence that extra notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormTitle))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial string Category { get; set; } = "B";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial string DisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial string DisplayNameAr { get; set; } = string.Empty;

    /// <summary>
    /// Starts at 0, so a fresh form fails ValidationMessage until a positive price is entered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial decimal BasePrice { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial int TrainingPeriodMonths { get; set; } = 3;

    /// <summary>
    /// Also feeds TheoryHoursText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(TheoryHoursText))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial int CodeHoursRequired { get; set; }

    /// <summary>
    /// Also feeds PracticeHoursText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(PracticeHoursText))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial int DrivingHoursRequired { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial string CircuitAddress { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial string CircuitMapUrl { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial string Notes { get; set; } = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveStateText))]
    [NotifyPropertyChangedFor(nameof(HasUnsavedChanges))]
    public partial bool IsActive { get; set; } = true;

    /// <summary>
    /// A message supplied by the view through ShowInputValidationError; it takes precedence in
    /// FormValidationMessage but does not affect IsValid.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    public partial string InputValidationMessage { get; set; } = string.Empty;

    public string FormTitle => string.Format(CultureInfo.CurrentCulture, Language["PermitEditorTitleFormat"], Category);
    public string FormSubtitle => Language["PermitEditorSubtitle"];
    public string TariffAndDurationTitle => Language["PermitEditorTariffAndDurationTitle"];
    public string LabelsAndCircuitTitle => Language["PermitEditorLabelsAndCircuitTitle"];
    public string CategoryLabel => Language["PermitEditorCategoryLabel"];
    public string TheoryLabel => Language["PermitEditorTheoryLabel"];
    public string PracticeLabel => Language["PermitEditorPracticeLabel"];
    public string LockedHint => Language["PermitEditorLockedHint"];
    public string PriceLabel => Language["PermitEditorPriceLabel"];
    public string DurationLabel => Language["PermitEditorDurationLabel"];
    public string OptionalFrenchNameLabel => Language["PermitEditorOptionalFrenchNameLabel"];
    public string OptionalArabicNameLabel => Language["PermitEditorOptionalArabicNameLabel"];
    public string OptionalCircuitAddressLabel => Language["PermitEditorOptionalCircuitAddressLabel"];
    public string OptionalMapUrlLabel => Language["PermitEditorOptionalMapUrlLabel"];
    public string OptionalNotesLabel => Language["PermitEditorOptionalNotesLabel"];
    public string CurrencyUnit => Language["PermitEditorCurrencyUnit"];
    public string MonthsUnit => Language["PermitEditorMonthsUnit"];
    public string HoursUnit => Language["PermitEditorHoursUnit"];
    /// <summary>
    /// The count uses invariant formatting and only the unit is localized, e.g. 20 gives "20"
    /// followed by a space and HoursUnit.
    /// </summary>
    public string TheoryHoursText => $"{CodeHoursRequired.ToString(CultureInfo.InvariantCulture)} {HoursUnit}";
    public string PracticeHoursText => $"{DrivingHoursRequired.ToString(CultureInfo.InvariantCulture)} {HoursUnit}";
    public string ActiveLabel => Language["PermitEditorActiveLabel"];
    public string ActiveStateText => Language[IsActive ? "PermitEditorActiveState" : "PermitEditorInactiveState"];
    public string ActiveHint => Language["PermitEditorActiveHint"];
    public string FormFooterHint => Language["PermitEditorFooterHint"];
    public string SaveLabel => Language["PermitEditorSaveLabel"];
    /// <summary>
    /// Reflects only the rule checks in ValidationMessage, never InputValidationMessage.
    /// </summary>
    public bool IsValid => string.IsNullOrWhiteSpace(ValidationMessage);
    public string FormValidationMessage => string.IsNullOrWhiteSpace(InputValidationMessage) ? ValidationMessage : InputValidationMessage;
    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: Category "B", BasePrice 0 and
    /// TrainingPeriodMonths 0 yields only the price message. Zero hours are accepted; only negative
    /// hours fail.
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Category))
                return Language["PermitCategoryRequired"];
            if (BasePrice <= 0)
                return Language["PermitPricePositive"];
            if (TrainingPeriodMonths <= 0)
                return Language["PermitTrainingPeriodPositive"];
            if (CodeHoursRequired < 0 || DrivingHoursRequired < 0)
                return Language["PermitHoursNonNegative"];
            return string.Empty;
        }
    }

    public void ShowInputValidationError(string message) => InputValidationMessage = message;

    public void ClearInputValidationError() => InputValidationMessage = string.Empty;

    /// <summary>
    /// Replaces the saved-permit list and rebuilds the selector options.
    /// </summary>
    public void ConfigureSavedPermits(IEnumerable<PermitType> permits)
    {
        ArgumentNullException.ThrowIfNull(permits);

        // A view model built with the plain constructor takes its current values as the baseline
        // here.
        _baseline ??= CaptureCurrentPermit();
        // Entries with Id 0 or below are dropped; each remaining one is cloned.
        var savedPermits = permits
            .Where(permit => permit.Id > 0)
            .Select(ClonePermit)
            .ToList();
        _savedPermits.Clear();
        foreach (var permit in savedPermits)
            _savedPermits[permit.Id] = permit;

        // Keeps an entry for a loaded, saved permit that the new list lacks. The baseline is
        // reused when it has the same Id, otherwise the current values are captured.
        if (Id > 0 && !_savedPermits.ContainsKey(Id))
        {
            var current = _baseline.Id == Id ? _baseline : CaptureCurrentPermit();
            _savedPermits[Id] = ClonePermit(current);
        }

        RefreshSavedPermitOptions();
        // The baseline may have just been created, so HasUnsavedChanges can differ from before.
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Returns true when id is already loaded, false for an id not in the saved list. It also
    /// returns false when there are unsaved edits or hasInvalidInput is set and confirmDiscard is
    /// null or returns false. Example: permit 4 has an edited price and the callback answers false,
    /// so selecting 7 leaves everything unchanged.
    /// </summary>
    public bool TrySelectSavedPermit(int id, Func<bool> confirmDiscard, bool hasInvalidInput = false)
    {
        if (id == Id)
            return true;
        if (!_savedPermits.TryGetValue(id, out var permit))
            return false;

        if ((HasUnsavedChanges || hasInvalidInput) && (confirmDiscard is null || !confirmDiscard()))
            return false;

        _isLoadingSavedPermit = true;
        try
        {
            Id = permit.Id;
            Category = permit.Category;
            DisplayName = permit.DisplayName;
            DisplayNameAr = permit.DisplayNameAr;
            BasePrice = permit.BasePrice;
            TrainingPeriodMonths = permit.TrainingPeriodMonths;
            CodeHoursRequired = permit.CodeHoursRequired;
            DrivingHoursRequired = permit.DrivingHoursRequired;
            CircuitAddress = permit.CircuitAddress;
            CircuitMapUrl = permit.CircuitMapUrl;
            Notes = permit.Notes;
            IsActive = permit.IsActive;
            // The new baseline is a fresh clone, so later form edits cannot alter the dictionary
            // entry.
            _baseline = ClonePermit(permit);
            ClearInputValidationError();
        }
        finally
        {
            // Cleared in finally so an exception during the copy cannot leave change tracking
            // switched off.
            _isLoadingSavedPermit = false;
        }

        // Raised after the flag is cleared, so HasUnsavedChanges now reads false because values
        // equal the new baseline.
        OnPropertyChanged(nameof(SelectedSavedPermitId));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(Title));
        return true;
    }

    /// <summary>
    /// Options sort by Category ignoring case, then by Id; Id breaks ties when categories match.
    /// </summary>
    private void RefreshSavedPermitOptions()
    {
        SavedPermitOptions.Clear();
        foreach (var permit in _savedPermits.Values
            .OrderBy(permit => permit.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(permit => permit.Id))
        {
            // Prefers DisplayNameAr in right-to-left mode, otherwise DisplayName, and falls back
            // to the other when the preferred one is blank.
            var localizedName = Language.IsRightToLeft ? permit.DisplayNameAr : permit.DisplayName;
            if (string.IsNullOrWhiteSpace(localizedName))
                localizedName = Language.IsRightToLeft ? permit.DisplayName : permit.DisplayNameAr;
            // Example: Category "B", DisplayName "Permis B", inactive, left-to-right gives "B —
            // Permis B" plus the localized inactive text in parentheses; with both names blank the
            // label is just "B".
            var label = string.IsNullOrWhiteSpace(localizedName)
                ? permit.Category
                : $"{permit.Category} — {localizedName}";
            if (!permit.IsActive)
                label = $"{label} ({Language["PermitEditorInactiveState"]})";
            SavedPermitOptions.Add(new LookupOption(permit.Id, label));
        }

        OnPropertyChanged(nameof(HasSavedPermits));
        OnPropertyChanged(nameof(SelectedSavedPermitId));
    }

    /// <summary>
    /// Captures the raw form values, untrimmed, unlike ToEntity.
    /// </summary>
    private PermitType CaptureCurrentPermit() => new()
    {
        Id = Id,
        Category = Category,
        DisplayName = DisplayName,
        DisplayNameAr = DisplayNameAr,
        BasePrice = BasePrice,
        TrainingPeriodMonths = TrainingPeriodMonths,
        CodeHoursRequired = CodeHoursRequired,
        DrivingHoursRequired = DrivingHoursRequired,
        CircuitAddress = CircuitAddress,
        CircuitMapUrl = CircuitMapUrl,
        Notes = Notes,
        IsActive = IsActive
    };

    /// <summary>
    /// Copies every field into a new instance so the stored entries and the baseline never share
    /// the caller's object.
    /// </summary>
    private static PermitType ClonePermit(PermitType permit) => new()
    {
        Id = permit.Id,
        Category = permit.Category,
        DisplayName = permit.DisplayName,
        DisplayNameAr = permit.DisplayNameAr,
        BasePrice = permit.BasePrice,
        TrainingPeriodMonths = permit.TrainingPeriodMonths,
        CodeHoursRequired = permit.CodeHoursRequired,
        DrivingHoursRequired = permit.DrivingHoursRequired,
        CircuitAddress = permit.CircuitAddress,
        CircuitMapUrl = permit.CircuitMapUrl,
        Notes = permit.Notes,
        IsActive = permit.IsActive
    };

    /// <summary>
    /// Includes TheoryHoursText and PracticeHoursText because they embed HoursUnit.
    /// </summary>
    private void NotifyFormPresentation()
    {
        OnPropertyChanged(nameof(FormTitle));
        OnPropertyChanged(nameof(FormSubtitle));
        OnPropertyChanged(nameof(TariffAndDurationTitle));
        OnPropertyChanged(nameof(LabelsAndCircuitTitle));
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(TheoryLabel));
        OnPropertyChanged(nameof(PracticeLabel));
        OnPropertyChanged(nameof(LockedHint));
        OnPropertyChanged(nameof(PriceLabel));
        OnPropertyChanged(nameof(DurationLabel));
        OnPropertyChanged(nameof(OptionalFrenchNameLabel));
        OnPropertyChanged(nameof(OptionalArabicNameLabel));
        OnPropertyChanged(nameof(OptionalCircuitAddressLabel));
        OnPropertyChanged(nameof(OptionalMapUrlLabel));
        OnPropertyChanged(nameof(OptionalNotesLabel));
        OnPropertyChanged(nameof(CurrencyUnit));
        OnPropertyChanged(nameof(MonthsUnit));
        OnPropertyChanged(nameof(HoursUnit));
        OnPropertyChanged(nameof(TheoryHoursText));
        OnPropertyChanged(nameof(PracticeHoursText));
        OnPropertyChanged(nameof(ActiveLabel));
        OnPropertyChanged(nameof(ActiveStateText));
        OnPropertyChanged(nameof(ActiveHint));
        OnPropertyChanged(nameof(FormFooterHint));
        OnPropertyChanged(nameof(SaveLabel));
    }

    /// <summary>
    /// Initializer assignments run in source order after the constructor. _baseline is still null
    /// while the properties are set, so no unsaved changes are reported mid-load, and it ends as a
    /// clone of entity.
    /// </summary>
    public static PermitTypeEditViewModel FromEntity(PermitType entity, ILanguageService language) => new(language)
    {
        Id = entity.Id,
        Category = entity.Category,
        DisplayName = entity.DisplayName,
        DisplayNameAr = entity.DisplayNameAr,
        BasePrice = entity.BasePrice,
        TrainingPeriodMonths = entity.TrainingPeriodMonths,
        CodeHoursRequired = entity.CodeHoursRequired,
        DrivingHoursRequired = entity.DrivingHoursRequired,
        CircuitAddress = entity.CircuitAddress,
        CircuitMapUrl = entity.CircuitMapUrl,
        Notes = entity.Notes,
        IsActive = entity.IsActive,
        _baseline = ClonePermit(entity)
    };

    /// <summary>
    /// Trims the text fields and uppercases Category with invariant rules, so " b " becomes "B".
    /// Numbers are copied as-is; IsValid is not checked here.
    /// </summary>
    public PermitType ToEntity() => new()
    {
        Id = Id,
        Category = Category.Trim().ToUpperInvariant(),
        DisplayName = DisplayName.Trim(),
        DisplayNameAr = DisplayNameAr.Trim(),
        BasePrice = BasePrice,
        TrainingPeriodMonths = TrainingPeriodMonths,
        CodeHoursRequired = CodeHoursRequired,
        DrivingHoursRequired = DrivingHoursRequired,
        CircuitAddress = CircuitAddress.Trim(),
        CircuitMapUrl = CircuitMapUrl.Trim(),
        Notes = Notes.Trim(),
        IsActive = IsActive
    };
}
