/*
 * Backs the payment edit form. It holds one payment's fields as observable properties, validates
 * them, and supplies the localized labels, option lists and summary texts the form shows. An
 * instance starts empty through the constructor, or is filled from a stored payment by FromEntity,
 * which then loads the candidate list through WithStudents. WithCandidateIdentity can add a name
 * and registration number for the summary, and ToEntity turns the fields back into a Payment. The
 * method, purpose and status lists are rebuilt from the language service at construction and on
 * every language change. While any list is being replaced, change hooks restore the value saved
 * just before, so a replacement cannot alter the current selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class PaymentEditViewModel : ObservableObject
{
    /// <summary>
    /// Set while RefreshChoiceOptions replaces the method, purpose and status lists; it makes the
    /// change hooks revert writes and stops a nested refresh.
    /// </summary>
    private bool _refreshingChoiceOptions;
    /// <summary>
    /// Set while WithStudents replaces StudentOptions, so OnStudentIdChanged restores
    /// _studentIdBeforeRefresh.
    /// </summary>
    private bool _refreshingStudentOptions;
    private int _studentIdBeforeRefresh;

    [ObservableProperty]
    private int id;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(SummaryCandidateName))]
    [NotifyPropertyChangedFor(nameof(SummaryCandidateReference))]
    private int studentId;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(AmountSummaryText))]
    private decimal amount;

    /// <summary>
    /// Time of day of the stored payment, kept by FromEntity; ResolvePaidAt reuses it when the
    /// edited date carries no time.
    /// </summary>
    private TimeSpan _originalPaidTime = TimeSpan.Zero;

    [ObservableProperty]
    private DateTime paidAt = AlgeriaBusinessTime.LocalNow;
    /// <summary>
    /// Holds the code stored on the payment (a Value of MethodOptions), not its translated label;
    /// ValidationMessage rejects any code not in the list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(SelectedMethodLabel))]
    private string method = "Especes";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(SelectedPurposeLabel))]
    private string purpose = "Inscription";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    private string status = "Paye";
    [ObservableProperty]
    private string reference = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotesSummaryText))]
    private string notes = string.Empty;
    /// <summary>
    /// Message pushed by the view through ShowInputValidationError; it outranks ValidationMessage
    /// in FormValidationMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    private string inputValidationMessage = string.Empty;

    /// <summary>
    /// Values captured at the start of RefreshChoiceOptions and written back by the change hooks
    /// while the lists are replaced.
    /// </summary>
    private string _methodBeforeRefresh = string.Empty;
    private string _purposeBeforeRefresh = string.Empty;
    private string _statusBeforeRefresh = string.Empty;
    /// <summary>
    /// Names and registration numbers by candidate id, filled by WithCandidateIdentity;
    /// SummaryCandidateName prefers these over StudentOptions labels.
    /// </summary>
    private readonly Dictionary<int, (string FullName, string RegistrationNumber)> _candidateIdentities = new();

    public ObservableCollection<LookupOption> StudentOptions { get; } = new();
    public ObservableCollection<ChoiceOption> MethodOptions { get; } = new();
    public ObservableCollection<ChoiceOption> PurposeOptions { get; } = new();
    public ObservableCollection<ChoiceOption> StatusOptions { get; } = new();

    public PaymentEditViewModel(ILanguageService language)
    {
        Language = language;
        // The lists are filled here so that properties set right after construction, as in
        // FromEntity, are checked against real options.
        RefreshChoiceOptions();
        StudentOptions.CollectionChanged += (_, _) => RefreshCandidateSummary();
        // On a language change, rebuild the lists with new labels and raise every text property
        // that reads from Language, since none of them store their text.
        Language.PropertyChanged += (_, _) =>
        {
            RefreshChoiceOptions();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(AmountValidationMessage));
            OnPropertyChanged(nameof(PaymentDateValidationMessage));
            OnPropertyChanged(nameof(SelectedStatusLabel));
            OnPropertyChanged(nameof(NotesSummaryText));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            RefreshPresentationLabels();
        };
    }

    public ILanguageService Language { get; }
    /// <summary>
    /// Id 0 marks a payment not yet saved; it picks the title and decides how ResolvePaidAt fills a
    /// missing time.
    /// </summary>
    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewPayment"] : Language["Edit"];
    public string SubTitle => Language["PaymentFile"];
    public string FormSubtitle => Language["PaymentEditorFormSubtitle"];
    public string TransactionSectionTitle => Language["PaymentEditorTransactionSectionTitle"];
    public string PaymentPreviewTitle => Language["PaymentEditorPreviewTitle"];
    public string PaymentPreviewHint => Language["PaymentEditorPreviewHint"];
    public string PaymentAmountCaption => Language["PaymentEditorAmountCaption"];
    public string PaymentStatusCaption => Language["PaymentEditorStatusCaption"];
    public string PaymentStatusScopeHint => Language["PaymentEditorStatusScopeHint"];
    public string FormFooterHint => Language["PaymentEditorFooterHint"];
    public string NotesPlaceholder => Language["PaymentEditorNotesPlaceholder"];
    public string OptionalReferenceLabel => string.Format(Language["PaymentEditorOptionalLabelFormat"], Language["Reference"]);
    public string OptionalNotesLabel => string.Format(Language["PaymentEditorOptionalLabelFormat"], Language["Notes"]);
    /// <summary>
    /// The format keeps group separators and up to 28 decimals, the most a decimal can hold, and
    /// drops trailing zeros: 1500.50 shows as 1500.5, grouped with the ar-DZ or fr-DZ separators,
    /// followed by the currency label.
    /// </summary>
    public string AmountSummaryText => $"{Amount.ToString("#,0.############################", CultureInfo.GetCultureInfo(Language.IsRightToLeft ? "ar-DZ" : "fr-DZ"))} {Language["PaymentEditorCurrency"]}";
    /// <summary>
    /// Shows the translated label of the current code, or the raw code when the list has no match.
    /// </summary>
    public string SelectedMethodLabel => MethodOptions.FirstOrDefault(option => option.Value == Method)?.Label ?? Method ?? string.Empty;
    public string SelectedPurposeLabel => PurposeOptions.FirstOrDefault(option => option.Value == Purpose)?.Label ?? Purpose ?? string.Empty;
    /// <summary>
    /// Without a candidate this prompts to choose one; otherwise it uses a non-blank stored
    /// identity name, then a non-blank StudentOptions label, then the unavailable text.
    /// </summary>
    public string SummaryCandidateName => StudentId > 0
        ? (_candidateIdentities.TryGetValue(StudentId, out var identity) && !string.IsNullOrWhiteSpace(identity.FullName)
            ? identity.FullName
            : StudentOptions.FirstOrDefault(option => option.Id == StudentId)?.Label is { } label && !string.IsNullOrWhiteSpace(label)
                ? label
                : Language["PaymentEditorCandidateUnavailable"])
        : Language["ChooseCandidate"];
    /// <summary>
    /// Empty unless WithCandidateIdentity stored an entry for the current candidate.
    /// </summary>
    public string SummaryCandidateReference => StudentId > 0 && _candidateIdentities.TryGetValue(StudentId, out var reference)
        ? reference.RegistrationNumber
        : string.Empty;
    public bool IsValid => string.IsNullOrEmpty(ValidationMessage);
    /// <summary>
    /// A message from the view wins over the computed one; a blank or whitespace message counts as
    /// none.
    /// </summary>
    public string FormValidationMessage => string.IsNullOrWhiteSpace(InputValidationMessage)
        ? ValidationMessage
        : InputValidationMessage;
    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    public string ValidationMessage
    {
        // Checks run in this order and only the first failure is returned: with StudentId 7 and
        // Amount 0, the amount message appears even if the method is also invalid. An empty option
        // list fails its check, since All is true on no items.
        get
        {
            if (StudentId <= 0)
            {
                return Language["PaymentCandidateRequired"];
            }

            if (Amount <= 0)
            {
                return AmountValidationMessage;
            }

            if (MethodOptions.All(option => option.Value != Method))
            {
                return Language["PaymentMethodRequired"];
            }

            if (PurposeOptions.All(option => option.Value != Purpose))
            {
                return Language["PaymentPurposeRequired"];
            }

            if (StatusOptions.All(option => option.Value != Status))
            {
                return Language["PaymentStatusRequired"];
            }

            return string.Empty;
        }
    }

    public string AmountValidationMessage => Language["PaymentAmountPositive"];
    public string PaymentDateValidationMessage => Language["PaymentDateInvalid"];

    public string SelectedStatusLabel => StatusOptions.FirstOrDefault(option => option.Value == Status)?.Label ?? Status ?? string.Empty;
    public string NotesSummaryText => string.IsNullOrWhiteSpace(Notes)
        ? Language["PaymentNoNotes"]
        : Notes.Trim();

    /// <summary>
    /// The view sets and clears this message itself; nothing else in this class changes it.
    /// </summary>
    public void ShowInputValidationError(string message) => InputValidationMessage = message;
    public void ClearInputValidationError() => InputValidationMessage = string.Empty;

    /// <summary>
    /// The initializer runs after the constructor, so the choice lists already exist when Method,
    /// Purpose and Status are set. A stored "Cash" becomes "Especes", the code the method list
    /// uses; other values are kept even when not in a list, and then fail validation.
    /// </summary>
    public static PaymentEditViewModel FromEntity(Payment payment, ILanguageService language, IEnumerable<LookupOption> students) =>
        new PaymentEditViewModel(language)
        {
            Id = payment.Id,
            StudentId = payment.StudentId,
            Amount = payment.Amount,
            PaidAt = payment.PaidAt,
            _originalPaidTime = payment.PaidAt.TimeOfDay,
            Method = payment.Method == "Cash" ? "Especes" : payment.Method,
            Purpose = payment.Purpose,
            Status = payment.Status,
            Reference = payment.Reference,
            Notes = payment.Notes
        }.WithStudents(students);

    public PaymentEditViewModel WithStudents(IEnumerable<LookupOption> students)
    {
        // Save the selection and raise the guard so any write to StudentId during the replacement
        // is reverted; finally resets the guard even if enumerating students throws.
        _studentIdBeforeRefresh = StudentId;
        _refreshingStudentOptions = true;
        try
        {
            ReplaceOptions(StudentOptions, students);
        }
        finally
        {
            _refreshingStudentOptions = false;
        }

        // Raised after the list settles so bound controls match the kept id against the new
        // options.
        OnPropertyChanged(nameof(StudentId));
        RefreshCandidateSummary();
        return this;
    }

    /// <summary>
    /// Ids of zero or less are ignored, but the summary is still raised; a repeated id overwrites
    /// the earlier entry, and null parts become empty strings.
    /// </summary>
    public PaymentEditViewModel WithCandidateIdentity(int id, string fullName, string registrationNumber)
    {
        if (id > 0)
        {
            _candidateIdentities[id] = (fullName?.Trim() ?? string.Empty, registrationNumber?.Trim() ?? string.Empty);
        }

        RefreshCandidateSummary();
        return this;
    }

    /// <summary>
    /// Reference and Notes are trimmed; PaidAt goes through ResolvePaidAt so that a date without a
    /// time gets one.
    /// </summary>
    public Payment ToEntity() =>
        new()
        {
            Id = Id,
            StudentId = StudentId,
            Amount = Amount,
            PaidAt = ResolvePaidAt(),
            Method = Method,
            Purpose = Purpose,
            Status = Status,
            Reference = Reference.Trim(),
            Notes = Notes.Trim()
        };

    /// <summary>
    /// A non-midnight time is kept as is. At midnight, an existing payment gets its stored time
    /// back (the chosen day at 14:30 if it was saved at 14:30). A new payment, or one stored at
    /// midnight, gets the current Algeria time of day, so an exact midnight entry is never kept.
    /// </summary>
    private DateTime ResolvePaidAt()
    {
        if (PaidAt.TimeOfDay != TimeSpan.Zero)
        {
            return PaidAt;
        }

        var timeOfDay = !IsNew && _originalPaidTime != TimeSpan.Zero
            ? _originalPaidTime
            : AlgeriaBusinessTime.LocalNow.TimeOfDay;

        return PaidAt.Date.Add(timeOfDay);
    }

    private void RefreshChoiceOptions()
    {
        // Returns at once if a refresh is already under way, so a nested call cannot overwrite the
        // saved values.
        if (_refreshingChoiceOptions)
        {
            return;
        }

        _methodBeforeRefresh = Method;
        _purposeBeforeRefresh = Purpose;
        _statusBeforeRefresh = Status;
        _refreshingChoiceOptions = true;
        try
        {
            // The first string is the code stored on the payment, the second its label in the
            // current language.
            ReplaceOptions(MethodOptions, new[]
            {
                new ChoiceOption("Especes", Language["Cash"]),
                new ChoiceOption("CCP", Language["Ccp"]),
                new ChoiceOption("Virement", Language["Transfer"]),
                new ChoiceOption("Carte", Language["Card"]),
                new ChoiceOption("Autre", Language["Other"])
            });
            ReplaceOptions(PurposeOptions, new[]
            {
                new ChoiceOption("Inscription", Language["RegistrationPayment"]),
                new ChoiceOption("Code", Language["CodePayment"]),
                new ChoiceOption("Conduite", Language["DrivingPayment"]),
                new ChoiceOption("Examen", Language["ExamPayment"]),
                new ChoiceOption("Dossier", Language["FilePayment"]),
                new ChoiceOption("Autre", Language["Other"])
            });
            ReplaceOptions(StatusOptions, new[]
            {
                new ChoiceOption("Paye", Language["PaidStatus"]),
                new ChoiceOption("Partiel", Language["PartialStatus"]),
                new ChoiceOption("En attente", Language["PendingPaymentStatus"]),
                new ChoiceOption("Annule", Language["CancelledPaymentStatus"])
            });
        }
        finally
        {
            _refreshingChoiceOptions = false;
        }

        // Raised after the guard drops so bound controls select the saved codes again in the
        // rebuilt lists.
        OnPropertyChanged(nameof(Method));
        OnPropertyChanged(nameof(Purpose));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(SelectedMethodLabel));
        OnPropertyChanged(nameof(SelectedPurposeLabel));
        OnPropertyChanged(nameof(SelectedStatusLabel));
    }

    /// <summary>
    /// Raises every fixed caption that reads from Language, plus the summaries whose text depends
    /// on it.
    /// </summary>
    private void RefreshPresentationLabels()
    {
        OnPropertyChanged(nameof(FormSubtitle));
        OnPropertyChanged(nameof(TransactionSectionTitle));
        OnPropertyChanged(nameof(PaymentPreviewTitle));
        OnPropertyChanged(nameof(PaymentPreviewHint));
        OnPropertyChanged(nameof(PaymentAmountCaption));
        OnPropertyChanged(nameof(PaymentStatusCaption));
        OnPropertyChanged(nameof(PaymentStatusScopeHint));
        OnPropertyChanged(nameof(FormFooterHint));
        OnPropertyChanged(nameof(NotesPlaceholder));
        OnPropertyChanged(nameof(OptionalReferenceLabel));
        OnPropertyChanged(nameof(OptionalNotesLabel));
        OnPropertyChanged(nameof(AmountSummaryText));
        OnPropertyChanged(nameof(SelectedMethodLabel));
        OnPropertyChanged(nameof(SelectedPurposeLabel));
        RefreshCandidateSummary();
    }

    private void RefreshCandidateSummary()
    {
        OnPropertyChanged(nameof(SummaryCandidateName));
        OnPropertyChanged(nameof(SummaryCandidateReference));
    }

    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> options)
    {
        var values = options.ToArray();
        // Items equal in order to the current ones leave the collection alone, so no
        // CollectionChanged fires; otherwise it is cleared and refilled, and an empty input leaves
        // it empty.
        if (target.SequenceEqual(values))
        {
            return;
        }

        target.Clear();
        foreach (var value in values)
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// The toolkit calls this after the field is set and before raising PropertyChanged, so writing
    /// the field back here makes the event report the kept id.
    /// </summary>
    partial void OnStudentIdChanged(int value)
    {
        if (_refreshingStudentOptions)
        {
            studentId = _studentIdBeforeRefresh;
        }
    }

    /// <summary>
    /// Same revert as for StudentId: during a list refresh the saved method code is put back.
    /// </summary>
    partial void OnMethodChanged(string value)
    {
        if (_refreshingChoiceOptions)
        {
            method = _methodBeforeRefresh;
        }
    }

    partial void OnPurposeChanged(string value)
    {
        if (_refreshingChoiceOptions)
        {
            purpose = _purposeBeforeRefresh;
        }
    }

    /// <summary>
    /// SelectedStatusLabel is raised here because Status has no NotifyPropertyChangedFor entry for
    /// it.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        if (_refreshingChoiceOptions)
        {
            status = _statusBeforeRefresh;
        }

        OnPropertyChanged(nameof(SelectedStatusLabel));
    }
}
