/*
 * Backs the create-or-edit form for a Student record. Every editable field is an observable
 * property, and validation text, payment status, section summaries and OCR state are derived from
 * those properties. FromEntity loads a Student into a new instance. The generated On…Changed hooks
 * then re-raise dependent properties and keep base price, reduction and final price consistent,
 * and ToEntity writes trimmed, canonical values back with prices zeroed when payments cannot be
 * managed. OCR input is handled in order: BeginOcrAnalysis, then ApplyOcrSuggestions or
 * ApplyPhoneOcrSuggestions (both funnel into ApplyOcrSuggestionsCore), or
 * CompleteOcrAnalysisWithoutSuggestions or FailOcrAnalysis. ConfirmOcrCorrection and
 * ClearOcrSource reset the review state. Every change of the language service rebuilds the option
 * lists and re-raises the localized texts.
 */
#pragma warning disable CS1591
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Core.Intelligence.Documents;
using System.ComponentModel;

namespace PribeVo.App.ViewModels;

public sealed partial class StudentEditViewModel : ObservableObject
{
    /// <summary>
    /// Invoked afresh on every LookupPermit and RefreshChoiceOptions call, so the current permit
    /// list is used each time. When it is null, no permit defaults are ever applied and the fixed
    /// fallback category list is shown.
    /// </summary>
    private readonly Func<IEnumerable<PermitType>>? _permitProvider;
    /// <summary>
    /// Evaluated on every read of CanManagePayments, so a permission change takes effect on the
    /// next read instead of being fixed at construction.
    /// </summary>
    private readonly Func<bool> _canManagePayments;
    /// <summary>
    /// Stays empty until InitializeAutoDossier runs. While it is empty, UpdateAutoDossierPrefix
    /// does nothing, so instances built by FromEntity never have their registration number
    /// regenerated.
    /// </summary>
    private string _autoDossierSuffix = string.Empty;
    /// <summary>
    /// Starts at "B" to match the initial licenseCategory. OnLicenseCategoryChanged reads it to
    /// tell whether BasePrice still equals the old category's permit default.
    /// </summary>
    private string _previousLicenseCategory = "B";

    /// <summary>
    /// This collection and the other option collections below are refilled in place by
    /// ReplaceOptions, so bound controls keep the same instance across language changes.
    /// </summary>
    public ObservableCollection<PermitCategoryChoiceOption> LicenseCategoryOptions { get; } = [];

    public ObservableCollection<ChoiceOption> StudentStatusOptions { get; } = [];

    public ObservableCollection<ChoiceOption> ProgressStatusOptions { get; } = [];

    public ObservableCollection<ChoiceOption> WilayaOptions { get; } = [];

    /// <summary>
    /// Depends on the current Wilaya. It is rebuilt whenever Wilaya changes and on every language
    /// change.
    /// </summary>
    public ObservableCollection<ChoiceOption> CommuneOptions { get; } = [];

