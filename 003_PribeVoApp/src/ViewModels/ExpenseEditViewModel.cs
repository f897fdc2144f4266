/*
 * Backs an expense editing form whose toolkit-generated observable fields mirror an Expense,
 * loaded by FromEntity and written back by ToEntity. Labels, summaries and validation text are
 * computed from these fields and the language service. The category and method choices are rebuilt
 * whenever the service's CurrentCulture changes. During that rebuild a flag and two saved values
 * make the change handlers put Category and Method back, so the current selection survives the
 * collections being cleared. Each field's change handler raises PropertyChanged for the derived
 * properties that read it. FormValidationMessage shows an explicitly set input error in preference
 * to the computed rule message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using System;

namespace PribeVo.App.ViewModels;

public sealed partial class ExpenseEditViewModel : ObservableObject
{
    /// <summary>
    /// True only while RefreshChoiceOptions replaces the option lists. OnCategoryChanged and
    /// OnMethodChanged check it to undo writes, and RefreshChoiceOptions checks it to ignore
    /// re-entry.
    /// </summary>
    private bool _refreshingChoiceOptions;

    [ObservableProperty]
    private int id;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryDateText), nameof(ReviewSummaryText))]
    private DateTime paidAt = AlgeriaBusinessTime.Today;

    [ObservableProperty]
    private string category = string.Empty;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private decimal amount;

    [ObservableProperty]
    private string method = string.Empty;

    [ObservableProperty]
    private string reference = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    private string inputValidationMessage = string.Empty;

    /// <summary>
    /// Snapshots taken just before the option lists are replaced; the change handlers restore them
    /// if a write arrives mid-refresh.
    /// </summary>
    private string _categoryBeforeRefresh = string.Empty;
    private string _methodBeforeRefresh = string.Empty;

    public ObservableCollection<ChoiceOption> CategoryOptions { get; } = [];
    public ObservableCollection<ChoiceOption> MethodOptions { get; } = [];

    public ExpenseEditViewModel(PribeVo.Core.Services.ILanguageService language)
    {
        Language = language;
        // Options are filled before any initializer runs, so the Category and Method values that
        // FromEntity sets can already be matched against them.
        RefreshChoiceOptions();
        ((INotifyPropertyChanged)Language).PropertyChanged += (_, args) =>
        {
            // Only a culture change rebuilds options and re-raises the text properties; other
            // language-service notifications are ignored.
            if (args.PropertyName != "CurrentCulture")
                return;

            RefreshChoiceOptions();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(ExpenseDateValidationMessage));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            RefreshPresentationLabels();
        };
    }

    public PribeVo.Core.Services.ILanguageService Language { get; }

    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewExpense"] : Language["Edit"];
    public string SubTitle => Language["ExpenseFile"];
    public string FormSubtitle => Language["ExpenseEditorSubtitle"];
    public string ExpenseInformationTitle => Language["ExpenseEditorInformationTitle"];
    public string AmountAndSettlementTitle => Language["ExpenseEditorAmountAndSettlementTitle"];
    public string DescriptionLabel => Language["ExpenseEditorDescriptionLabel"];
    public string CategoryLabel => Language["ExpenseEditorCategoryLabel"];
    public string AmountLabel => Language["ExpenseEditorAmountLabel"];
    public string ExpenseDateLabel => Language["ExpenseEditorDateLabel"];
    public string PaymentMethodLabel => Language["ExpenseEditorPaymentMethodLabel"];
    public string OptionalReferenceLabel => Language["ExpenseEditorOptionalReferenceLabel"];
    public string OptionalNotesLabel => Language["ExpenseEditorOptionalNotesLabel"];
    public string FormFooterHint => Language["ExpenseEditorFooterHint"];
    public string SaveLabel => Language["ExpenseEditorSaveLabel"];
    /// <summary>
    /// Always formats with fr-DZ rather than the UI culture, so 1234.50 becomes "1 234,5" plus the
    /// currency label. The pattern groups thousands and keeps up to 28 decimals while dropping
    /// trailing zeros.
    /// </summary>
    public string AmountSummaryText => Amount.ToString("#,0.############################", System.Globalization.CultureInfo.GetCultureInfo("fr-DZ")) + " " + Language["ExpenseEditorCurrency"];
    /// <summary>
    /// Falls back to the raw stored code when it matches no option, or to a "choose" prompt when
    /// blank.
    /// </summary>
    public string SelectedCategoryLabel => CategoryOptions.FirstOrDefault(option => option.Value == Category)?.Label
        ?? (string.IsNullOrWhiteSpace(Category) ? Language["ChooseExpenseCategory"] : Category);
    public string SelectedMethodLabel => MethodOptions.FirstOrDefault(option => option.Value == Method)?.Label
        ?? (string.IsNullOrWhiteSpace(Method) ? Language["ChoosePaymentMethod"] : Method);
    public string SummaryDateText => PaidAt.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    public string ReviewSummaryText =>
        string.Join(" · ", [SelectedCategoryLabel, SelectedMethodLabel, SummaryDateText]);
    /// <summary>
    /// Picks between two fixed strings by IsRightToLeft instead of looking up a language key.
    /// </summary>
    public string ExpenseDateValidationMessage => Language.IsRightToLeft
        ? "أدخل تاريخ مصروف صالحاً."
        : "Saisissez une date de dépense valide.";
    public string FormValidationMessage => string.IsNullOrWhiteSpace(InputValidationMessage)
        ? ValidationMessage
        : InputValidationMessage;
    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    /// <summary>
    /// Matching is exact and case-sensitive. An option with an empty Value never counts, so a blank
    /// selection is invalid even if such an option exists.
    /// </summary>
    public bool IsValid =>
        Amount > 0 &&
        !string.IsNullOrWhiteSpace(Description) &&
        CategoryOptions.Any(option => option.Value == Category && option.Value.Length > 0) &&
        MethodOptions.Any(option => option.Value == Method && option.Value.Length > 0);

    /// <summary>
    /// Checks run in a fixed order and only the first failure is returned. For example, with a
    /// blank description and a zero amount, only the description message shows. The result is empty
    /// when every check passes.
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Description))
                return Language["ExpenseDescriptionRequired"];
            if (Amount <= 0)
                return Language["ExpenseAmountPositive"];
            if (CategoryOptions.All(option => option.Value != Category) || string.IsNullOrWhiteSpace(Category))
                return Language["ExpenseCategoryRequired"];
            if (MethodOptions.All(option => option.Value != Method) || string.IsNullOrWhiteSpace(Method))
                return Language["ExpenseMethodRequired"];
            return string.Empty;
        }
    }

    /// <summary>
    /// The manual message overrides ValidationMessage in FormValidationMessage until
    /// ClearInputValidationError empties it.
    /// </summary>
    public void ShowInputValidationError(string message) => InputValidationMessage = message;
    public void ClearInputValidationError() => InputValidationMessage = string.Empty;

    /// <summary>
    /// The initializer runs after the constructor, so each assignment below fires its change
    /// handler against already-populated option lists.
    /// </summary>
    public static ExpenseEditViewModel FromEntity(Expense expense, PribeVo.Core.Services.ILanguageService language) => new(language)
    {
        Id = expense.Id,
        PaidAt = expense.PaidAt,
        Category = expense.Category,
        Description = expense.Description,
        Amount = expense.Amount,
        Method = expense.Method,
        Reference = expense.Reference,
        Notes = expense.Notes
    };

    /// <summary>
    /// Category and Method are stored as-is. Description, Reference and Notes are trimmed.
    /// </summary>
    public Expense ToEntity() => new()
    {
        Id = Id,
        PaidAt = PaidAt,
        Category = Category,
        Description = Description.Trim(),
        Amount = Amount,
        Method = Method,
        Reference = Reference.Trim(),
        Notes = Notes.Trim()
    };

    partial void OnCategoryChanged(string value)
    {
        // Writes the backing field directly, which raises no second change, and overwrites any
        // value set while the options were being replaced. The notifications below still fire.
        if (_refreshingChoiceOptions)
            category = _categoryBeforeRefresh;

        OnPropertyChanged(nameof(SelectedCategoryLabel));
        OnPropertyChanged(nameof(ReviewSummaryText));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    partial void OnDescriptionChanged(string value)
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    partial void OnAmountChanged(decimal value)
    {
        OnPropertyChanged(nameof(AmountSummaryText));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    partial void OnMethodChanged(string value)
    {
        if (_refreshingChoiceOptions)
            method = _methodBeforeRefresh;

        OnPropertyChanged(nameof(SelectedMethodLabel));
        OnPropertyChanged(nameof(ReviewSummaryText));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    private void RefreshChoiceOptions()
    {
        // Ignores nested calls so the saved selections are not overwritten by values taken
        // mid-refresh.
        if (_refreshingChoiceOptions)
            return;

        _categoryBeforeRefresh = Category;
        _methodBeforeRefresh = Method;
        _refreshingChoiceOptions = true;
        try
        {
            // Category choices come from ExpensesViewModel, so both screens share the same set.
            ReplaceOptions(CategoryOptions, ExpensesViewModel.BuildCategoryOptions(Language, false));
            // Stored method codes stay fixed across languages; only the labels are localized.
            ReplaceOptions(MethodOptions,
            [
                new ChoiceOption("Especes", Language["Cash"]),
                new ChoiceOption("CCP", Language["Ccp"]),
                new ChoiceOption("Virement", Language["Transfer"]),
                new ChoiceOption("Carte", Language["Card"]),
                new ChoiceOption("Autre", Language["Other"])
            ]);
        }
        finally
        {
            // Cleared in finally so a failure while building options cannot leave the change
            // handlers stuck restoring old values.
            _refreshingChoiceOptions = false;
        }
        // Re-announces Category and Method so anything bound to them re-reads the restored value
        // against the new lists.
        OnPropertyChanged(nameof(Category));
        OnPropertyChanged(nameof(Method));
        OnPropertyChanged(nameof(SelectedCategoryLabel));
        OnPropertyChanged(nameof(SelectedMethodLabel));
        OnPropertyChanged(nameof(ReviewSummaryText));
        OnPropertyChanged(nameof(IsValid));
    }

    /// <summary>
    /// Raises change notifications for the labels and summaries that the culture handler does not
    /// list itself, so they re-read the new language.
    /// </summary>
    private void RefreshPresentationLabels()
    {
        OnPropertyChanged(nameof(FormSubtitle));
        OnPropertyChanged(nameof(ExpenseInformationTitle));
        OnPropertyChanged(nameof(AmountAndSettlementTitle));
        OnPropertyChanged(nameof(DescriptionLabel));
        OnPropertyChanged(nameof(CategoryLabel));
        OnPropertyChanged(nameof(AmountLabel));
        OnPropertyChanged(nameof(ExpenseDateLabel));
        OnPropertyChanged(nameof(PaymentMethodLabel));
        OnPropertyChanged(nameof(OptionalReferenceLabel));
        OnPropertyChanged(nameof(OptionalNotesLabel));
        OnPropertyChanged(nameof(FormFooterHint));
        OnPropertyChanged(nameof(SaveLabel));
        OnPropertyChanged(nameof(AmountSummaryText));
        OnPropertyChanged(nameof(SelectedCategoryLabel));
        OnPropertyChanged(nameof(SelectedMethodLabel));
        OnPropertyChanged(nameof(SummaryDateText));
        OnPropertyChanged(nameof(ReviewSummaryText));
    }

    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> options)
    {
        var values = options.ToArray();
        // Compares with T's default equality. An unchanged list is left alone, which avoids Clear
        // and Add notifications that could reset bound selections.
        if (target.SequenceEqual(values))
            return;

        target.Clear();
        foreach (var value in values)
            target.Add(value);
    }

}
