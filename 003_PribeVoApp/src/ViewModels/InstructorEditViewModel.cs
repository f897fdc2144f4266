/*
 * Backs the form that creates or edits an instructor: it holds the editable fields, derives
 * localized titles, profile-card text and a validation message from them, and converts to and from
 * the Instructor entity. License categories live in two linked forms, a comma-joined
 * LicenseCategories string and the LicenseCategoryOptions checkbox list, and each is rebuilt from
 * the other, with guard flags stopping the two paths from feeding back into each other. Changing
 * the wilaya rebuilds the commune list, and phone input is reformatted as it is set. When the
 * language service raises PropertyChanged, the option lists are rebuilt and every localized
 * property is re-announced.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.App.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class InstructorEditViewModel : ObservableObject
{
    /// <summary>
    /// True while SyncLicenseCategoriesFromOptions writes LicenseCategories, so
    /// OnLicenseCategoriesChanged does not rebuild the option list from the string it has just
    /// produced.
    /// </summary>
    private bool _syncingLicenseCategories;
    /// <summary>
    /// True while OnPhoneChanged writes the formatted number back, so that nested change is not
    /// formatted a second time.
    /// </summary>
    private bool _formattingPhone;
    private static readonly string[] OfficialLicenseCategories = PermitType.OfficialCategories;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew), nameof(Title), nameof(PrimaryActionText))]
    private int id;

    /// <summary>
    /// A fresh 32-hex-digit id with no hyphens for new records; FromEntity replaces it with the
    /// stored one.
    /// </summary>
    public string PublicId { get; set; } = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage), nameof(ProfileInitials), nameof(ProfileName), nameof(UseCompactProfileSummary), nameof(ProfileCompletenessTitle), nameof(ProfileCompletenessDescription))]
    private string fullName = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage), nameof(ProfileCompletenessTitle), nameof(ProfileCompletenessDescription))]
    private string phone = string.Empty;
    [ObservableProperty]
    private string wilaya = string.Empty;
    [ObservableProperty]
    private string commune = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid), nameof(ValidationMessage), nameof(FormValidationMessage), nameof(HasFormValidationMessage), nameof(SelectedCategoryCount), nameof(SelectedCategorySummary), nameof(ReadySummary), nameof(SelectedCategoryOptions), nameof(ProfileCompletenessTitle), nameof(ProfileCompletenessDescription))]
    private string licenseCategories = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadySummary), nameof(ProfileHireDateText))]
    private DateTime hireDate = AlgeriaBusinessTime.Today;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadySummary), nameof(ProfileStatusText), nameof(ProfileStatusHint))]
    private bool isActive = true;
    [ObservableProperty]
    private string notes = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage), nameof(HasFormValidationMessage), nameof(ProfileCompletenessTitle), nameof(ProfileCompletenessDescription))]
    private string inputValidationMessage = string.Empty;

    public ObservableCollection<PermitCategorySelection> LicenseCategoryOptions { get; } = new();
    public ObservableCollection<ChoiceOption> CommuneOptions { get; } = new();
    public ObservableCollection<ChoiceOption> WilayaOptions { get; } = new();

    /// <summary>
    /// The lists are filled here for the current language, while LicenseCategories and Wilaya still
    /// hold their empty defaults. With nothing selected, every official category shows unchecked
    /// and the commune list holds only its placeholder.
    /// </summary>
    public InstructorEditViewModel(ILanguageService language)
    {
        Language = language;
        RefreshChoiceOptions();
        RefreshWilayaOptions();
        RefreshCommuneOptions();

        // Any property change on the language service rebuilds the option lists, because their
        // labels are localized. It then re-raises the computed texts, which have no backing field
        // to notify on their own.
        Language.PropertyChanged += (_, _) =>
        {
            RefreshChoiceOptions();
            RefreshWilayaOptions();
            RefreshCommuneOptions();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(SelectedCategorySummary));
            OnPropertyChanged(nameof(ReadySummary));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            RefreshProfileSummary();
        };
    }

    public ILanguageService Language { get; }
    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewInstructor"] : Language["EditInstructor"];
    public string SubTitle => Language["InstructorFile"];
    public string PrimaryActionText => IsNew ? Language["CreateInstructor"] : Language["SaveChanges"];
    public string ProfileName =>
        string.IsNullOrWhiteSpace(FullName)
            ? Language["InstructorProfileNamePlaceholder"]
            : FullName.Trim();
    /// <summary>
    /// Switches the card to a compact layout for names over 24 characters or more than two selected
    /// categories.
    /// </summary>
    public bool UseCompactProfileSummary => ProfileName.Length > 24 || SelectedCategoryCount > 2;
    public string ProfileInitials
    {
        get
        {
            // A null separator array splits on any whitespace. For example, "  Karim Ben Ali "
            // gives three parts.
            var nameParts = FullName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (nameParts.Length == 0)
            {
                return "—";
            }

            // One word gives its first two runes, and several words give the first rune of the
            // first and last words. For example, "amina" becomes "AM" and "Karim Ben Ali" becomes
            // "KA". Runes keep surrogate pairs whole.
            var initials = nameParts.Length == 1
                ? string.Concat(nameParts[0].EnumerateRunes().Take(2).Select(rune => rune.ToString()))
                : nameParts[0].EnumerateRunes().First().ToString() + nameParts[^1].EnumerateRunes().First().ToString();
            return initials.ToUpperInvariant();
        }
    }
    public string ProfileStatusText => Language[IsActive ? "Active" : "Inactive"];
    public string ProfileStatusHint => Language[IsActive ? "InstructorStatusHint" : "InstructorInactiveStatusHint"];
    public string ProfileHireDateText => string.Format(
        Language["InstructorProfileHireDateFormat"],
        HireDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
    public string ProfileCompletenessTitle => Language[HasFormValidationMessage ? "InstructorProfileIncompleteTitle" : "InstructorProfileCompleteTitle"];
    public string ProfileCompletenessDescription => Language[HasFormValidationMessage ? "InstructorProfileIncompleteDescription" : "InstructorProfileCompleteDescription"];
    public IEnumerable<PermitCategorySelection> SelectedCategoryOptions => LicenseCategoryOptions.Where(option => option.IsSelected);
    public IEnumerable<PermitCategorySelection> ProfileCategoryOptions => SelectedCategoryOptions.Take(4);
    /// <summary>
    /// Counts the selected categories that do not fit in the four shown on the card. For example, 6
    /// selected gives 6 - 4 = 2, and 3 selected gives 0.
    /// </summary>
    public int AdditionalCategoryCount => Math.Max(0, SelectedCategoryCount - ProfileCategoryOptions.Count());
    public bool HasAdditionalCategories => AdditionalCategoryCount > 0;
    public string ProfileAdditionalCategorySummary => string.Format(
        Language["InstructorProfileAdditionalCategoriesFormat"],
        AdditionalCategoryCount);
    /// <summary>
    /// The first six options form the main row, and the rest go to SecondaryCategoryOptions.
    /// </summary>
    public IEnumerable<PermitCategorySelection> PrimaryCategoryOptions => LicenseCategoryOptions.Take(6);
    public IEnumerable<PermitCategorySelection> SecondaryCategoryOptions => LicenseCategoryOptions.Skip(6);
    public int SelectedCategoryCount => LicenseCategoryOptions.Count(option => option.IsSelected);
    public string SelectedCategorySummary => string.Format(
        Language[SelectedCategoryCount == 1 ? "InstructorSelectedCategorySingular" : "InstructorSelectedCategoriesPlural"],
        SelectedCategoryCount);
    public string ReadySummary => string.Format(
        Language[SelectedCategoryCount == 1 ? "InstructorReadySummarySingular" : "InstructorReadySummaryPlural"],
        SelectedCategoryCount,
        Language[IsActive ? "Active" : "Inactive"],
        HireDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
    public bool IsValid => string.IsNullOrEmpty(ValidationMessage);
    /// <summary>
    /// A message set through ShowInputValidationError takes priority over the computed rules, so it
    /// stays visible even when the fields are otherwise valid.
    /// </summary>
    public string FormValidationMessage => !string.IsNullOrWhiteSpace(InputValidationMessage)
        ? InputValidationMessage
        : ValidationMessage;
    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    public string ValidationMessage
    {
        get
        {
            // Checks run in a fixed order and only the first failure is reported: name, then
            // phone, then at least one checked category.
            if (string.IsNullOrWhiteSpace(FullName))
            {
                return Language["InstructorFullNameRequired"];
            }

            if (!IsSupportedAlgerianPhone(Phone))
            {
                return Language["ActivationTrialPhoneInvalid"];
            }

            if (!LicenseCategoryOptions.Any(option => option.IsSelected))
            {
                return Language["InstructorCategoryRequired"];
            }

            return string.Empty;
        }
    }

    public void ShowInputValidationError(string message)
    {
        InputValidationMessage = message;
    }

    public void ClearInputValidationError()
    {
        InputValidationMessage = string.Empty;
    }

    /// <summary>
    /// Wilaya is assigned before Commune in the initializer, so OnWilayaChanged builds the commune
    /// list for that wilaya while Commune is still empty and has nothing to clear. Assigning
    /// LicenseCategories also rebuilds the checkbox list through OnLicenseCategoriesChanged.
    /// </summary>
    public static InstructorEditViewModel FromEntity(Instructor instructor, ILanguageService language)
    {
        var wilaya = AlgeriaGeoData.CanonicalWilaya(instructor.Wilaya);
        return new InstructorEditViewModel(language)
        {
            Id = instructor.Id,
            PublicId = instructor.PublicId,
            FullName = instructor.FullName,
            Phone = AlgeriaPhoneInspector.FormatForDisplay(instructor.Phone),
            Wilaya = wilaya,
            Commune = AlgeriaGeoData.CanonicalCommune(wilaya, instructor.Commune),
            LicenseCategories = instructor.LicenseCategories,
            HireDate = instructor.HireDate,
            IsActive = instructor.IsActive,
            Notes = instructor.Notes
        };
    }

    /// <summary>
    /// Text fields are trimmed and the phone is stored in its display format. LicenseCategories is
    /// already in the normalized form written by SyncLicenseCategoriesFromOptions.
    /// </summary>
    public Instructor ToEntity() => new()
    {
        Id = Id,
        PublicId = PublicId,
        FullName = FullName.Trim(),
        Phone = AlgeriaPhoneInspector.FormatForDisplay(Phone),
        Wilaya = AlgeriaGeoData.CanonicalWilaya(Wilaya),
        Commune = AlgeriaGeoData.CanonicalCommune(Wilaya, Commune),
        LicenseCategories = LicenseCategories.Trim(),
        HireDate = HireDate,
        IsActive = IsActive,
        Notes = Notes.Trim()
    };

    /// <summary>
    /// Rebuilds the checkbox list from LicenseCategories. The list holds every official category
    /// plus any unknown code found in the string. Distinct keeps the first occurrence, and the
    /// official names come first in the Concat, so a lower-case entry matching an official category
    /// takes the official spelling. Known codes keep their official order, and unknown ones follow
    /// alphabetically. For example, if the official list holds B then C, the input "c;b, X" yields
    /// options B, C and X, all three checked.
    /// </summary>
    private void RefreshChoiceOptions()
    {
        var selectedCategories = ParseLicenseCategories(LicenseCategories)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        LicenseCategoryOptions.Clear();
        foreach (var category in OfficialLicenseCategories
            .Concat(selectedCategories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(CategorySortOrder)
            .ThenBy(category => category, StringComparer.OrdinalIgnoreCase))
        {
            var option = new PermitCategorySelection(category, selectedCategories.Contains(category));
            // Each new option gets its own handler. Toggling a box writes the string back through
            // the sync method, whose guard flag keeps OnLicenseCategoriesChanged from rebuilding
            // the list during the user's click.
            option.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(PermitCategorySelection.IsSelected))
                {
                    SyncLicenseCategoriesFromOptions();
                    OnPropertyChanged(nameof(SelectedCategoryCount));
                    OnPropertyChanged(nameof(SelectedCategorySummary));
                    OnPropertyChanged(nameof(ReadySummary));
                    RefreshProfileSummary();
                }
            };
            LicenseCategoryOptions.Add(option);
        }
        // Writes the string back in normalized form, ", "-joined in display order, so that loaded
        // or typed values take one canonical shape.
        SyncLicenseCategoriesFromOptions();
        OnPropertyChanged(nameof(SelectedCategoryCount));
        OnPropertyChanged(nameof(SelectedCategorySummary));
        OnPropertyChanged(nameof(ReadySummary));
        OnPropertyChanged(nameof(PrimaryCategoryOptions));
        OnPropertyChanged(nameof(SecondaryCategoryOptions));
        RefreshProfileSummary();
    }

    private void RefreshProfileSummary()
    {
        OnPropertyChanged(nameof(ProfileInitials));
        OnPropertyChanged(nameof(ProfileName));
        OnPropertyChanged(nameof(ProfileStatusText));
        OnPropertyChanged(nameof(ProfileStatusHint));
        OnPropertyChanged(nameof(ProfileHireDateText));
        OnPropertyChanged(nameof(ProfileCompletenessTitle));
        OnPropertyChanged(nameof(ProfileCompletenessDescription));
        OnPropertyChanged(nameof(SelectedCategoryOptions));
        OnPropertyChanged(nameof(ProfileCategoryOptions));
        OnPropertyChanged(nameof(AdditionalCategoryCount));
        OnPropertyChanged(nameof(HasAdditionalCategories));
        OnPropertyChanged(nameof(ProfileAdditionalCategorySummary));
        OnPropertyChanged(nameof(UseCompactProfileSummary));
    }

    private void SyncLicenseCategoriesFromOptions()
    {
        // A nested call made while the string is being written leaves the first write in charge.
        if (_syncingLicenseCategories)
        {
            return;
        }

        _syncingLicenseCategories = true;
        LicenseCategories = string.Join(
            ", ",
            LicenseCategoryOptions
                .Where(option => option.IsSelected)
                .Select(option => option.Code));
        _syncingLicenseCategories = false;
    }

    /// <summary>
    /// Accepts commas, semicolons or pipes as separators. Entries are trimmed, and empty ones are
    /// dropped, so ",,B ;" gives only "B".
    /// </summary>
    private static IEnumerable<string> ParseLicenseCategories(string value) =>
        value.Split([',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(category => !string.IsNullOrWhiteSpace(category));

    private static int CategorySortOrder(string category)
    {
        var officialIndex = Array.FindIndex(
            OfficialLicenseCategories,
            item => item.Equals(category, StringComparison.OrdinalIgnoreCase));
        // Codes outside the official list all share the index just past its end, so they sort
        // after the official codes and are then ordered by name.
        return officialIndex < 0 ? OfficialLicenseCategories.Length : officialIndex;
    }

    /// <summary>
    /// The test runs on the normalized value. A mobile number needs 10 characters starting 05, 06
    /// or 07, and a landline 9 characters starting 02, 03 or 04. For example, "0550123456" passes
    /// as mobile, and "0150123456" fails both tests. The length tests run first, which guards the
    /// index into the second character.
    /// </summary>
    private static bool IsSupportedAlgerianPhone(string value)
    {
        var normalized = AlgeriaPhoneInspector.Normalize(value);
        var mobile = normalized.Length == 10
                     && normalized.StartsWith('0')
                     && normalized[1] is '5' or '6' or '7';
        var landline = normalized.Length == 9
                       && normalized.StartsWith('0')
                       && normalized[1] is '2' or '3' or '4';
        return mobile || landline;
    }

    private void RefreshWilayaOptions()
    {
        WilayaOptions.Clear();
        // The empty-valued first entry works as the "choose" placeholder. Each real entry keeps
        // the canonical wilaya as its value and shows a label localized to the current culture.
        WilayaOptions.Add(new ChoiceOption(string.Empty, Language["ChooseWilaya"]));
        foreach (var wilaya in AlgeriaGeoData.Wilayas)
        {
            WilayaOptions.Add(new ChoiceOption(
                wilaya,
                AlgeriaGeoData.Localize(wilaya, Language.CurrentCulture)));
        }
    }

    private void RefreshCommuneOptions()
    {
        CommuneOptions.Clear();
        CommuneOptions.Add(new ChoiceOption(string.Empty, Language["ChooseCommune"]));
        // Lists the communes of the current Wilaya, which is why OnWilayaChanged calls this again.
        foreach (var commune in AlgeriaGeoData.GetCommunes(Wilaya))
        {
            CommuneOptions.Add(new ChoiceOption(
                commune,
                AlgeriaGeoData.LocalizeCommune(Wilaya, commune, Language.CurrentCulture)));
        }
    }

    partial void OnPhoneChanged(string value)
    {
        if (_formattingPhone)
        {
            return;
        }

        var formatted = AlgeriaPhoneInspector.FormatForDisplay(value);
        // Returning when the text is already formatted stops the write-back, which would otherwise
        // raise the change a second time.
        if (formatted == value)
        {
            return;
        }

        _formattingPhone = true;
        Phone = formatted;
        _formattingPhone = false;
    }

    partial void OnWilayaChanged(string value)
    {
        RefreshCommuneOptions();
        // A commune that is not offered for the new wilaya is cleared, while an empty commune is
        // left as it is.
        if (!string.IsNullOrWhiteSpace(Commune) &&
            CommuneOptions.All(option => option.Value != Commune))
        {
            Commune = string.Empty;
        }
    }

    partial void OnLicenseCategoriesChanged(string value)
    {
        // Only outside assignments, such as loading an entity, rebuild the checkboxes. Writes made
        // by the sync itself skip the rebuild, so the options and their handlers are not replaced
        // mid-toggle.
        if (!_syncingLicenseCategories)
        {
            RefreshChoiceOptions();
        }
    }
}
