/*
 * Backs the exam create and edit form. It holds the editable fields, builds localized option lists
 * for type, status, result, wilaya and candidate, produces summary texts, and validates the start
 * against a schedule policy. FromEntity loads a stored exam, normalizes its status and result, and
 * records the original values that validation compares against; ToEntity turns the form back into
 * an exam record. Option lists are rebuilt on language or candidate changes, and while a rebuild
 * runs, the matching change hooks restore the previous selection. Status and Result keep each
 * other consistent through paired change hooks guarded by a shared flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.App.Services;
using PribeVo.Core.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace PribeVo.App.ViewModels;

public sealed partial class ExamEditViewModel : ObservableObject
{
    /// <summary>
    /// Set while OnStatusChanged or OnResultChanged writes the other property, so the write it
    /// triggers does not bounce back and loop.
    /// </summary>
    private bool _synchronizingOutcome;
    /// <summary>
    /// Clock for every "now" check; it falls back to AlgeriaBusinessTime.LocalNow when the
    /// constructor receives null.
    /// </summary>
    private readonly Func<DateTime> _localNowProvider;
    /// <summary>
    /// Only FromEntity sets these three, to the loaded start and the normalized outcome, so
    /// IsExamStartAllowed can compare the edit against them; they stay null for a new exam.
    /// </summary>
    private DateTime? _originalScheduledAt;
    private string? _originalStatus;
    private string? _originalResult;
    /// <summary>
    /// Re-entry guards for the three refresh paths; while one is set, the matching change hook
    /// restores its snapshot value instead of reacting.
    /// </summary>
    private bool _refreshingChoiceOptions;
    private bool _refreshingWilayaOptions;
    private bool _refreshingStudentOptions;

    public ExamEditViewModel(ILanguageService language, Func<DateTime>? localNowProvider = null)
    {
        Language = language;
        _localNowProvider = localNowProvider ?? (() => AlgeriaBusinessTime.LocalNow);
        // The suggested start is written to the backing fields directly, so it overrides the field
        // initializers without raising change notifications.
        var firstValidStart = OperationalSchedulePolicy.SuggestFutureStart(_localNowProvider(), TimeSpan.FromHours(8));
        examDate = firstValidStart.Date;
        examTimeText = firstValidStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Id is still 0 here, so a stored type outside the catalog is not kept yet; FromEntity's
        // later WithStudents call rebuilds the options once Id is set.
        RefreshChoiceOptions();
        // Any change to the candidate list can change the selected candidate's summary and
        // category. The option rebuild is skipped during WithStudents, which runs it once itself
        // after the list is replaced.
        StudentOptions.CollectionChanged += (_, _) =>
        {
            RefreshCandidateSummary();
            if (!_refreshingStudentOptions)
            {
                RefreshChoiceOptions();
            }
        };
        // A language switch relabels every option list and re-announces every text that reads
        // Language.
        Language.PropertyChanged += (_, _) =>
        {
            RefreshChoiceOptions();
            RefreshWilayaOptions();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            OnPropertyChanged(nameof(ValidationMessage));
            OnPropertyChanged(nameof(FormValidationMessage));
            OnPropertyChanged(nameof(HasFormValidationMessage));
            RefreshEditorSummary();
        };
        RefreshWilayaOptions();
    }

    public ILanguageService Language { get; }
    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewExam"] : Language["Edit"];
    public string SubTitle => Language["ExamFile"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew))]
    [NotifyPropertyChangedFor(nameof(Title))]
    private int id;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryCandidateName))]
    [NotifyPropertyChangedFor(nameof(SummaryCandidateReference))]
    [NotifyPropertyChangedFor(nameof(SelectedCandidateCategory))]
    private int studentId;
    /// <summary>
    /// Snapshot taken by WithStudents; OnStudentIdChanged restores it if StudentId is written while
    /// the candidate list is being replaced.
    /// </summary>
    private int _studentIdBeforeRefresh;

    public ObservableCollection<ExamStudentOption> StudentOptions { get; } = new();
    public ObservableCollection<ChoiceOption> TypeOptions { get; } = new();
    public ObservableCollection<ChoiceOption> StatusOptions { get; } = new();
    public ObservableCollection<ChoiceOption> ResultOptions { get; } = new();
    public ObservableCollection<ChoiceOption> WilayaOptions { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    [NotifyPropertyChangedFor(nameof(SummaryDateTitle))]
    [NotifyPropertyChangedFor(nameof(SummaryDateSubtitle))]
    private DateTime examDate = AlgeriaBusinessTime.Today;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    [NotifyPropertyChangedFor(nameof(SummaryTimeText))]
    private string examTimeText = "08:00";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryTypeText))]
    private string type = "Code";
    /// <summary>
    /// Value RefreshChoiceOptions decides Type must hold after the rebuild; OnTypeChanged forces it
    /// back if Type is written during the rebuild.
    /// </summary>
    private string _typeBeforeRefresh = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    [NotifyPropertyChangedFor(nameof(SummaryStatusText))]
    private string status = "Planifie";
    /// <summary>
    /// Status captured before the option rebuild and put back by OnStatusChanged if Status is
    /// written while the lists are replaced.
    /// </summary>
    private string _statusBeforeRefresh = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(ValidationMessage))]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    [NotifyPropertyChangedFor(nameof(SummaryResultText))]
    private string result = "En attente";
    /// <summary>
    /// Result captured before the option rebuild and put back by OnResultChanged in the same way.
    /// </summary>
    private string _resultBeforeRefresh = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryCenterText))]
    private string center = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SummaryWilayaText))]
    private string wilaya = string.Empty;
    /// <summary>
    /// Wilaya captured before the wilaya list is rebuilt and put back by OnWilayaChanged if it is
    /// written during the rebuild.
    /// </summary>
    private string _wilayaBeforeRefresh = string.Empty;

    [ObservableProperty] private string convocationNumber = string.Empty;
    [ObservableProperty] private string notes = string.Empty;

    /// <summary>
    /// Set from outside through ShowInputValidationError; it takes priority over ValidationMessage
    /// in FormValidationMessage until cleared.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormValidationMessage))]
    [NotifyPropertyChangedFor(nameof(HasFormValidationMessage))]
    private string inputValidationMessage = string.Empty;

    public string SummaryDateTitle => AlgeriaBusinessTime.NormalizeLocal(ExamDate).ToString(
        "d MMMM",
        SummaryCulture);

    /// <summary>
    /// ToTitleCase capitalizes the weekday name that the summary culture produces in lower case.
    /// </summary>
    public string SummaryDateSubtitle => SummaryCulture.TextInfo.ToTitleCase(
        AlgeriaBusinessTime.NormalizeLocal(ExamDate).ToString("dddd yyyy", SummaryCulture));

    /// <summary>
    /// A valid entry is reformatted, so " 09:05 " shows as 09:05; anything else shows the localized
    /// invalid-time text.
    /// </summary>
    public string SummaryTimeText => TryParseExamTime(ExamTimeText, out var parsedTime)
        ? parsedTime.ToString(@"hh\:mm", CultureInfo.InvariantCulture)
        : Language["ExamEditorInvalidTime"];

    /// <summary>
    /// Separates "nothing chosen" (StudentId 0 or less) from a chosen id that is absent from
    /// StudentOptions, for example after the list was replaced without that student.
    /// </summary>
    public string SummaryCandidateName
    {
        get
        {
            var candidate = SelectedCandidate;
            return candidate is not null && !string.IsNullOrWhiteSpace(candidate.FullName)
                ? candidate.FullName.Trim()
                : Language[StudentId <= 0 ? "ChooseCandidate" : "ExamEditorCandidateUnavailable"];
        }
    }

    public string SummaryCandidateReference => SelectedCandidate?.RegistrationNumber?.Trim() ?? string.Empty;

    public string SelectedCandidateCategory => SelectedCandidate?.LicenseCategory?.Trim() ?? string.Empty;

    public string SummaryTypeText => string.IsNullOrWhiteSpace(Type)
        ? Language["ExamEditorTypeNotSelected"]
        : ExamTypeCatalog.Label(Language, Type.Trim());

    public string SummaryStatusText => ChoiceLabel(StatusOptions, Status);

    public string SummaryResultText => ChoiceLabel(ResultOptions, Result);

    public string SummaryCenterText => string.IsNullOrWhiteSpace(Center)
        ? Language["ExamEditorNotProvided"]
        : Center.Trim();

    /// <summary>
    /// The stored value is the canonical key; only the display is localized to the current culture.
    /// </summary>
    public string SummaryWilayaText => string.IsNullOrWhiteSpace(Wilaya)
        ? Language["ExamEditorNotProvided"]
        : AlgeriaGeoData.Localize(Wilaya.Trim(), Language.CurrentCulture);

    public string OptionalCenterLabel => OptionalLabel("ExamCenter");
    public string OptionalWilayaLabel => OptionalLabel("Wilaya");
    public string OptionalConvocationLabel => OptionalLabel("ConvocationNumber");
    public string OptionalNotesLabel => OptionalLabel("Notes");

    public bool IsValid => string.IsNullOrWhiteSpace(ValidationMessage);

    /// <summary>
    /// When the policy requires a future exam, the lower bound is the earlier of today and the
    /// current exam date, so a stored date already in the past stays selectable: today on day 10
    /// and the exam on day 5 gives day 5. Otherwise there is no lower bound.
    /// </summary>
    public DateTime? MinimumSelectableDate =>
        OperationalSchedulePolicy.RequiresFutureExam(Status, Result)
            ? new[] { AlgeriaBusinessTime.NormalizeLocal(_localNowProvider()).Date,
                AlgeriaBusinessTime.NormalizeLocal(ExamDate).Date }.Min()
            : null;

    /// <summary>
    /// An input error set from outside hides the rule-based message until it is cleared.
    /// </summary>
    public string FormValidationMessage => !string.IsNullOrWhiteSpace(InputValidationMessage)
        ? InputValidationMessage
        : ValidationMessage;

    public bool HasFormValidationMessage => !string.IsNullOrWhiteSpace(FormValidationMessage);

    /// <summary>
    /// Checks run in order and the first failure wins: candidate, then time format, then the
    /// schedule policy. The policy also receives the loaded originals, so an existing exam is
    /// judged against what was stored. TryBuildStart cannot fail here because the time has already
    /// parsed.
    /// </summary>
    public string ValidationMessage
    {
        get
        {
            if (StudentId <= 0)
                return Language["ExamCandidateRequired"];
            if (!TryParseExamTime(ExamTimeText, out _))
                return Language["ExamTimeInvalid"];
            return TryBuildStart(out var startsAt)
                && !OperationalSchedulePolicy.IsExamStartAllowed(
                    startsAt,
                    Status,
                    Result,
                    _localNowProvider(),
                    _originalScheduledAt,
                    _originalStatus,
                    _originalResult)
                    ? Language["ScheduleStartMustNotBePast"]
                    : string.Empty;
        }
    }

    /// <summary>
    /// Summary dates use Algerian Arabic when the language is right-to-left, and Algerian French
    /// otherwise.
    /// </summary>
    private CultureInfo SummaryCulture => CultureInfo.GetCultureInfo(Language.IsRightToLeft ? "ar-DZ" : "fr-DZ");

    /// <summary>
    /// Returns null both when no candidate is chosen and when the id is not in the current list.
    /// </summary>
    private ExamStudentOption? SelectedCandidate =>
        StudentId <= 0
            ? null
            : StudentOptions.FirstOrDefault(student => student.Id == StudentId);

    public void ShowInputValidationError(string message) => InputValidationMessage = message;

    public void ClearInputValidationError() => InputValidationMessage = string.Empty;

    /// <summary>
    /// Status and Result are normalized before assignment, so the paired change hooks receive a
    /// consistent pair. Id is set in the initializer before WithStudents runs, so the rebuild there
    /// treats the exam as existing and keeps a type outside the catalog. The originals are assigned
    /// only after the initializer, so validation read during it saw none; the notifications below
    /// re-announce the results computed with them.
    /// </summary>
    public static ExamEditViewModel FromEntity(
        PribeVo.Core.Models.Exam exam,
        ILanguageService language,
        IEnumerable<ExamStudentOption> students,
        Func<DateTime>? localNowProvider = null)
    {
        var (normalizedStatus, normalizedResult) = NormalizeOutcomePair(exam.Status, exam.Result);
        var model = new ExamEditViewModel(language, localNowProvider)
        {
            Id = exam.Id,
            StudentId = exam.StudentId,
            ExamDate = exam.ScheduledAt.Date,
            ExamTimeText = exam.ScheduledAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            Type = exam.Type,
            Status = normalizedStatus,
            Result = normalizedResult,
            Center = exam.Center,
            // Normalise une ancienne valeur enregistree avec une variante d'ecriture sans changer l'etat.
            Wilaya = AlgeriaGeoData.CanonicalWilaya(exam.Wilaya),
            ConvocationNumber = exam.ConvocationNumber,
            Notes = exam.Notes
        }.WithStudents(students);
        model._originalScheduledAt = AlgeriaBusinessTime.NormalizeLocal(exam.ScheduledAt);
        model._originalStatus = normalizedStatus;
        model._originalResult = normalizedResult;
        model.OnPropertyChanged(nameof(IsValid));
        model.OnPropertyChanged(nameof(ValidationMessage));
        model.OnPropertyChanged(nameof(FormValidationMessage));
        model.OnPropertyChanged(nameof(HasFormValidationMessage));
        model.OnPropertyChanged(nameof(MinimumSelectableDate));
        return model;
    }

    /// <summary>
    /// Replaces the candidate list while StudentId is pinned to its current value, then
    /// re-announces StudentId, rebuilds the type options once for the candidate's category and
    /// refreshes the candidate summary. It returns this so it can follow an object initializer.
    /// </summary>
    public ExamEditViewModel WithStudents(IEnumerable<ExamStudentOption> students)
    {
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
        OnPropertyChanged(nameof(StudentId));
        RefreshChoiceOptions();
        RefreshCandidateSummary();
        return this;
    }

    /// <summary>
    /// An unparseable time becomes midnight and a blank type becomes Code. The outcome is
    /// normalized again, so the record carries one of the pairs NormalizeOutcomePair produces.
    /// </summary>
    public PribeVo.Core.Models.Exam ToEntity()
    {
        var timeParsed = TryParseExamTime(ExamTimeText, out var time);
        var timeOfDay = timeParsed
            ? time
            : TimeSpan.Zero;
        var normalized = NormalizeOutcomePair(Status, Result);
        return new PribeVo.Core.Models.Exam
        {
            Id = Id,
            StudentId = StudentId,
            ScheduledAt = ExamDate.Date.Add(timeOfDay),
            Type = string.IsNullOrWhiteSpace(Type) ? "Code" : Type.Trim(),
            Status = normalized.Status,
            Result = normalized.Result,
            Center = Center?.Trim() ?? string.Empty,
            Wilaya = string.IsNullOrWhiteSpace(Wilaya) ? string.Empty : AlgeriaGeoData.CanonicalWilaya(Wilaya),
            ConvocationNumber = ConvocationNumber?.Trim() ?? string.Empty,
            Notes = Notes?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Precedence: a cancelled status wins, with a pending result. Next, a final result is copied
    /// into the status, so it overrides a differing final status. Next, a final status is copied
    /// into the result. Anything else becomes Planifie with En attente. For example, Planifie with
    /// a final result R gives (R, R).
    /// </summary>
    private static (string Status, string Result) NormalizeOutcomePair(string? status, string? result)
    {
        var normalizedStatus = PlanningStatusPolicy.NormalizeExamStatus(status);
        var normalizedResult = PlanningStatusPolicy.NormalizeExamResult(result);
        if (string.Equals(normalizedStatus, "Annule", StringComparison.OrdinalIgnoreCase))
            return ("Annule", "En attente");
        if (CandidateLifecycleStatusPolicy.IsFinalOutcome(normalizedResult))
            return (normalizedResult, normalizedResult);
        if (CandidateLifecycleStatusPolicy.IsFinalOutcome(normalizedStatus))
            return (normalizedStatus, normalizedStatus);
        return ("Planifie", "En attente");
    }

    /// <summary>
    /// A blank value counts as pending, as does anything the policy normalizes to En attente.
    /// </summary>
    private static bool IsPending(string? value) =>
        string.IsNullOrWhiteSpace(value) || PlanningStatusPolicy.NormalizeExamResult(value) == "En attente";

    /// <summary>
    /// Accepts exactly HH:mm after trimming, with ASCII digits only. "7:30" fails on length, and
    /// "24:00" and "12:60" fail the range check. Digits become numbers by subtracting '0', so
    /// "19:05" gives 1*10+9 = 19 hours and 0*10+5 = 5 minutes. On failure, time stays zero.
    /// </summary>
    public static bool TryParseExamTime(string? value, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        var normalized = value?.Trim();
        if (normalized is null
            || normalized.Length != 5
            || normalized[2] != ':'
            || !char.IsAsciiDigit(normalized[0])
            || !char.IsAsciiDigit(normalized[1])
            || !char.IsAsciiDigit(normalized[3])
            || !char.IsAsciiDigit(normalized[4]))
        {
            return false;
        }

        var hours = (normalized[0] - '0') * 10 + normalized[1] - '0';
        var minutes = (normalized[3] - '0') * 10 + normalized[4] - '0';
        if (hours > 23 || minutes > 59) return false;
        time = new TimeSpan(hours, minutes, 0);
        return true;
    }

    private bool TryBuildStart(out DateTime startsAt)
    {
        startsAt = default;
        if (!TryParseExamTime(ExamTimeText, out var time))
            return false;
        // The date is normalized through AlgeriaBusinessTime before the time is added, matching
        // how FromEntity normalizes the original start.
        startsAt = AlgeriaBusinessTime.NormalizeLocal(ExamDate).Date.Add(time);
        return true;
    }

    /// <summary>
    /// Type options depend on the selected candidate's license category. For an existing exam, a
    /// type missing from that list is appended with its catalog label so it is not lost.
    /// </summary>
    private void RefreshChoiceOptions()
    {
        if (_refreshingChoiceOptions) return;
        var studentLicenseCategory = SelectedCandidateCategory;
        var typeOptions = ExamTypeCatalog.ForStudentCategory(Language, studentLicenseCategory).ToList();
        if (!IsNew
            && !string.IsNullOrWhiteSpace(Type)
            && !typeOptions.Any(option => string.Equals(option.Value, Type, StringComparison.OrdinalIgnoreCase)))
            typeOptions.Add(new ChoiceOption(Type.Trim(), ExamTypeCatalog.Label(Language, Type.Trim())));
        // If Type still matches no option, the first option is chosen; an empty list leaves Type
        // as it is.
        _typeBeforeRefresh = typeOptions.Count > 0
            && !typeOptions.Any(option => string.Equals(option.Value, Type, StringComparison.OrdinalIgnoreCase))
                ? typeOptions[0].Value
                : Type;
        _statusBeforeRefresh = Status;
        _resultBeforeRefresh = Result;
        // While this flag is set, OnTypeChanged, OnStatusChanged and OnResultChanged put the
        // snapshots back instead of syncing the outcome pair.
        _refreshingChoiceOptions = true;
        try
        {
            ReplaceOptions(TypeOptions, typeOptions);
            // Assigning through the property applies the fallback choice; OnTypeChanged writes the
            // same value back, so it sticks.
            Type = _typeBeforeRefresh;
            ReplaceOptions(StatusOptions,
            [
                new ChoiceOption("Planifie", Language["ScheduledStatus"]),
                new ChoiceOption("Reussi", Language["SucceededStatus"]),
                new ChoiceOption("Echoue", Language["FailedStatus"]),
                new ChoiceOption("Absent", Language["AbsentStatus"]),
                new ChoiceOption("Annule", Language["CancelledStatus"])
            ]);
            ReplaceOptions(ResultOptions,
            [
                new ChoiceOption("En attente", Language["PendingResult"]),
                new ChoiceOption("Reussi", Language["SucceededStatus"]),
                new ChoiceOption("Echoue", Language["FailedStatus"]),
                new ChoiceOption("Absent", Language["AbsentStatus"])
            ]);
        }
        finally
        {
            _refreshingChoiceOptions = false;
        }
        // Re-announced after the flag is cleared, so listeners read the selections against the new
        // items.
        OnPropertyChanged(nameof(Type));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(SummaryTypeText));
        OnPropertyChanged(nameof(SummaryStatusText));
        OnPropertyChanged(nameof(SummaryResultText));
    }

    /// <summary>
    /// Rebuilds the wilaya labels for the current culture, while the option values stay the
    /// canonical keys.
    /// </summary>
    private void RefreshWilayaOptions()
    {
        if (_refreshingWilayaOptions) return;
        _wilayaBeforeRefresh = Wilaya;
        _refreshingWilayaOptions = true;
        try
        {
            ReplaceOptions(WilayaOptions, AlgeriaGeoData.Wilayas.Select(wilaya =>
                new ChoiceOption(wilaya, AlgeriaGeoData.Localize(wilaya, Language.CurrentCulture))));
        }
        finally
        {
            _refreshingWilayaOptions = false;
        }
        OnPropertyChanged(nameof(Wilaya));
        OnPropertyChanged(nameof(SummaryWilayaText));
    }

    /// <summary>
    /// Materializes once, then skips the update when the items are equal in order by T's default
    /// equality, so an unchanged list raises no collection events. Otherwise it clears and refills
    /// the list, raising a reset and then one add per item, and StudentOptions' handler runs for
    /// each of them.
    /// </summary>
    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> options)
    {
        var replacement = options.ToArray();
        if (target.SequenceEqual(replacement))
            return;
        target.Clear();
        foreach (var option in replacement) target.Add(option);
    }

    /// <summary>
    /// Matches the value exactly and case-sensitively; an unlisted value shows as its trimmed raw
    /// text.
    /// </summary>
    private string ChoiceLabel(IEnumerable<ChoiceOption> options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Language["ExamEditorNotProvided"];
        return options.FirstOrDefault(option => option.Value == value)?.Label ?? value.Trim();
    }

    /// <summary>
    /// Fills the localized optional-field format with the field's localized name.
    /// </summary>
    private string OptionalLabel(string key) =>
        string.Format(Language["ExamEditorOptionalLabelFormat"], Language[key]);

    private void RefreshCandidateSummary()
    {
        OnPropertyChanged(nameof(SummaryCandidateName));
        OnPropertyChanged(nameof(SummaryCandidateReference));
        OnPropertyChanged(nameof(SelectedCandidateCategory));
    }

    private void RefreshEditorSummary()
    {
        RefreshCandidateSummary();
        OnPropertyChanged(nameof(SummaryDateTitle));
        OnPropertyChanged(nameof(SummaryDateSubtitle));
        OnPropertyChanged(nameof(SummaryTimeText));
        OnPropertyChanged(nameof(SummaryTypeText));
        OnPropertyChanged(nameof(SummaryStatusText));
        OnPropertyChanged(nameof(SummaryResultText));
        OnPropertyChanged(nameof(SummaryCenterText));
        OnPropertyChanged(nameof(SummaryWilayaText));
        OnPropertyChanged(nameof(OptionalCenterLabel));
        OnPropertyChanged(nameof(OptionalWilayaLabel));
        OnPropertyChanged(nameof(OptionalConvocationLabel));
        OnPropertyChanged(nameof(OptionalNotesLabel));
    }

    /// <summary>
    /// During WithStudents, any write to StudentId is undone through the backing field. Otherwise a
    /// new candidate can change the offered types, and the validation texts are re-announced
    /// because the candidate check comes first.
    /// </summary>
    partial void OnStudentIdChanged(int oldValue, int value)
    {
        if (_refreshingStudentOptions)
        {
            studentId = _studentIdBeforeRefresh;
            return;
        }
        RefreshChoiceOptions();
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    /// <summary>
    /// Only re-announces validation; the summary time text is already announced through the
    /// attribute.
    /// </summary>
    partial void OnExamTimeTextChanged(string oldValue, string value)
    {
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(ValidationMessage));
        OnPropertyChanged(nameof(FormValidationMessage));
        OnPropertyChanged(nameof(HasFormValidationMessage));
    }

    /// <summary>
    /// Only the rebuild pins Type; outside it, any value is kept.
    /// </summary>
    partial void OnTypeChanged(string oldValue, string value)
    {
        if (_refreshingChoiceOptions) type = _typeBeforeRefresh;
    }

    /// <summary>
    /// Status drives Result: a final status is copied into Result, and Planifie or Annule reset it
    /// to En attente; other values leave Result alone. The flag stops OnResultChanged from writing
    /// Status back.
    /// </summary>
    partial void OnStatusChanged(string oldValue, string value)
    {
        if (_refreshingChoiceOptions)
        {
            status = _statusBeforeRefresh;
            return;
        }

        if (_synchronizingOutcome) return;
        _synchronizingOutcome = true;
        try
        {
            if (CandidateLifecycleStatusPolicy.IsFinalOutcome(value))
                Result = value;
            else if (string.Equals(value, "Planifie", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(value, "Annule", StringComparison.OrdinalIgnoreCase))
                Result = "En attente";
        }
        finally
        {
            _synchronizingOutcome = false;
        }
    }

    /// <summary>
    /// Result drives Status: a final result is copied into Status, and a result set back to pending
    /// while Status is final returns Status to Planifie. A pending result with a Planifie or Annule
    /// status leaves Status untouched.
    /// </summary>
    partial void OnResultChanged(string oldValue, string value)
    {
        if (_refreshingChoiceOptions)
        {
            result = _resultBeforeRefresh;
            return;
        }

        if (_synchronizingOutcome) return;
        _synchronizingOutcome = true;
        try
        {
            if (CandidateLifecycleStatusPolicy.IsFinalOutcome(value))
                Status = value;
            else if (IsPending(value) && CandidateLifecycleStatusPolicy.IsFinalOutcome(Status))
                Status = "Planifie";
        }
        finally
        {
            _synchronizingOutcome = false;
        }
    }

    /// <summary>
    /// Outside a wilaya rebuild, any value is kept; during one, the snapshot is restored.
    /// </summary>
    partial void OnWilayaChanged(string oldValue, string value)
    {
        if (_refreshingWilayaOptions) wilaya = _wilayaBeforeRefresh;
    }
}
