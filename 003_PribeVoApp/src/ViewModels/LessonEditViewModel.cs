/*
 * Backs a form for creating or editing one lesson. The form fields are generated observable
 * properties, and the summary texts, validity and minimum date are computed from them. A lesson
 * comes in through the constructor, or through FromEntity followed by WithLookups, and goes back
 * out through ToEntity. ValidateAsync runs the synchronous rules first and the optional schedule
 * provider only after they pass. Language changes rebuild the localized choice lists while keeping
 * the selected lesson type and status, then re-raise every derived text. Any field edit clears a
 * stale validation message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class LessonEditViewModel : ObservableObject
{
    /// <summary>
    /// Clock used for every "now" comparison; the constructor defaults it to
    /// AlgeriaBusinessTime.LocalNow when none is injected.
    /// </summary>
    private readonly Func<DateTime> _localNowProvider;
    /// <summary>
    /// Start and status as loaded by FromEntity, passed to the past-start rule; a new lesson keeps
    /// null and "Planifiee".
    /// </summary>
    private DateTime? _originalStartsAt;
    private string _originalStatus = "Planifiee";
    /// <summary>
    /// True only while RefreshChoiceOptions replaces the option lists; the LessonType and Status
    /// change hooks check it.
    /// </summary>
    private bool _refreshingChoiceOptions;

    /// <summary>
    /// Zero marks an unsaved lesson, which drives IsNew and Title.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew))]
    [NotifyPropertyChangedFor(nameof(Title))]
    private int id;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(SummaryCandidateName))]
    [NotifyPropertyChangedFor(nameof(SummaryCandidateReference))]
    private int studentId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(SummaryInstructorName))]
    private int instructorId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(SummaryVehicleName))]
    [NotifyPropertyChangedFor(nameof(SummaryVehicleReference))]
    private int vehicleId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    [NotifyPropertyChangedFor(nameof(SummaryDateTitle))]
    [NotifyPropertyChangedFor(nameof(SummaryDateSubtitle))]
    [NotifyPropertyChangedFor(nameof(SummaryTimeRange))]
    private DateTime lessonDate = AlgeriaBusinessTime.Today;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    [NotifyPropertyChangedFor(nameof(SummaryTimeRange))]
    private string startTimeText = "09:00";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(SummaryTimeRange))]
    [NotifyPropertyChangedFor(nameof(SummaryDurationText))]
    private int durationMinutes = 60;

    /// <summary>
    /// Set from outside the class; while true the duration counts as invalid whatever
    /// DurationMinutes holds.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(SummaryTimeRange))]
    [NotifyPropertyChangedFor(nameof(SummaryDurationText))]
    private bool hasDurationInputError;

    /// <summary>
    /// True only while ScheduleValidationProvider is being awaited in ValidateAsync.
    /// </summary>
    [ObservableProperty]
    private bool isValidating;

    /// <summary>
    /// The key "Conduite" makes a vehicle mandatory through RequiresVehicle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(RequiresVehicle))]
    [NotifyPropertyChangedFor(nameof(ShortVehicleHint))]
    private string lessonType = "Conduite";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(MinimumSelectableDate))]
    private string status = "Planifiee";
    /// <summary>
    /// Values saved before an option refresh so the change hooks can restore them if a write
    /// arrives during the refresh.
    /// </summary>
    private string _lessonTypeBeforeRefresh = string.Empty;
    private string _statusBeforeRefresh = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationMessage))]
    private string validationMessage = string.Empty;

    public ObservableCollection<LookupOption> StudentOptions { get; } = new();
    public ObservableCollection<LookupOption> InstructorOptions { get; } = new();
    public ObservableCollection<LookupOption> VehicleOptions { get; } = new();
    public ObservableCollection<ChoiceOption> LessonTypeOptions { get; } = new();
    public ObservableCollection<ChoiceOption> StatusOptions { get; } = new();

    public LessonEditViewModel(ILanguageService language, Func<DateTime>? localNowProvider = null)
    {
        Language = language;
        // The backing fields are assigned directly below, so these defaults raise no change
        // notifications and do not clear validation.
        _localNowProvider = localNowProvider ?? (() => AlgeriaBusinessTime.LocalNow);
        // The suggested start replaces the field initializers, which are only Today and "09:00".
        var suggestedStart = OperationalSchedulePolicy.SuggestFutureStart(_localNowProvider(), TimeSpan.FromHours(9));
        lessonDate = suggestedStart.Date;
        startTimeText = suggestedStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        RefreshChoiceOptions();
        // Lookup lists can arrive after construction, so summaries that read them are re-raised
        // whenever they change.
        StudentOptions.CollectionChanged += (_, _) => RefreshCandidateSummary();
        InstructorOptions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SummaryInstructorName));
        VehicleOptions.CollectionChanged += (_, _) => RefreshVehicleSummary();
        // Everything that reads Language is refreshed here, including choice labels, titles,
        // summaries and IsValid, because the validation messages are localized.
        Language.PropertyChanged += (_, _) =>
        {
            RefreshChoiceOptions();
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SubTitle));
            RefreshEditorSummary();
            OnPropertyChanged(nameof(IsValid));
        };
    }

    public ILanguageService Language { get; }
    public bool IsNew => Id == 0;
    public string Title => IsNew ? Language["NewLesson"] : Language["EditLesson"];
    public string SubTitle => Language["LessonFile"];
    public bool RequiresVehicle => string.Equals(LessonType, "Conduite", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Dates are formatted in Arabic-Algerian for right-to-left languages and in French-Algerian
    /// otherwise.
    /// </summary>
    private CultureInfo SummaryCulture => CultureInfo.GetCultureInfo(Language.IsRightToLeft ? "ar-DZ" : "fr-DZ");
    public string SummaryDateTitle => LessonDate.ToString("d MMMM", SummaryCulture);

    public string SummaryDateSubtitle =>
        SummaryCulture.TextInfo.ToTitleCase(LessonDate.ToString("dddd yyyy", SummaryCulture));

    public string SummaryTimeRange
    {
        get
        {
            // Checks run in a fixed order, and each failure returns its own message: input error,
            // unparsable time, duration outside 15–480, then a date overflow from AddMinutes.
            if (HasDurationInputError)
            {
                return Language["LessonEditorInvalidDuration"];
            }

            if (!TryBuildStart(out var startsAt))
            {
                return Language["LessonEditorInvalidTime"];
            }

            if (DurationMinutes is < 15 or > 480)
            {
                return Language["LessonEditorInvalidDuration"];
            }

            DateTime endsAt;
            try
            {
                endsAt = startsAt.AddMinutes(DurationMinutes);
            }
            catch (ArgumentOutOfRangeException)
            {
                return Language["LessonEditorInvalidTime"];
            }

            var range = $"{startsAt.ToString("HH:mm", CultureInfo.InvariantCulture)} – {endsAt.ToString("HH:mm", CultureInfo.InvariantCulture)}";
            // An end on a later calendar day gets a suffix; for example, 23:30 plus 60 minutes
            // gives "23:30 – 00:30" followed by the next-day text.
            return endsAt.Date == startsAt.Date ? range : range + Language["LessonEditorNextDaySuffix"];
        }
    }

    public string SummaryDurationText =>
        !HasDurationInputError && DurationMinutes is >= 15 and <= 480
            ? string.Format(Language["LessonEditorDurationFormat"], DurationMinutes.ToString(CultureInfo.InvariantCulture))
            : Language["LessonEditorInvalidDuration"];
    public string SummaryCandidateName => CandidateSummary.Name;
    public string SummaryCandidateReference => CandidateSummary.Reference;
    public string SummaryInstructorName => ResolveLookupLabel(InstructorOptions, InstructorId, "ChooseInstructor");
    public string SummaryVehicleName => VehicleSummary.Name;
    public string SummaryVehicleReference => VehicleSummary.Reference;
    public string OptionalNotesLabel => string.Format(Language["LessonEditorOptionalLabelFormat"], Language["Notes"]);
    public string ShortVehicleHint => Language[RequiresVehicle ? "LessonEditorVehicleRequiredHint" : "LessonEditorVehicleOptionalHint"];
    public bool IsValid => GetLocalValidationMessage() is null;
    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);
    /// <summary>
    /// When the status requires a future lesson, the earliest pickable date is the earlier of the
    /// lesson date and today. A lesson on 8 March viewed on 10 March keeps 8 March selectable,
    /// while a lesson on 12 March gets 10 March. Other statuses have no minimum.
    /// </summary>
    public DateTime? MinimumSelectableDate => OperationalSchedulePolicy.RequiresFutureLesson(Status)
        ? (AlgeriaBusinessTime.NormalizeLocal(LessonDate).Date < AlgeriaBusinessTime.NormalizeLocal(_localNowProvider()).Date
            ? AlgeriaBusinessTime.NormalizeLocal(LessonDate).Date
            : AlgeriaBusinessTime.NormalizeLocal(_localNowProvider()).Date)
        : null;
    /// <summary>
    /// Optional asynchronous check run only after the local rules pass; a null or empty result
    /// means success.
    /// </summary>
    public Func<LessonEditViewModel, Task<string?>>? ScheduleValidationProvider { get; set; }

    private (string Name, string Reference) CandidateSummary => SplitLookupLabel(ResolveLookupLabel(StudentOptions, StudentId, "ChooseCandidate"));
    private (string Name, string Reference) VehicleSummary => SplitLookupLabel(ResolveLookupLabel(VehicleOptions, VehicleId, "NoVehicle"));

    public static LessonEditViewModel FromEntity(Lesson lesson, ILanguageService language, IEnumerable<LookupOption> students, IEnumerable<LookupOption> instructors, IEnumerable<LookupOption> vehicles, Func<DateTime>? localNowProvider = null)
    {
        // The initializer setters fire change hooks and notifications before the originals and
        // lookups exist. A missing vehicle becomes 0, the same "none" value ToEntity maps back to
        // null.
        var viewModel = new LessonEditViewModel(language, localNowProvider)
        {
            Id = lesson.Id,
            StudentId = lesson.StudentId,
            InstructorId = lesson.InstructorId,
            VehicleId = lesson.VehicleId ?? 0,
            LessonDate = lesson.StartsAt.Date,
            StartTimeText = lesson.StartsAt.ToString("HH:mm", CultureInfo.InvariantCulture),
            DurationMinutes = lesson.DurationMinutes,
            LessonType = lesson.LessonType,
            Status = PlanningStatusPolicy.NormalizeLessonStatus(lesson.Status),
            Notes = lesson.Notes
        }.WithLookups(students, instructors, vehicles);
        // The originals are set after construction, so IsValid and MinimumSelectableDate are
        // re-raised below to reflect them.
        viewModel._originalStartsAt = AlgeriaBusinessTime.NormalizeLocal(lesson.StartsAt);
        viewModel._originalStatus = PlanningStatusPolicy.NormalizeLessonStatus(lesson.Status);
        viewModel.OnPropertyChanged(nameof(IsValid));
        viewModel.OnPropertyChanged(nameof(MinimumSelectableDate));
        return viewModel;
    }

    /// <summary>
    /// Replaces the three lookup lists in place, so existing bindings stay attached; returns this
    /// for chaining.
    /// </summary>
    public LessonEditViewModel WithLookups(IEnumerable<LookupOption> students, IEnumerable<LookupOption> instructors, IEnumerable<LookupOption> vehicles)
    {
        ReplaceOptions(StudentOptions, students);
        ReplaceOptions(InstructorOptions, instructors);
        ReplaceOptions(VehicleOptions, vehicles);
        return this;
    }

    public Lesson ToEntity()
    {
        // An unparsable start time becomes midnight here, because ToEntity does not validate;
        // callers are expected to run ValidateAsync first.
        var startTime = TryParseStartTime(StartTimeText, out var parsedStart) ? parsedStart : TimeSpan.Zero;
        return new Lesson
        {
            Id = Id,
            StudentId = StudentId,
            InstructorId = InstructorId,
            VehicleId = VehicleId == 0 ? null : VehicleId,
            StartsAt = LessonDate.Date.Add(startTime),
            DurationMinutes = DurationMinutes,
            LessonType = LessonType,
            Status = PlanningStatusPolicy.NormalizeLessonStatus(Status),
            Notes = Notes.Trim()
        };
    }

    public async Task<string?> ValidateAsync()
    {
        // Local rules first; a message stored here is returned without calling the provider.
        ValidationMessage = GetLocalValidationMessage() ?? string.Empty;
        if (HasValidationMessage || ScheduleValidationProvider is null)
        {
            return HasValidationMessage ? ValidationMessage : null;
        }

        // The finally block resets IsValidating even if the provider throws.
        IsValidating = true;
        try
        {
            // A null result from the provider is stored as empty, so the method returns null.
            ValidationMessage = await ScheduleValidationProvider(this) ?? string.Empty;
            return HasValidationMessage ? ValidationMessage : null;
        }
        finally
        {
            IsValidating = false;
        }
    }

    /// <summary>
    /// Returns the message of the first failing rule, or null when all rules pass; IsValid is
    /// simply "no message". The order decides which single message is shown.
    /// </summary>
    private string? GetLocalValidationMessage()
    {
        if (StudentId <= 0)
        {
            return Language["LessonCandidateRequired"];
        }

        if (InstructorId <= 0)
        {
            return Language["LessonInstructorRequired"];
        }

        if (!TryParseStartTime(StartTimeText, out _))
        {
            return Language["LessonStartTimeInvalid"];
        }

        // The time already parsed above, so TryBuildStart succeeds here. The policy receives the
        // current clock and the originals from FromEntity.
        if (TryBuildStart(out var startsAt) && !OperationalSchedulePolicy.IsLessonStartAllowed(
                startsAt,
                Status,
                _localNowProvider(),
                _originalStartsAt,
                _originalStatus))
        {
            return Language["ScheduleStartMustNotBePast"];
        }

        if (HasDurationInputError || DurationMinutes is < 15 or > 480)
        {
            return Language["InvalidLessonDuration"];
        }

        if (RequiresVehicle && VehicleId <= 0)
        {
            return Language["ScheduleVehicleRequired"];
        }

        return null;
    }

    private static bool TryParseStartTime(string? value, out TimeSpan parsed)
    {
        // Accepts one- or two-digit hours with two-digit minutes, after trimming. A null value is
        // passed on as null, and the range check keeps the result within a single day.
        return TimeSpan.TryParseExact(value?.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, TimeSpanStyles.None, out parsed) &&
               parsed >= TimeSpan.Zero && parsed < TimeSpan.FromDays(1);
    }

    private bool TryBuildStart(out DateTime startsAt)
    {
        startsAt = default;
        if (!TryParseStartTime(StartTimeText, out var parsedTime))
        {
            return false;
        }

        // The time is added to the date part of the normalized lesson date, which drops any time
        // component LessonDate carries.
        startsAt = AlgeriaBusinessTime.NormalizeLocal(LessonDate).Date.Add(parsedTime);
        return true;
    }

    private void RefreshChoiceOptions()
    {
        // Prevents re-entry if a notification raised during the refresh leads back here.
        if (_refreshingChoiceOptions)
        {
            return;
        }

        _lessonTypeBeforeRefresh = LessonType;
        _statusBeforeRefresh = Status;
        _refreshingChoiceOptions = true;
        try
        {
            // The keys stay fixed French values and only the labels are localized, so stored
            // LessonType and Status values survive a language switch.
            ReplaceOptions(LessonTypeOptions, [
                new ChoiceOption("Code", Language["CodeLesson"]),
                new ChoiceOption("Conduite", Language["DrivingLesson"]),
                new ChoiceOption("Examen blanc", Language["MockExamLesson"])
            ]);
            ReplaceOptions(StatusOptions, [
                new ChoiceOption("Planifiee", Language["PlannedStatus"]),
                new ChoiceOption("Terminee", Language["CompletedStatus"]),
                new ChoiceOption("Annulee", Language["CancelledStatus"])
            ]);
        }
        finally
        {
            _refreshingChoiceOptions = false;
        }

        // Re-raised after the guard is lifted, so selectors re-read the preserved values against
        // the new option objects.
        OnPropertyChanged(nameof(LessonType));
        OnPropertyChanged(nameof(Status));
    }

    private static void ReplaceOptions<T>(ObservableCollection<T> target, IEnumerable<T> options)
    {
        var materialized = options.ToArray();
        // When the new items equal the current ones under the element type's Equals, the list is
        // left untouched and no collection events fire.
        if (target.SequenceEqual(materialized))
        {
            return;
        }

        target.Clear();
        foreach (var option in materialized)
        {
            target.Add(option);
        }
    }

    private string ResolveLookupLabel(IEnumerable<LookupOption> options, int selectedId, string emptyKey)
    {
        // An id of zero or less shows the placeholder text for emptyKey. An id that is missing
        // from the list, or whose label is blank, shows the "unavailable" text instead.
        if (selectedId <= 0)
        {
            return Language[emptyKey];
        }

        var label = options.FirstOrDefault(option => option.Id == selectedId)?.Label;
        return string.IsNullOrWhiteSpace(label) ? Language["LessonEditorLookupUnavailable"] : label.Trim();
    }

    private static (string Name, string Reference) SplitLookupLabel(string label)
    {
        // Labels are read as "reference - name". For example, "R1 - Alpha" splits into name
        // "Alpha" and reference "R1".
        var separatorIndex = label.IndexOf(" - ", StringComparison.Ordinal);
        // With no separator, or one at the very start, the whole label becomes the name and the
        // reference is empty.
        if (separatorIndex <= 0)
        {
            return (label, string.Empty);
        }

        var reference = label[..separatorIndex].Trim();
        var name = label[(separatorIndex + 3)..].Trim();
        // If either side trims to empty, the whole label is kept as the name.
        return name.Length == 0 || reference.Length == 0
            ? (label, string.Empty)
            : (name, reference);
    }

    private void RefreshCandidateSummary()
    {
        OnPropertyChanged(nameof(SummaryCandidateName));
        OnPropertyChanged(nameof(SummaryCandidateReference));
    }

    private void RefreshVehicleSummary()
    {
        OnPropertyChanged(nameof(SummaryVehicleName));
        OnPropertyChanged(nameof(SummaryVehicleReference));
    }

    /// <summary>
    /// Re-raises every summary text after a language change, since each one reads localized strings
    /// or the summary culture.
    /// </summary>
    private void RefreshEditorSummary()
    {
        OnPropertyChanged(nameof(SummaryDateTitle));
        OnPropertyChanged(nameof(SummaryDateSubtitle));
        OnPropertyChanged(nameof(SummaryTimeRange));
        OnPropertyChanged(nameof(SummaryDurationText));
        OnPropertyChanged(nameof(OptionalNotesLabel));
        OnPropertyChanged(nameof(ShortVehicleHint));
        OnPropertyChanged(nameof(SummaryInstructorName));
        RefreshCandidateSummary();
        RefreshVehicleSummary();
    }

    private void ClearValidationMessage()
    {
        // Writes only when a message exists, which avoids change notifications for
        // HasValidationMessage on every keystroke.
        if (!string.IsNullOrEmpty(ValidationMessage))
        {
            ValidationMessage = string.Empty;
        }
    }

    /// <summary>
    /// Editing any field invalidates the last message shown by ValidateAsync.
    /// </summary>
    partial void OnStudentIdChanged(int value) => ClearValidationMessage();
    partial void OnInstructorIdChanged(int value) => ClearValidationMessage();
    partial void OnVehicleIdChanged(int value) => ClearValidationMessage();
    partial void OnLessonDateChanged(DateTime value) => ClearValidationMessage();
    partial void OnStartTimeTextChanged(string value) => ClearValidationMessage();
    partial void OnDurationMinutesChanged(int value) => ClearValidationMessage();
    partial void OnHasDurationInputErrorChanged(bool value) => ClearValidationMessage();
    partial void OnLessonTypeChanged(string value)
    {
        // During an option refresh, a write to LessonType is undone by restoring the backing
        // field. The property notification that follows then reports the preserved key.
        if (_refreshingChoiceOptions)
        {
            lessonType = _lessonTypeBeforeRefresh;
            return;
        }
        ClearValidationMessage();
    }
    partial void OnStatusChanged(string value)
    {
        // Same restore as for LessonType, so a status selector emptied during the refresh does not
        // lose the chosen status.
        if (_refreshingChoiceOptions)
        {
            status = _statusBeforeRefresh;
            return;
        }
        ClearValidationMessage();
    }
}
