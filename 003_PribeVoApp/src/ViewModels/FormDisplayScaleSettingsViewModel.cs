/*
 * Lets a user choose a display scale for each of eight forms and stores each choice per user
 * through FormDisplayScalePreferenceService. The constructor loads each form's saved mode,
 * normalized to one of five known percentages, and then selects the first form. Selecting a form
 * moves SelectedScaleOption to that form's mode while _isSynchronizingSelection is set, so only a
 * user's own pick of a scale option saves it and sets the status text. A change of the language
 * culture relabels the items in place, and Dispose detaches the view model from the language
 * service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Services;
using PribeVo.Core.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace PribeVo.App.ViewModels;

public sealed partial class FormDisplayScaleSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The order here must match the order of Forms, because OnLanguageChanged pairs the two by
    /// position.
    /// </summary>
    private static readonly FormDefinition[] FormDefinitions =
    [
        new("students", "FormDisplayScaleCandidate", PackIconKind.AccountGroup),
        new("lessons", "FormDisplayScaleLesson", PackIconKind.CalendarClock),
        new("exams", "FormDisplayScaleExam", PackIconKind.ClipboardCheck),
        new("expenses", "FormDisplayScaleExpense", PackIconKind.CashMinus),
        new("instructors", "FormDisplayScaleInstructor", PackIconKind.AccountTie),
        new("payments", "FormDisplayScalePayment", PackIconKind.CashMultiple),
        new("permits", "FormDisplayScalePermit", PackIconKind.IdentificationCard),
        new("vehicles", "FormDisplayScaleVehicle", PackIconKind.CarHatchback)
    ];

    /// <summary>
    /// Every mode here must parse as an integer for CreateScaleOption, and "100" must be present,
    /// since the reset and normalization paths look it up with First.
    /// </summary>
    private static readonly ScaleDefinition[] ScaleDefinitions =
    [
        new("85", "DisplayScaleVeryCompact"),
        new("90", "DisplayScaleCompact"),
        new("100", "DisplayScaleStandard"),
        new("110", "DisplayScaleComfortable"),
        new("125", "DisplayScaleLarge")
    ];

    private readonly int _userId;
    /// <summary>
    /// While true, OnSelectedScaleOptionChanged ignores option changes that come from code, so they
    /// are neither saved again nor reported as saves.
    /// </summary>
    private bool _isSynchronizingSelection;
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedFormName))]
    [NotifyPropertyChangedFor(nameof(SelectedScaleText))]
    private FormDisplayScaleFormItem? selectedForm;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedScaleText))]
    [NotifyPropertyChangedFor(nameof(SelectedScaleDescription))]
    private FormDisplayScaleOptionItem? selectedScaleOption;

    [ObservableProperty]
    private string statusText = string.Empty;

    public FormDisplayScaleSettingsViewModel(ILanguageService language, int userId)
    {
        Language = language;
        _userId = userId;

        Forms = new ObservableCollection<FormDisplayScaleFormItem>(FormDefinitions.Select(definition => new FormDisplayScaleFormItem(
            definition.Key,
            language[definition.LabelKey],
            definition.Icon,
            NormalizeMode(FormDisplayScalePreferenceService.Load(userId, definition.Key)))));

        ScaleOptions = new ObservableCollection<FormDisplayScaleOptionItem>(
            ScaleDefinitions.Select(CreateScaleOption));

        ((INotifyPropertyChanged)Language).PropertyChanged += OnLanguageChanged;
        // Setting this runs OnSelectedFormChanged, which selects the scale option that matches the
        // first form's stored mode.
        SelectedForm = Forms[0];
    }

    public ILanguageService Language { get; }
    public ObservableCollection<FormDisplayScaleFormItem> Forms { get; }
    public ObservableCollection<FormDisplayScaleOptionItem> ScaleOptions { get; }
    public FlowDirection FlowDirection => Language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public string SelectedFormName => SelectedForm?.Label ?? string.Empty;
    /// <summary>
    /// Falls back to "100%" while no form is selected.
    /// </summary>
    public string SelectedScaleText => SelectedForm?.ScaleText ?? "100%";
    public string SelectedScaleDescription => SelectedScaleOption?.Description ?? string.Empty;

    [RelayCommand]
    private void ResetAll()
    {
        FormDisplayScalePreferenceService.ResetAll(_userId);

        foreach (var form in Forms)
        {
            // Only the in-memory items change here; the stored values were already cleared by the
            // ResetAll call above.
            form.Mode = "100";
        }

        _isSynchronizingSelection = true;
        try
        {
            // Done under the sync flag so that moving the option to 100% doesn't save it again and
            // doesn't replace the reset status message.
            SelectedScaleOption = ScaleOptions.First(option => option.Mode == "100");
        }
        finally
        {
            _isSynchronizingSelection = false;
        }

        // Raised by hand because the forms' modes changed while SelectedForm stayed the same, and
        // the option setter raises nothing if 100% was already selected.
        OnPropertyChanged(nameof(SelectedScaleText));
        OnPropertyChanged(nameof(SelectedScaleDescription));
        StatusText = Language["FormDisplayScaleResetAllDone"];
    }

    private FormDisplayScaleOptionItem CreateScaleOption(ScaleDefinition definition)
        => new(definition.Mode, int.Parse(definition.Mode, CultureInfo.InvariantCulture), Language[definition.DescriptionKey]);

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a culture change leads to relabeling; other property changes on the language
        // service are ignored.
        if (e.PropertyName != "CurrentCulture") return;

        // Zip pairs items with their definitions by index, which holds because both collections
        // were built from these arrays in the same order.
        foreach (var (form, definition) in Forms.Zip(FormDefinitions))
        {
            form.Label = Language[definition.LabelKey];
        }

        foreach (var (option, definition) in ScaleOptions.Zip(ScaleDefinitions))
        {
            option.Description = Language[definition.DescriptionKey];
        }

        // The old status text was formatted in the previous language, so it is cleared.
        StatusText = string.Empty;
        OnPropertyChanged(nameof(FlowDirection));
        OnPropertyChanged(nameof(SelectedFormName));
        OnPropertyChanged(nameof(SelectedScaleDescription));
    }

    private static string NormalizeMode(string mode)
        => ScaleDefinitions.Any(definition => definition.Mode == mode)
            ? mode
            : "100";

    partial void OnSelectedFormChanged(FormDisplayScaleFormItem? value)
    {
        if (value is null) return;

        _isSynchronizingSelection = true;
        try
        {
            SelectedScaleOption = ScaleOptions.First(option => option.Mode == value.Mode);
        }
        finally
        {
            _isSynchronizingSelection = false;
        }

        OnPropertyChanged(nameof(SelectedScaleText));
        OnPropertyChanged(nameof(SelectedScaleDescription));
    }

    partial void OnSelectedScaleOptionChanged(FormDisplayScaleOptionItem? value)
    {
        // Returns early for synchronized selections and for cleared values, so only a user's
        // direct choice with a form selected is saved.
        if (_isSynchronizingSelection || value is null || SelectedForm is null) return;

        FormDisplayScalePreferenceService.Save(_userId, SelectedForm.Key, value.Mode);
        // The new mode is saved first and then applied to the item, so the form list and
        // SelectedScaleText show the new percentage.
        SelectedForm.Mode = value.Mode;
        OnPropertyChanged(nameof(SelectedScaleText));
        // The localized template is filled with the form label and the integer percent, for
        // example the payments label and 110.
        StatusText = string.Format(
            CultureInfo.CurrentCulture,
            Language["FormDisplayScaleSaved"],
            SelectedForm.Label,
            value.Percent);
    }

    public void Dispose()
    {
        // The _disposed flag makes a second call do nothing; until Dispose runs, the language
        // service's event keeps a reference to this view model.
        if (_disposed) return;
        _disposed = true;
        ((INotifyPropertyChanged)Language).PropertyChanged -= OnLanguageChanged;
    }

    private sealed record FormDefinition(string Key, string LabelKey, PackIconKind Icon);
    private sealed record ScaleDefinition(string Mode, string DescriptionKey);
}