    public StudentEditViewModel(
        ILanguageService language,
        Func<IEnumerable<PermitType>>? permitProvider = null,
        Func<bool>? canManagePayments = null)
    {
        Language = language;
        _permitProvider = permitProvider;
        // Without an injected delegate, the static permission is re-read on every call rather than
        // captured once.
        _canManagePayments = canManagePayments ?? (() => AppPermissionService.CanManagePayments);
        // RefreshChoiceOptions also rebuilds the wilaya list. The commune list is built for the
        // still-empty Wilaya at this point.
        RefreshChoiceOptions();
        RefreshCommuneOptions();
        // Fires on any property change of the language service, not only the culture. Each
        // localized computed property must be listed here, or it keeps its old language until some
        // other trigger raises it.
        Language.PropertyChanged += (_, _) =>
        {
            RefreshChoiceOptions();
            RefreshWilayaOptions();
            RefreshCommuneOptions();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(PaymentStatus));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            OnPropertyChanged(nameof(DocumentCompletionLabel));
            OnPropertyChanged(nameof(PermitDefaultsSummary));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(IdentitySectionSummary));
            OnPropertyChanged(nameof(DocumentsSectionSummary));
            OnPropertyChanged(nameof(TrainingSectionSummary));
            OnPropertyChanged(nameof(ContractSectionSummary));
            OnPropertyChanged(nameof(DossierSummaryText));
            OnPropertyChanged(nameof(OcrStatusText));
            OnPropertyChanged(nameof(OcrProgressText));
            OnPropertyChanged(nameof(OcrDetectedFieldsText));
            OnPropertyChanged(nameof(OcrDisplayMessage));
            OnPropertyChanged(nameof(CandidateSourceStatusText));
            OnPropertyChanged(nameof(OcrAttentionFieldLabel));
            OnPropertyChanged(nameof(CandidateReadySummaryText));
            OnPropertyChanged(nameof(OcrOverallConfidenceText));
            NotifyOcrConfidenceChanged();
        };
    }

    public ILanguageService Language { get; }

    /// <summary>
    /// Call this for new records only. The suffix is generated once, and later changes to FullName
    /// or RegistrationDate rebuild the number around the same suffix while Id is 0.
    /// </summary>
    public void InitializeAutoDossier()
    {
        _autoDossierSuffix = DossierNumberGenerator.GenerateSuffix(4);
        UpdateAutoDossierPrefix();
    }

    private void UpdateAutoDossierPrefix()
    {
        if (string.IsNullOrEmpty(_autoDossierSuffix)) return;
        // Overwrites whatever is in RegistrationNumber, so a hand-typed number on a new record is
        // replaced the next time the name or the registration date changes.
        RegistrationNumber = DossierNumberGenerator.Build(FullName, RegistrationDate.Year, _autoDossierSuffix);
    }

    /// <summary>
    /// An Id of 0 marks a record that has not been saved yet. It switches the title, the button
    /// text and the automatic dossier numbering.
    /// </summary>
    public bool IsNew => Id == 0;
    public bool CanManagePayments => _canManagePayments();
    /// <summary>
    /// The contract section is gated by the same payment permission, which SelectSection and
    /// OnSelectedSectionIndexChanged also enforce.
    /// </summary>
    public bool CanShowContract => CanManagePayments;
    public string PrimaryActionText => IsNew ? Language["SaveCandidate"] : Language["SaveChanges"];

    [ObservableProperty]
    private int id;

    [ObservableProperty]
    private string registrationNumber = string.Empty;

    [ObservableProperty]
    private string fullName = string.Empty;

    [ObservableProperty]
    private DateTime? birthDate;

    [ObservableProperty]
    private string birthPlace = string.Empty;

    [ObservableProperty]
    private string nationalIdNumber = string.Empty;

    [ObservableProperty]
    private string phone = string.Empty;

    [ObservableProperty]
    private string address = string.Empty;

    [ObservableProperty]
    private string wilaya = string.Empty;

    [ObservableProperty]
    private string commune = string.Empty;

    /// <summary>
    /// Holds OCR or reviewed wilaya text that could not be resolved to a known wilaya. It is set by
    /// ApplyReviewedGeography and cleared at the start of that method and by ClearOcrSource. While
    /// it is non-empty, the identity section reports that it needs review.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnresolvedOcrGeography))]
    [NotifyPropertyChangedFor(nameof(IdentitySectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    private string unresolvedOcrWilaya = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnresolvedOcrGeography))]
    [NotifyPropertyChangedFor(nameof(IdentitySectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    private string unresolvedOcrCommune = string.Empty;

    /// <summary>
    /// This default must match _previousLicenseCategory. Because the generated setter only fires on
    /// a real change, assigning "B" again applies no permit defaults.
    /// </summary>
    [ObservableProperty]
    private string licenseCategory = "B";

    [ObservableProperty]
    private decimal basePrice;

    [ObservableProperty]
    private decimal reductionAmount;

    [ObservableProperty]
    private decimal finalPrice;

    [ObservableProperty]
    private decimal paidAmount;

    /// <summary>
    /// Its Year feeds the automatic dossier number, so changing it on a new record rebuilds
    /// RegistrationNumber.
    /// </summary>
    [ObservableProperty]
    private DateTime registrationDate = AlgeriaBusinessTime.Today;

    /// <summary>
    /// These literals are the stored values used as keys in ProgressStatusOptions, so a record
    /// keeps these values whatever the display language.
    /// </summary>
    [ObservableProperty]
    private string codeStatus = "Non commence";

    [ObservableProperty]
    private string drivingStatus = "Non commence";

    [ObservableProperty]
    private int codeHoursCompleted;

    [ObservableProperty]
    private int drivingHoursCompleted;

    /// <summary>
    /// Each of the five document flags re-raises the count and every summary that includes it, so
    /// they must be set through the property, as MarkDocumentReceived does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceivedDocumentCount))]
    [NotifyPropertyChangedFor(nameof(DocumentCompletionLabel))]
    [NotifyPropertyChangedFor(nameof(DocumentsSectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(CandidateReadySummaryText))]
    private bool medicalCertificateReceived;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceivedDocumentCount))]
    [NotifyPropertyChangedFor(nameof(DocumentCompletionLabel))]
    [NotifyPropertyChangedFor(nameof(DocumentsSectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(CandidateReadySummaryText))]
    private bool photosReceived;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceivedDocumentCount))]
    [NotifyPropertyChangedFor(nameof(DocumentCompletionLabel))]
    [NotifyPropertyChangedFor(nameof(DocumentsSectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(CandidateReadySummaryText))]
    private bool residenceCertificateReceived;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceivedDocumentCount))]
    [NotifyPropertyChangedFor(nameof(DocumentCompletionLabel))]
    [NotifyPropertyChangedFor(nameof(DocumentsSectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(CandidateReadySummaryText))]
    private bool birthCertificateReceived;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceivedDocumentCount))]
    [NotifyPropertyChangedFor(nameof(DocumentCompletionLabel))]
    [NotifyPropertyChangedFor(nameof(DocumentsSectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(CandidateReadySummaryText))]
    private bool bloodTypeCardReceived;

    /// <summary>
    /// The stored value matches the keys of StudentStatusOptions; only the labels are localized.
    /// </summary>
    [ObservableProperty]
    private string status = "Actif";

    [ObservableProperty]
    private string notes = string.Empty;

    /// <summary>
    /// Overwritten from the matching permit whenever the category changes or ApplyPermitDefaults
    /// finds a permit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PermitDefaultsSummary))]
    private string circuitAddress = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PermitDefaultsSummary))]
    private int trainingPeriodMonths;

    /// <summary>
    /// Cleared whenever name, birth date, national id or phone changes, because the warning was
    /// computed for the previous identity. It is set only by CheckDuplicateWarningAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDuplicateWarning))]
    private string duplicateWarning = string.Empty;

    /// <summary>
    /// Until this is true, rule violations from ValidationMessage stay hidden from
    /// FormValidationMessage, so an empty new form does not open with errors.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    private bool hasAttemptedSubmit;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    private string inputValidationMessage = string.Empty;

    /// <summary>
    /// Indexes CandidateEditorSection values 0 to 3. OnSelectedSectionIndexChanged forces invalid
    /// or unpermitted values back to 0.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdentitySectionActive))]
    [NotifyPropertyChangedFor(nameof(IsDocumentsSectionActive))]
    [NotifyPropertyChangedFor(nameof(IsTrainingSectionActive))]
    [NotifyPropertyChangedFor(nameof(IsContractSectionActive))]
    private int selectedSectionIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OcrStatusText))]
    [NotifyPropertyChangedFor(nameof(OcrProgressText))]
    [NotifyPropertyChangedFor(nameof(OcrProgressPercent))]
    [NotifyPropertyChangedFor(nameof(CanStartOcr))]
    [NotifyPropertyChangedFor(nameof(IsOcrIdle))]
    [NotifyPropertyChangedFor(nameof(OcrDisplayMessage))]
    private bool isOcrBusy;

    /// <summary>
    /// Blocks a new OCR start while a phone request is in flight, in addition to IsOcrBusy.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartOcr))]
    private bool isPhoneRequestBusy;

    /// <summary>
    /// Number of field values actually applied from the last OCR result. It stays 0 after a
    /// no-suggestion or failed read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOcrSuggestions))]
    [NotifyPropertyChangedFor(nameof(OcrStatusText))]
    [NotifyPropertyChangedFor(nameof(OcrProgressText))]
    [NotifyPropertyChangedFor(nameof(OcrProgressPercent))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(IsOcrIdle))]
    [NotifyPropertyChangedFor(nameof(OcrDisplayMessage))]
    private int ocrSuggestionCount;

    /// <summary>
    /// Number of applied fields below the review threshold, or 1 when only unresolved geography
    /// needs review.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingOcrReview))]
    [NotifyPropertyChangedFor(nameof(OcrStatusText))]
    [NotifyPropertyChangedFor(nameof(IdentitySectionSummary))]
    [NotifyPropertyChangedFor(nameof(DossierSummaryText))]
    [NotifyPropertyChangedFor(nameof(CandidateReadySummaryText))]
    private int ocrPendingReviewCount;

    /// <summary>
    /// Confidence per field, clamped to 0–1. It is not observable itself, so every change to it
    /// must be followed by NotifyOcrConfidenceChanged to refresh the bound texts.
    /// </summary>
    private readonly Dictionary<DocumentField, double> _ocrConfidenceByField = [];

    [ObservableProperty]
    private string ocrAttentionFieldLabel = string.Empty;

    [ObservableProperty]
    private string ocrAttentionValue = string.Empty;

    [ObservableProperty]
    private string ocrAttentionConfidenceText = string.Empty;

    [ObservableProperty]
    private string ocrSourceName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOcrPreviewImage))]
    private string ocrPreviewImagePath = string.Empty;

    [ObservableProperty]
    private string ocrSourceTimestampText = string.Empty;

    /// <summary>
    /// Used as the status line of the candidate-source area. When it is empty,
    /// CandidateSourceStatusText falls back to a localized hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CandidateSourceStatusText))]
    private string commandDockMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOcrFailure))]
    [NotifyPropertyChangedFor(nameof(IsOcrIdle))]
    [NotifyPropertyChangedFor(nameof(OcrDisplayMessage))]
    private string ocrFailureMessage = string.Empty;

    /// <summary>
    /// Re-entrancy guard shared by the three price handlers. While it is set, a handler triggered
    /// by another handler's assignment skips its own recomputation, which stops base, reduction and
    /// final price from feeding back into each other.
    /// </summary>
    private bool _suppressPriceSync;

    /// <summary>
    /// IsNew, Title and PrimaryActionText depend on Id but are computed properties, so they are
    /// raised by hand here.
    /// </summary>
    partial void OnIdChanged(int value)
    {
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PrimaryActionText));
    }

    partial void OnRegistrationNumberChanged(string value)
    {
        NotifyIdentitySummaryChanged();
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    /// <summary>
    /// Rebuilds the dossier number only while the record is unsaved. The call does nothing until
    /// InitializeAutoDossier has set a suffix.
    /// </summary>
    partial void OnFullNameChanged(string value)
    {
        DuplicateWarning = string.Empty;
        NotifyIdentitySummaryChanged();
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
        if (Id == 0) UpdateAutoDossierPrefix();
    }

    partial void OnBirthDateChanged(DateTime? value)
    {
        DuplicateWarning = string.Empty;
        NotifyIdentitySummaryChanged();
    }

    partial void OnBirthPlaceChanged(string value)
    {
        NotifyIdentitySummaryChanged();
    }

    partial void OnNationalIdNumberChanged(string value)
    {
        DuplicateWarning = string.Empty;
        NotifyIdentitySummaryChanged();
    }

    partial void OnPhoneChanged(string value)
    {
        DuplicateWarning = string.Empty;
        NotifyIdentitySummaryChanged();
    }

    partial void OnAddressChanged(string value)
    {
        NotifyIdentitySummaryChanged();
    }

    /// <summary>
    /// When the value resolves to a differently spelled canonical wilaya, the canonical value is
    /// assigned and this method returns. That assignment re-enters the handler with the canonical
    /// value, and the nested call does the commune work, so it is not done twice. The existing
    /// commune is then either re-resolved inside the new wilaya or cleared, which keeps Commune
    /// consistent with Wilaya.
    /// </summary>
    partial void OnWilayaChanged(string value)
    {
        NotifyIdentitySummaryChanged();
        if (AlgeriaGeoData.TryResolveWilaya(value, out var canonicalWilaya) &&
            !string.Equals(value, canonicalWilaya, StringComparison.Ordinal))
        {
            Wilaya = canonicalWilaya;
            return;
        }
        RefreshCommuneOptions();
        if (string.IsNullOrWhiteSpace(Commune))
        {
            return;
        }
        if (AlgeriaGeoData.TryResolveCommune(Wilaya, Commune, out var canonicalCommune))
        {
            Commune = canonicalCommune;
        }
        else
        {
            Commune = string.Empty;
        }
    }

    partial void OnCommuneChanged(string value)
    {
        NotifyIdentitySummaryChanged();
    }

    /// <summary>
    /// Updates the permit defaults for the new category. The base price is replaced when payments
    /// are manageable and the record is new, has no price yet, or still carries the old category's
    /// default price. Example: a saved record on B with BasePrice equal to B's permit price moves
    /// to C and gets C's price, while a custom BasePrice is kept. Circuit address and training
    /// months are always overwritten when a permit exists. An unknown category changes nothing, but
    /// it still becomes the new previous category.
    /// </summary>
    partial void OnLicenseCategoryChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedLicenseCategoryDescription));
        OnPropertyChanged(nameof(TrainingSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
        var previousCategory = _previousLicenseCategory;
        _previousLicenseCategory = value;
        var permit = LookupPermit(value);
        if (permit is null)
        {
            return;
        }
        var previousPermit = LookupPermit(previousCategory);
        var previousDefaultPrice = previousPermit is not null && BasePrice == previousPermit.BasePrice;
        if (CanManagePayments && ((IsNew || BasePrice == 0) || previousDefaultPrice))
        {
            BasePrice = permit.BasePrice;
        }
        CircuitAddress = permit.CircuitAddress;
        TrainingPeriodMonths = permit.TrainingPeriodMonths;
    }

    /// <summary>
    /// Derives FinalPrice as BasePrice minus ReductionAmount, floored at 0. Example: 30000 and 5000
    /// give 25000; 10000 and 12000 give 0, with the reduction left at 12000. The guard stops
    /// OnFinalPriceChanged from writing the reduction back.
    /// </summary>
    partial void OnBasePriceChanged(decimal value)
    {
        if (_suppressPriceSync) return;
        _suppressPriceSync = true;
        FinalPrice = Math.Max(0, BasePrice - ReductionAmount);
        _suppressPriceSync = false;
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(PaymentStatus));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
        OnPropertyChanged(nameof(PaymentProgressPercent));
        OnPropertyChanged(nameof(ContractSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
    }

    /// <summary>
    /// Same derivation as for the base price, reached when the reduction is edited. It is skipped
    /// while OnFinalPriceChanged is writing the reduction.
    /// </summary>
    partial void OnReductionAmountChanged(decimal value)
    {
        if (_suppressPriceSync) return;
        _suppressPriceSync = true;
        FinalPrice = Math.Max(0, BasePrice - ReductionAmount);
        _suppressPriceSync = false;
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(PaymentStatus));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
        OnPropertyChanged(nameof(PaymentProgressPercent));
        OnPropertyChanged(nameof(ContractSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
    }

    /// <summary>
    /// An edited final price is turned back into a reduction. Example: a base of 30000 with a final
    /// of 27000 gives a reduction of 3000, and a final above the base gives a reduction of 0. When
    /// the change came from the other two handlers, the guard is already set and only the
    /// notifications run.
    /// </summary>
    partial void OnFinalPriceChanged(decimal value)
    {
        if (!_suppressPriceSync)
        {
            _suppressPriceSync = true;
            ReductionAmount = Math.Max(0, BasePrice - FinalPrice);
            _suppressPriceSync = false;
        }
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(PaymentStatus));
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
        OnPropertyChanged(nameof(PaymentProgressPercent));
        OnPropertyChanged(nameof(ContractSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
    }

    partial void OnPaidAmountChanged(decimal value)
    {
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(PaymentStatus));
        OnPropertyChanged(nameof(PaymentProgressPercent));
        OnPropertyChanged(nameof(ContractSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
    }

    /// <summary>
    /// Rebuilds the dossier number for unsaved records, because the number embeds
    /// RegistrationDate.Year.
    /// </summary>
    partial void OnRegistrationDateChanged(DateTime value)
    {
        if (Id == 0) UpdateAutoDossierPrefix();
        OnPropertyChanged(nameof(TrainingSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
    }

    partial void OnCodeHoursCompletedChanged(int value)
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    partial void OnDrivingHoursCompletedChanged(int value)
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
        OnPropertyChanged(nameof(TrainingSectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
    }
    /// <summary>
    /// The reset assignment re-enters this handler with 0, which passes the check. Contract is
    /// refused when payments cannot be managed.
    /// </summary>
    partial void OnSelectedSectionIndexChanged(int value)
    {
        if (value is < 0 or > 3 || (value == (int)CandidateEditorSection.Contract && !CanManagePayments))
        {
            SelectedSectionIndex = 0;
        }
    }

    public bool IsIdentitySectionActive => SelectedSectionIndex == (int)CandidateEditorSection.Identity;
    public bool IsDocumentsSectionActive => SelectedSectionIndex == (int)CandidateEditorSection.Documents;
    public bool IsTrainingSectionActive => SelectedSectionIndex == (int)CandidateEditorSection.Training;
    public bool IsContractSectionActive => SelectedSectionIndex == (int)CandidateEditorSection.Contract;

    public string Title => IsNew ? Language["NewStudent"] : Language["EditDossier"];

    public string SubTitle => Language["StudentFile"];

    public string PermitDefaultsSummary => string.Format(
        Language["CandidatePermitDefaultsSummaryFormat"],
        TrainingPeriodMonths,
        CircuitAddress);

    /// <summary>
    /// Valid exactly when ValidationMessage finds no rule broken, independent of submit state.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(ValidationMessage);

    /// <summary>
    /// A message set by ShowInputValidationError takes priority. Rule messages appear only after a
    /// submit attempt.
    /// </summary>
    public string FormValidationMessage =>
        !string.IsNullOrWhiteSpace(InputValidationMessage)
            ? InputValidationMessage
            : HasAttemptedSubmit
                ? ValidationMessage
                : string.Empty;

    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    /// <summary>
    /// Rules are checked in order, and only the first failing one is reported. Price fields are
    /// checked only for users who can manage payments, since for others they are forced to 0.
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RegistrationNumber) || string.IsNullOrWhiteSpace(FullName))
            {
                return Language["CandidateIdentityValidationRequired"];
            }

            if (CodeHoursCompleted < 0 || DrivingHoursCompleted < 0 ||
                (CanManagePayments && (BasePrice < 0 || ReductionAmount < 0 || FinalPrice < 0)))
            {
                return Language["CandidateNumericValuesNonNegative"];
            }

            return string.Empty;
        }
    }

    public bool HasDuplicateWarning => !string.IsNullOrWhiteSpace(DuplicateWarning);

    public bool HasUnresolvedOcrGeography =>
        !string.IsNullOrWhiteSpace(UnresolvedOcrWilaya) || !string.IsNullOrWhiteSpace(UnresolvedOcrCommune);

    /// <summary>
    /// Counts the five received-document flags, so the result ranges from 0 to 5.
    /// </summary>
    public int ReceivedDocumentCount =>
        (PhotosReceived ? 1 : 0) +
        (BirthCertificateReceived ? 1 : 0) +
        (ResidenceCertificateReceived ? 1 : 0) +
        (MedicalCertificateReceived ? 1 : 0) +
        (BloodTypeCardReceived ? 1 : 0);

    public string DocumentCompletionLabel => string.Format(Language["CandidateDocumentsCountFormat"], ReceivedDocumentCount);

    /// <summary>
    /// Chooses the singular format key only when exactly one field awaits review; 0 or several use
    /// the plural format.
    /// </summary>
    public string CandidateReadySummaryText => string.Format(
        Language[OcrPendingReviewCount == 1
            ? "CandidateReadyToSaveSummarySingleReviewFormat"
            : "CandidateReadyToSaveSummaryFormat"],
        ReceivedDocumentCount,
        OcrPendingReviewCount);

    /// <summary>
    /// Counts eight filled identity fields, excluding the registration number. It is also used as
    /// the OCR "fields filled" figure.
    /// </summary>
    public int IdentityCompletedFieldCount =>
        (!string.IsNullOrWhiteSpace(FullName) ? 1 : 0) +
        (BirthDate.HasValue ? 1 : 0) +
        (!string.IsNullOrWhiteSpace(BirthPlace) ? 1 : 0) +
        (!string.IsNullOrWhiteSpace(NationalIdNumber) ? 1 : 0) +
        (!string.IsNullOrWhiteSpace(Phone) ? 1 : 0) +
        (!string.IsNullOrWhiteSpace(Address) ? 1 : 0) +
        (!string.IsNullOrWhiteSpace(Wilaya) ? 1 : 0) +
        (!string.IsNullOrWhiteSpace(Commune) ? 1 : 0);

    /// <summary>
    /// Pending OCR review or unresolved geography overrides the field count with a needs-review
    /// label.
    /// </summary>
    public string IdentitySectionSummary =>
        HasPendingOcrReview || HasUnresolvedOcrGeography
            ? Language["CandidateSectionNeedsReview"]
            : string.Format(Language["CandidateIdentityCountFormat"], IdentityCompletedFieldCount);

    public string DocumentsSectionSummary =>
        string.Format(Language["CandidateDocumentsRailCountFormat"], ReceivedDocumentCount);

    public string TrainingSectionSummary =>
        !string.IsNullOrWhiteSpace(LicenseCategory)
            ? string.Format(Language["CandidateTrainingRailFormat"], LicenseCategory)
            : Language["CandidateSectionToComplete"];

    /// <summary>
    /// Shows the price only when it is positive and visible to the user, formatted in the current
    /// culture.
    /// </summary>
    public string ContractSectionSummary =>
        CanManagePayments && FinalPrice > 0
            ? string.Format(CultureInfo.CurrentCulture, Language["CandidateContractRailFormat"], FinalPrice)
            : Language["CandidateSectionToComplete"];

    /// <summary>
    /// Users without payment permission get a three-part summary without the contract section. The
    /// two format keys must have three and four placeholders respectively.
    /// </summary>
    public string DossierSummaryText =>
        !CanManagePayments
            ? string.Format(
                Language["CandidateDossierSummaryNoContractFormat"],
                IdentitySectionSummary,
                DocumentsSectionSummary,
                TrainingSectionSummary)
            : string.Format(
            Language["CandidateDossierSummaryFormat"],
            IdentitySectionSummary,
            DocumentsSectionSummary,
            TrainingSectionSummary,
            ContractSectionSummary);

    public bool HasOcrSuggestions => OcrSuggestionCount > 0;

    public bool HasPendingOcrReview => OcrPendingReviewCount > 0;

    public bool HasOcrPreviewImage => !string.IsNullOrWhiteSpace(OcrPreviewImagePath);

    public bool CanStartOcr => !IsOcrBusy && !IsPhoneRequestBusy;

    public string CandidateSourceStatusText =>
        !string.IsNullOrWhiteSpace(CommandDockMessage)
            ? CommandDockMessage
            : Language["CandidateSourceDataHint"];

    public bool HasOcrFailure => !string.IsNullOrWhiteSpace(OcrFailureMessage);

    /// <summary>
    /// Idle means no read is running and no result or failure is on display.
    /// </summary>
    public bool IsOcrIdle => !IsOcrBusy && !HasOcrSuggestions && !HasOcrFailure;

    /// <summary>
    /// Uses the minimum across fields, so the overall figure reflects the weakest field. Example:
    /// 0.97 and 0.82 give 82.
    /// </summary>
    public double OcrOverallConfidencePercent =>
        _ocrConfidenceByField.Count is 0 ? 0 : Math.Round(_ocrConfidenceByField.Values.Min() * 100);

    public string OcrOverallConfidenceText =>
        _ocrConfidenceByField.Count is 0
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture, Language["CandidateOcrConfidenceFormat"], OcrOverallConfidencePercent);

    public string OcrStatusText =>
        IsOcrBusy
            ? Language["CandidateOcrReading"]
            : HasOcrSuggestions
                ? string.Format(Language["CandidateOcrCompleteFormat"], OcrSuggestionCount, OcrPendingReviewCount)
                : Language["CandidateOcrReady"];

    /// <summary>
    /// Once suggestions exist, this shows the current identity field count, not the number of
    /// suggestions.
    /// </summary>
    public string OcrProgressText =>
        IsOcrBusy
            ? Language["CandidateOcrReading"]
            : HasOcrSuggestions
                ? string.Format(Language["CandidateOcrFieldsFilledFormat"], IdentityCompletedFieldCount)
                : Language["CandidateOcrReady"];

    public string OcrDetectedFieldsText => string.Format(Language["CandidateOcrDetectedFieldsFormat"], IdentityCompletedFieldCount);

    public string OcrDisplayMessage =>
        IsOcrBusy
            ? Language["CandidateOcrReadingHint"]
            : HasOcrSuggestions
                ? OcrDetectedFieldsText
                : HasOcrFailure
                    ? OcrFailureMessage
                    : Language["CandidateOcrReady"];

    /// <summary>
    /// A fixed value is shown while busy, 100 once suggestions exist, and 0 otherwise; there is no
    /// real progress tracking.
    /// </summary>
    public double OcrProgressPercent =>
        IsOcrBusy ? 45 : HasOcrSuggestions ? 100 : 0;

    public string FullNameOcrConfidence => FormatOcrConfidence(DocumentField.FullName);
    public string BirthDateOcrConfidence => FormatOcrConfidence(DocumentField.BirthDate);
    public string BirthPlaceOcrConfidence => FormatOcrConfidence(DocumentField.BirthPlace);
    public string NationalIdOcrConfidence => FormatOcrConfidence(DocumentField.NationalIdNumber);
    public string AddressOcrConfidence => FormatOcrConfidence(DocumentField.Address);
    public string WilayaOcrConfidence => FormatOcrConfidence(DocumentField.Wilaya);
    public string CommuneOcrConfidence => FormatOcrConfidence(DocumentField.Commune);

    /// <summary>
    /// Also marks a submit attempt, so rule messages from ValidationMessage appear once this input
    /// message is cleared.
    /// </summary>
    public void ShowInputValidationError(string message)
    {
        HasAttemptedSubmit = true;
        InputValidationMessage = message;
    }

    public void ClearInputValidationError()
    {
        InputValidationMessage = string.Empty;
    }

    /// <summary>
    /// Supplied by the host to look up possible duplicates for this form. When it is null, no
    /// warning is ever produced.
    /// </summary>
    public Func<StudentEditViewModel, Task<string?>>? DuplicateWarningProvider { get; set; }

    /// <summary>
    /// Floored at 0, so overpayment shows 0. Example: a final price of 25000 with 10000 paid leaves
    /// 15000.
    /// </summary>
    public decimal RemainingAmount => CanManagePayments
        ? Math.Max(0, FinalPrice - PaidAmount)
        : 0;

    /// <summary>
    /// An unpaid status covers both a zero or negative price and nothing paid yet. The paid status
    /// also covers overpayment.
    /// </summary>
    public string PaymentStatus =>
        !CanManagePayments
            ? Language["PermissionDenied"]
            : FinalPrice <= 0 || PaidAmount <= 0
                ? Language["UnpaidStatus"]
                : PaidAmount < FinalPrice
                    ? Language["PartialStatus"]
                    : Language["PaidStatus"];

    /// <summary>
    /// Decimal division is done before the cast to double, then clamped. Example: 10000 paid of
    /// 25000 gives 40, and overpayment gives 100.
    /// </summary>
    public double PaymentProgressPercent =>
        FinalPrice <= 0 ? 0 : Math.Clamp((double)(PaidAmount / FinalPrice) * 100, 0, 100);

    /// <summary>
    /// Matches the options case-insensitively. When no option matches, the trimmed category itself
    /// is shown.
    /// </summary>
    public string SelectedLicenseCategoryDescription =>
        LicenseCategoryOptions.FirstOrDefault(option =>
            string.Equals(option.Value, LicenseCategory, StringComparison.OrdinalIgnoreCase))?.Description
        ?? LicenseCategory?.Trim()
        ?? string.Empty;

    /// <summary>
    /// Assignment order matters here. Id is set first, so the record is not treated as new. Wilaya
    /// is set before Commune, because OnWilayaChanged may clear Commune. Prices are set after
    /// LicenseCategory, so permit defaults applied by the category change are overwritten by the
    /// stored values.
    /// </summary>
    public static StudentEditViewModel FromEntity(
        Student student,
        ILanguageService language,
        Func<IEnumerable<PermitType>>? permitProvider = null,
        Func<bool>? canManagePayments = null)
    {
        // Read once for the price copies below. The new instance keeps the delegate and re-reads
        // the permission later.
        var canManage = canManagePayments?.Invoke() ?? AppPermissionService.CanManagePayments;
        var viewModel = new StudentEditViewModel(language, permitProvider, canManagePayments)
        {
            Id = student.Id,
            RegistrationNumber = student.RegistrationNumber,
            FullName = student.FullName,
            BirthDate = student.BirthDate,
            BirthPlace = student.BirthPlace,
            NationalIdNumber = student.NationalIdNumber,
            Phone = student.Phone,
            Address = student.Address,
            Wilaya = AlgeriaGeoData.CanonicalWilaya(student.Wilaya)
        };

        viewModel.Commune = AlgeriaGeoData.CanonicalCommune(viewModel.Wilaya, student.Commune);
        viewModel.LicenseCategory = student.LicenseCategory;
        // The price hooks run on each of these assignments. The stored FinalPrice is assigned last
        // and wins: when it differs from base minus reduction, ReductionAmount is recomputed as
        // BasePrice minus FinalPrice, floored at 0.
        viewModel.BasePrice = canManage ? student.BasePrice : 0;
        viewModel.ReductionAmount = canManage ? student.ReductionAmount : 0;
        viewModel.FinalPrice = canManage ? student.FinalPrice : 0;
        viewModel.PaidAmount = canManage ? student.PaidAmount : 0;
        viewModel.RegistrationDate = student.RegistrationDate;
        viewModel.CodeStatus = student.CodeStatus;
        viewModel.DrivingStatus = student.DrivingStatus;
        viewModel.CodeHoursCompleted = student.CodeHoursCompleted;
        viewModel.DrivingHoursCompleted = student.DrivingHoursCompleted;
        viewModel.MedicalCertificateReceived = student.MedicalCertificateReceived;
        viewModel.PhotosReceived = student.PhotosReceived;
        viewModel.ResidenceCertificateReceived = student.ResidenceCertificateReceived;
        viewModel.BirthCertificateReceived = student.BirthCertificateReceived;
        viewModel.BloodTypeCardReceived = student.BloodTypeCardReceived;
        viewModel.Status = student.Status;
        viewModel.Notes = student.Notes;

        return viewModel;
    }

    /// <summary>
    /// Produces the record to save. Text is trimmed, geography is canonicalized, and all price
    /// fields become 0 when the user cannot manage payments, so such a save carries no prices.
    /// </summary>
    public Student ToEntity()
    {
        var canManage = CanManagePayments;
        return new Student
        {
            Id = Id,
            RegistrationNumber = RegistrationNumber.Trim(),
            FullName = FullName.Trim(),
            BirthDate = BirthDate,
            BirthPlace = BirthPlace.Trim(),
            NationalIdNumber = NationalIdNumber.Trim(),
            Phone = Phone.Trim(),
            Address = Address.Trim(),
            Wilaya = AlgeriaGeoData.CanonicalWilaya(Wilaya),
            Commune = AlgeriaGeoData.CanonicalCommune(Wilaya, Commune),
            LicenseCategory = LicenseCategory.Trim(),
            BasePrice = canManage ? BasePrice : 0,
            ReductionAmount = canManage ? ReductionAmount : 0,
            FinalPrice = canManage ? FinalPrice : 0,
            PaidAmount = canManage ? PaidAmount : 0,
            RegistrationDate = RegistrationDate,
            CodeStatus = CodeStatus,
            DrivingStatus = DrivingStatus,
            CodeHoursCompleted = CodeHoursCompleted,
            DrivingHoursCompleted = DrivingHoursCompleted,
            MedicalCertificateReceived = MedicalCertificateReceived,
            PhotosReceived = PhotosReceived,
            ResidenceCertificateReceived = ResidenceCertificateReceived,
            BirthCertificateReceived = BirthCertificateReceived,
            BloodTypeCardReceived = BloodTypeCardReceived,
            Status = Status,
            Notes = Notes.Trim()
        };
    }

    /// <summary>
    /// Like the category-change hook, but the caller decides whether the base price is replaced.
    /// Nothing happens when no permit matches the current category.
    /// </summary>
    public void ApplyPermitDefaults(bool applyDefaultPrice)
    {
        var permit = LookupPermit(LicenseCategory);
        if (permit is null)
        {
            return;
        }

        if (CanManagePayments && applyDefaultPrice)
        {
            BasePrice = permit.BasePrice;
        }
        CircuitAddress = permit.CircuitAddress;
        TrainingPeriodMonths = permit.TrainingPeriodMonths;
    }

    /// <summary>
    /// Returns null without a provider or with a blank category. Otherwise it returns the first
    /// permit whose category matches case-insensitively, calling the provider again on each lookup.
    /// </summary>
    private PermitType? LookupPermit(string category)
    {
        if (_permitProvider is null || string.IsNullOrWhiteSpace(category))
        {
            return null;
        }

        return _permitProvider().FirstOrDefault(p => string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Permits with blank categories are skipped. When the provider is missing or returns nothing,
    /// a fixed list of categories is offered instead. The status lists keep their stored literals
    /// as values and localize only the labels.
    /// </summary>
    private void RefreshChoiceOptions()
    {
        var permits = _permitProvider?.Invoke()?.ToList();
        var licenseOptions = permits is { Count: > 0 }
            ? permits
                .Where(p => !string.IsNullOrWhiteSpace(p.Category))
                .Select(p => new PermitCategoryChoiceOption(
                    p.Category.Trim(),
                    p.Category.Trim(),
                    GetLocalizedPermitDescription(p)))
            : new[]
            {
                PermitCategoryChoiceOption.Fallback("A1"),
                PermitCategoryChoiceOption.Fallback("A"),
                PermitCategoryChoiceOption.Fallback("B"),
                PermitCategoryChoiceOption.Fallback("B(E)"),
                PermitCategoryChoiceOption.Fallback("C1"),
                PermitCategoryChoiceOption.Fallback("C1(E)"),
                PermitCategoryChoiceOption.Fallback("C"),
                PermitCategoryChoiceOption.Fallback("C(E)"),
                PermitCategoryChoiceOption.Fallback("D"),
                PermitCategoryChoiceOption.Fallback("D(E)"),
                PermitCategoryChoiceOption.Fallback("F")
            };

        ReplaceOptions(LicenseCategoryOptions, licenseOptions);
        OnPropertyChanged(nameof(SelectedLicenseCategoryDescription));
        ReplaceOptions(StudentStatusOptions,
        [
            new ChoiceOption("Actif", Language["ActiveStatus"]),
            new ChoiceOption("En attente", Language["PendingStatus"]),
            new ChoiceOption("Reussi", Language["SucceededStatus"]),
            new ChoiceOption("Suspendu", Language["SuspendedStatus"]),
            new ChoiceOption("Archive", Language["ArchivedStatus"])
        ]);

        ReplaceOptions(ProgressStatusOptions,
        [
            new ChoiceOption("Non commence", Language["NotStarted"]),
            new ChoiceOption("En cours", Language["InProgress"]),
            new ChoiceOption("Reussi", Language["Passed"]),
            new ChoiceOption("Echoue", Language["Failed"]),
            new ChoiceOption("A refaire", Language["Redo"])
        ]);
        RefreshWilayaOptions();
    }

    /// <summary>
    /// Prefers DisplayNameAr in right-to-left languages and DisplayName otherwise. It then tries
    /// the other name and finally the trimmed category.
    /// </summary>
    private string GetLocalizedPermitDescription(PermitType permit)
    {
        var primary = Language.IsRightToLeft ? permit.DisplayNameAr : permit.DisplayName;
        if (string.IsNullOrWhiteSpace(primary))
        {
            primary = Language.IsRightToLeft ? permit.DisplayName : permit.DisplayNameAr;
        }

        if (!string.IsNullOrWhiteSpace(primary))
        {
            return primary.Trim();
        }

        return permit.Category.Trim();
    }

    /// <summary>
    /// The first entry has an empty value so that "no wilaya" can be selected; the wilaya names are
    /// localized for the current culture.
    /// </summary>
    private void RefreshWilayaOptions()
    {
        ReplaceOptions(WilayaOptions,
            new[] { new ChoiceOption(string.Empty, Language["ChooseWilaya"]) }
                .Concat(AlgeriaGeoData.Wilayas.Select(wilaya =>
                    new ChoiceOption(wilaya, AlgeriaGeoData.Localize(wilaya, Language.CurrentCulture)))));
    }

    /// <summary>
    /// Clears and refills in place, so the collection instance bound by the view never changes.
    /// </summary>
    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> options)
    {
        target.Clear();
        foreach (var option in options) target.Add(option);
    }

    /// <summary>
    /// Keeps the empty placeholder entry first, matching the wilaya list, so Commune can be
    /// cleared.
    /// </summary>
    private void RefreshCommuneOptions()
    {
        CommuneOptions.Clear();
        CommuneOptions.Add(new ChoiceOption(string.Empty, Language["ChooseCommune"]));
        foreach (var commune in AlgeriaGeoData.GetCommunes(Wilaya))
        {
            CommuneOptions.Add(new ChoiceOption(
                commune,
                AlgeriaGeoData.LocalizeCommune(Wilaya, commune, Language.CurrentCulture)));
        }
    }

    /// <summary>
    /// Returns null when there is no warning, so callers can branch on null. The warning text is
    /// also stored in DuplicateWarning for display.
    /// </summary>
    public async Task<string?> CheckDuplicateWarningAsync()
    {
        DuplicateWarning = DuplicateWarningProvider is null
            ? string.Empty
            : await DuplicateWarningProvider(this) ?? string.Empty;

        return string.IsNullOrWhiteSpace(DuplicateWarning) ? null : DuplicateWarning;
    }

    /// <summary>
    /// Applies wilaya and commune text after review. An unresolvable wilaya stores both texts as
    /// unresolved and clears both fields. A resolved wilaya is assigned before the commune, because
    /// OnWilayaChanged may clear Commune. Without a wilaya, the commune is resolved first within
    /// the current Wilaya, then as a name unique to one wilaya (setting both), and otherwise is
    /// kept only as unresolved text.
    /// </summary>
    public void ApplyReviewedGeography(string reviewedWilaya, string reviewedCommune)
    {
        var wilayaText = reviewedWilaya?.Trim() ?? string.Empty;
        var communeText = reviewedCommune?.Trim() ?? string.Empty;

        UnresolvedOcrWilaya = string.Empty;
        UnresolvedOcrCommune = string.Empty;
        if (!string.IsNullOrWhiteSpace(wilayaText))
        {
            if (!AlgeriaGeoData.TryResolveWilaya(wilayaText, out var wilaya))
            {
                UnresolvedOcrWilaya = wilayaText;
                UnresolvedOcrCommune = communeText;
                Wilaya = string.Empty;
                Commune = string.Empty;
                return;
            }

            Wilaya = wilaya;
            if (!string.IsNullOrWhiteSpace(communeText) &&
                AlgeriaGeoData.TryResolveCommune(wilaya, communeText, out var boundCommune))
            {
                Commune = boundCommune;
            }
            else if (!string.IsNullOrWhiteSpace(communeText))
            {
                Commune = string.Empty;
                UnresolvedOcrCommune = communeText;
            }

            return;
        }

        if (!string.IsNullOrWhiteSpace(communeText))
        {
            if (AlgeriaGeoData.TryResolveCommune(Wilaya, communeText, out var ownWilayaCommune))
            {
                Commune = ownWilayaCommune;
            }
            else if (AlgeriaGeoData.TryResolveUniqueCommune(
                         communeText, out var uniqueWilaya, out var uniqueCommune))
            {
                Wilaya = uniqueWilaya;
                Commune = uniqueCommune;
            }
            else
            {
                Commune = string.Empty;
                UnresolvedOcrCommune = communeText;
            }
        }
    }

    /// <summary>
    /// Drops empty values and fields the policy does not map for this document kind. It keeps the
    /// highest-confidence suggestion per field, then lets KeepMappableValues trim the values
    /// further. The document kind is passed on, so its received flag is set when at least one value
    /// survives.
    /// </summary>
    public void ApplyOcrSuggestions(
        DocumentKind documentKind,
        IEnumerable<DocumentFieldSuggestion> suggestions,
        string sourceName)
    {
        ArgumentNullException.ThrowIfNull(suggestions);
        var mapped = suggestions
            .Where(item => !string.IsNullOrWhiteSpace(item.Value))
            .Where(item => CandidateCreationDocumentPolicy.IsMappable(documentKind, item.Field))
            .GroupBy(item => item.Field)
            .Select(group => group.OrderByDescending(item => item.Confidence).First())
            .ToArray();

        var mappedValues = mapped.ToDictionary(item => item.Field, item => item.Value.Trim());
        var safeValues = CandidateCreationDocumentPolicy.KeepMappableValues(documentKind, mappedValues);
        ApplyOcrSuggestionsCore(mapped, safeValues, [documentKind], sourceName);
    }

    /// <summary>
    /// Applies results from phone-captured documents, taking a field only if the form value still
    /// equals the snapshot taken when the request was made. Fields the user edited meanwhile are
    /// therefore not overwritten.
    /// </summary>
    public void ApplyPhoneOcrSuggestions(
        IEnumerable<DocumentAnalysisResult> documents,
        Student requestBaseline,
        string sourceName)
    {
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(requestBaseline);

        var documentList = documents.ToArray();
        if (documentList.Any(document => document is null))
        {
            throw new ArgumentException("A phone document analysis cannot be null.", nameof(documents));
        }

        // Comparison uses the trimmed, canonical form that ToEntity produces.
        var current = ToEntity();
        // Wilaya and commune are treated as one unit, so a change to either blocks both
        // suggestions.
        var geographyUnchanged =
            string.Equals(current.Wilaya, requestBaseline.Wilaya, StringComparison.Ordinal) &&
            string.Equals(current.Commune, requestBaseline.Commune, StringComparison.Ordinal);
        var mapped = documentList
            .SelectMany(document => document.Fields
                .Where(suggestion =>
                    CandidateCreationDocumentPolicy.IsMappable(document.Kind, suggestion.Field))
                .Select(suggestion => (document.Kind, Suggestion: suggestion)))
            .Where(entry =>
                !string.IsNullOrWhiteSpace(entry.Suggestion.Value) &&
                FieldIsUnchanged(entry.Suggestion.Field))
            .GroupBy(entry => entry.Suggestion.Field)
            .Select(group => group.OrderByDescending(entry => NormalizeConfidence(entry.Suggestion.Confidence)).First().Suggestion)
            .ToArray();

        // Field kinds not listed here return false, so their suggestions are never applied from a
        // phone request.
        bool FieldIsUnchanged(DocumentField field) =>
            field switch
            {
                DocumentField.FullName => string.Equals(
                    current.FullName, requestBaseline.FullName, StringComparison.Ordinal),
                DocumentField.BirthDate => current.BirthDate == requestBaseline.BirthDate,
                DocumentField.BirthPlace => string.Equals(
                    current.BirthPlace, requestBaseline.BirthPlace, StringComparison.Ordinal),
                DocumentField.NationalIdNumber => string.Equals(
                    current.NationalIdNumber, requestBaseline.NationalIdNumber, StringComparison.Ordinal),
                DocumentField.Address => string.Equals(
                    current.Address, requestBaseline.Address, StringComparison.Ordinal),
                DocumentField.Wilaya or DocumentField.Commune => geographyUnchanged,
                _ => false,
            };

        var mappedValues = mapped.ToDictionary(item => item.Field, item => item.Value.Trim());
        // Documents that the policy lets contribute are marked received before and independent of
        // whether any value is applied. Core therefore gets no kinds and marks nothing again.
        foreach (var documentKind in documentList.Select(document => document.Kind)
                     .Distinct()
                     .Where(CandidateCreationDocumentPolicy.CanContribute))
        {
            MarkDocumentReceived(documentKind);
        }

        ApplyOcrSuggestionsCore(mapped, mappedValues, Array.Empty<DocumentKind>(), sourceName);
    }

    /// <summary>
    /// Shared end of both OCR paths. It records confidences for every mapped suggestion, applies
    /// the values, and decides the review state. It then leaves busy mode and switches to the
    /// identity section.
    /// </summary>
    private void ApplyOcrSuggestionsCore(
        IReadOnlyList<DocumentFieldSuggestion> mapped,
        IReadOnlyDictionary<DocumentField, string> safeValues,
        IEnumerable<DocumentKind> documentKinds,
        string sourceName)
    {
        _ocrConfidenceByField.Clear();
        foreach (var item in mapped)
            _ocrConfidenceByField[item.Field] = NormalizeConfidence(item.Confidence);

        // With nothing to apply, the read is reported as having no suggestions, even though
        // confidences were recorded above.
        if (safeValues.Count is 0)
        {
            CompleteOcrAnalysisWithoutSuggestions();
            return;
        }

        OcrFailureMessage = string.Empty;
        ApplyMappedOcrValues(safeValues);
        foreach (var documentKind in documentKinds) MarkDocumentReceived(documentKind);
        OcrSuggestionCount = safeValues.Count;
        OcrSourceName = sourceName?.Trim() ?? string.Empty;
        // Keeps the time set by BeginOcrAnalysis and stamps a new time only when none is set.
        if (string.IsNullOrWhiteSpace(OcrSourceTimestampText))
        {
            OcrSourceTimestampText = AlgeriaBusinessTime.LocalNow.ToString("dd/MM/yyyy · HH:mm", CultureInfo.CurrentCulture);
        }

        // A field needs review below 0.90 normalized confidence, and the weakest field is shown
        // first. Example: name 0.95, birth place 0.72 and address 0.85 give a pending count of 2,
        // with birth place shown at 72.
        var needsReview = mapped.Where(item =>
            safeValues.ContainsKey(item.Field) && NormalizeConfidence(item.Confidence) < 0.90)
            .OrderBy(item => NormalizeConfidence(item.Confidence))
            .FirstOrDefault();
        // Unresolved geography without any low-confidence field counts as one review item. The
        // unresolved commune text is shown in preference to the wilaya text.
        if (needsReview is null && HasUnresolvedOcrGeography)
        {
            OcrPendingReviewCount = 1;
            OcrAttentionFieldLabel = Language["Commune"];
            OcrAttentionValue = string.IsNullOrWhiteSpace(UnresolvedOcrCommune)
                ? UnresolvedOcrWilaya
                : UnresolvedOcrCommune;
            OcrAttentionConfidenceText = Language["CandidateOcrNeedsReview"];
        }
        else if (needsReview is not null)
        {
            OcrPendingReviewCount = mapped.Count(item =>
                safeValues.ContainsKey(item.Field) && NormalizeConfidence(item.Confidence) < 0.90);
            OcrAttentionFieldLabel = needsReview.Field == DocumentField.Commune
                ? Language["CandidateOcrCommuneReviewLabel"]
                : OcrFieldLabel(needsReview.Field);
            OcrAttentionValue = needsReview.Value.Trim();
            OcrAttentionConfidenceText = string.Format(
                CultureInfo.CurrentCulture,
                Language["CandidateOcrConfidenceFormat"],
                Math.Round(NormalizeConfidence(needsReview.Confidence) * 100));
        }
        else
        {
            // Every applied field is confident and the geography resolved, so no review is left
            // pending.
            ConfirmOcrCorrection();
        }

        IsOcrBusy = false;
        // Copies the status text computed from the counts set above, so this line must come after
        // them.
        CommandDockMessage = OcrStatusText;
        NotifyOcrConfidenceChanged();
        NotifyIdentitySummaryChanged();
        SelectedSectionIndex = (int)CandidateEditorSection.Identity;
    }

    /// <summary>
    /// Only fields present in the dictionary are written. A birth date is taken only in yyyy-MM-dd
    /// form, and other formats are silently ignored. Geography goes through the same resolution as
    /// manual review.
    /// </summary>
    private void ApplyMappedOcrValues(IReadOnlyDictionary<DocumentField, string> values)
    {
        if (values.TryGetValue(DocumentField.FullName, out var name))
        {
            FullName = name;
        }

        if (values.TryGetValue(DocumentField.BirthDate, out var birthDate) &&
            DateTime.TryParseExact(birthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedIso))
        {
            BirthDate = parsedIso;
        }
        if (values.TryGetValue(DocumentField.BirthPlace, out var birthPlace))
        {
            BirthPlace = birthPlace;
        }
        if (values.TryGetValue(DocumentField.NationalIdNumber, out var nationalId))
        {
            NationalIdNumber = nationalId;
        }
        if (values.TryGetValue(DocumentField.Address, out var address))
        {
            Address = address;
        }
        values.TryGetValue(DocumentField.Wilaya, out var ocrWilaya);
        values.TryGetValue(DocumentField.Commune, out var ocrCommune);
        if (!string.IsNullOrWhiteSpace(ocrWilaya) || !string.IsNullOrWhiteSpace(ocrCommune))
        {
            ApplyReviewedGeography(ocrWilaya, ocrCommune);
        }
    }

    /// <summary>
    /// Only four document kinds set a flag; any other kind changes nothing, and PhotosReceived is
    /// never set here.
    /// </summary>
    private void MarkDocumentReceived(DocumentKind kind)
    {
        switch (kind)
        {
            case DocumentKind.BirthCertificate:
                BirthCertificateReceived = true;
                break;
            case DocumentKind.ResidenceCertificate:
                ResidenceCertificateReceived = true;
                break;
            case DocumentKind.MedicalCertificate:
                MedicalCertificateReceived = true;
                break;
            case DocumentKind.BloodTypeCard:
                BloodTypeCardReceived = true;
                break;
        }
    }

    /// <summary>
    /// Resets all result and review state before a read and marks the form busy. Unresolved
    /// geography from an earlier read is kept. The timestamp set here survives into
    /// ApplyOcrSuggestionsCore.
    /// </summary>
    public void BeginOcrAnalysis(string sourceName, string? previewImagePath = null)
    {
        _ocrConfidenceByField.Clear();
        OcrFailureMessage = string.Empty;
        OcrSuggestionCount = 0;
        OcrPendingReviewCount = 0;
        OcrAttentionFieldLabel = string.Empty;
        OcrAttentionValue = string.Empty;
        OcrAttentionConfidenceText = string.Empty;
        IsOcrBusy = true;
        OcrSourceName = sourceName?.Trim() ?? string.Empty;
        OcrPreviewImagePath = previewImagePath?.Trim() ?? string.Empty;
        OcrSourceTimestampText = AlgeriaBusinessTime.LocalNow.ToString("dd/MM/yyyy · HH:mm", CultureInfo.CurrentCulture);
        CommandDockMessage = Language["CandidateOcrReading"];
        NotifyOcrConfidenceChanged();
    }

    /// <summary>
    /// Ends a read with no applied values. Field values already on the form are left as they are,
    /// and the message becomes both the failure text and the dock message.
    /// </summary>
    public void CompleteOcrAnalysisWithoutSuggestions(string? feedbackMessage = null)
    {
        IsOcrBusy = false;
        OcrSuggestionCount = 0;
        OcrPendingReviewCount = 0;
        OcrFailureMessage = string.IsNullOrWhiteSpace(feedbackMessage) ? Language["CandidateOcrNoSuggestion"] : feedbackMessage.Trim();
        CommandDockMessage = OcrFailureMessage;
    }

    /// <summary>
    /// Same ending as a read without suggestions, but with the read-failed text as the default
    /// message.
    /// </summary>
    public void FailOcrAnalysis(string? feedbackMessage = null)
    {
        CompleteOcrAnalysisWithoutSuggestions(
            string.IsNullOrWhiteSpace(feedbackMessage) ? Language["CandidateOcrReadFailed"] : feedbackMessage);
    }

    /// <summary>
    /// Clears the pending-review state after the user accepts the values. Unresolved geography is
    /// kept, so the identity section can still report that it needs review.
    /// </summary>
    public void ConfirmOcrCorrection()
    {
        OcrFailureMessage = string.Empty;
        OcrPendingReviewCount = 0;
        OcrAttentionFieldLabel = string.Empty;
        OcrAttentionValue = string.Empty;
        OcrAttentionConfidenceText = string.Empty;
        // The suggestion count is reformatted with 0 pending reviews.
        CommandDockMessage = HasOcrSuggestions
            ? string.Format(Language["CandidateOcrCompleteFormat"], OcrSuggestionCount, 0)
            : string.Empty;
        NotifyIdentitySummaryChanged();
    }

    /// <summary>
    /// Returns all OCR state to its initial values but leaves the field values already applied to
    /// the form.
    /// </summary>
    public void ClearOcrSource()
    {
        IsOcrBusy = false;
        OcrFailureMessage = string.Empty;
        OcrPreviewImagePath = string.Empty;
        OcrSourceName = string.Empty;
        OcrSourceTimestampText = string.Empty;
        OcrSuggestionCount = 0;
        OcrPendingReviewCount = 0;
        OcrAttentionFieldLabel = string.Empty;
        OcrAttentionValue = string.Empty;
        OcrAttentionConfidenceText = string.Empty;
        UnresolvedOcrWilaya = string.Empty;
        UnresolvedOcrCommune = string.Empty;
        CommandDockMessage = string.Empty;
        _ocrConfidenceByField.Clear();
        NotifyOcrConfidenceChanged();
        NotifyIdentitySummaryChanged();
    }

    /// <summary>
    /// Unlike a direct index assignment, which falls back to Identity, a refused Contract request
    /// lands on Training.
    /// </summary>
    public void SelectSection(CandidateEditorSection section)
    {
        if (section == CandidateEditorSection.Contract && !CanManagePayments)
        {
            SelectedSectionIndex = (int)CandidateEditorSection.Training;
            return;
        }

        SelectedSectionIndex = (int)section;
    }

    /// <summary>
    /// Empty when the field has no recorded confidence. Example: 0.873 is shown as 87.
    /// </summary>
    private string FormatOcrConfidence(DocumentField field) =>
        _ocrConfidenceByField.TryGetValue(field, out var confidence)
            ? string.Format(
                CultureInfo.CurrentCulture,
                Language["CandidateOcrConfidenceFormat"],
                Math.Round(confidence * 100))
            : string.Empty;

    /// <summary>
    /// Unknown fields fall back to the enum name.
    /// </summary>
    private string OcrFieldLabel(DocumentField field) => field switch
    {
        DocumentField.FullName => Language["FullName"],
        DocumentField.BirthDate => Language["BirthDate"],
        DocumentField.BirthPlace => Language["BirthPlace"],
        DocumentField.NationalIdNumber => Language["NationalId"],
        DocumentField.Address => Language["Address"],
        DocumentField.Wilaya => Language["Wilaya"],
        DocumentField.Commune => Language["Commune"],
        _ => field.ToString()
    };

    /// <summary>
    /// NaN and infinities become 0, and other values are clamped. Example: 1.4 becomes 1 and -0.2
    /// becomes 0.
    /// </summary>
    private static double NormalizeConfidence(double confidence) =>
        double.IsFinite(confidence) ? Math.Clamp(confidence, 0, 1) : 0;

    /// <summary>
    /// Raises every property that reads _ocrConfidenceByField. Call it after any change to the
    /// dictionary.
    /// </summary>
    private void NotifyOcrConfidenceChanged()
    {
        OnPropertyChanged(nameof(OcrOverallConfidencePercent));
        OnPropertyChanged(nameof(OcrOverallConfidenceText));
        OnPropertyChanged(nameof(FullNameOcrConfidence));
        OnPropertyChanged(nameof(BirthDateOcrConfidence));
        OnPropertyChanged(nameof(BirthPlaceOcrConfidence));
        OnPropertyChanged(nameof(NationalIdOcrConfidence));
        OnPropertyChanged(nameof(AddressOcrConfidence));
        OnPropertyChanged(nameof(WilayaOcrConfidence));
        OnPropertyChanged(nameof(CommuneOcrConfidence));
    }

    /// <summary>
    /// Raises the identity-derived properties. The OCR progress text is included because it shows
    /// the identity field count.
    /// </summary>
    private void NotifyIdentitySummaryChanged()
    {
        OnPropertyChanged(nameof(IdentityCompletedFieldCount));
        OnPropertyChanged(nameof(IdentitySectionSummary));
        OnPropertyChanged(nameof(DossierSummaryText));
        OnPropertyChanged(nameof(OcrProgressText));
    }

}
#pragma warning restore CS1591
