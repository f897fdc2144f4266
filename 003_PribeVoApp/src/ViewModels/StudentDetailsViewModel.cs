/*
 * Drives the detail view of one driving-school candidate: it holds the Student record, exposes
 * display values derived from it, and builds a dated timeline, a staged journey and contact
 * statistics from that candidate's payments, lessons, exams and call or message logs. These are
 * read through short-lived database contexts. ReloadAsync re-reads the candidate and then calls
 * LoadTimelineAsync, which rebuilds every collection and in turn runs BuildJourneyStages, both
 * filter methods and UpdateContactStats. Permission delegates captured at construction are
 * re-evaluated on each read, and financial data is stripped from the student or left out of
 * queries whenever payments are not visible. Editing, printing and scheduling run through
 * host-supplied callbacks, several of which reload afterwards, while recording a call, message or
 * exam result writes to the database and an audit log.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class StudentDetailsViewModel : ObservableObject
{
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Holds either the full record or the copy returned by WithoutFinancialDetails, decided by the
    /// payments permission at construction and again on every reload; the generated Student
    /// property raises OnStudentChanged when replaced.
    /// </summary>
    [ObservableProperty] private Student student;
    private readonly Func<bool> _canViewPayments;
    private readonly Func<bool> _canViewCommunicationsHistory;
    /// <summary>
    /// Every timeline entry from the last LoadTimelineAsync run, newest first; ApplyTimelineFilter
    /// copies from it into TimelineItems, so changing the filter needs no database query.
    /// </summary>
    private List<StudentTimelineItem> _allTimelineItems = [];

    [ObservableProperty] private CandidateJourneyStage? selectedJourneyStage;
    /// <summary>
    /// Category key for FilteredJourneyEvents; "all" shows everything and "contact" groups call,
    /// WhatsApp and SMS entries.
    /// </summary>
    [ObservableProperty] private string journeyEventFilter = "all";
    /// <summary>
    /// Set while RecordExamResultAsync is saving; the command refuses to start again while it is
    /// true.
    /// </summary>
    [ObservableProperty] private bool isRecordingExamResult;
    [ObservableProperty] private string examResultStatusMessage = string.Empty;
    /// <summary>
    /// Category key for TimelineItems, compared ignoring case; "all" disables filtering.
    /// </summary>
    [ObservableProperty] private string timelineFilter = "all";

    public StudentDetailsViewModel(
        Student student,
        ILanguageService language,
        IAppDbContextFactory dbContextFactory,
        Func<bool>? canViewPayments = null,
        Func<bool>? canViewCommunicationsHistory = null)
    {
        _dbContextFactory = dbContextFactory;
        // The payments check runs once here on the incoming record: when no delegate is given the
        // static CanManagePayments flag decides, and without permission the view model never keeps
        // the financial fields.
        this.student = (canViewPayments?.Invoke() ?? AppPermissionService.CanManagePayments)
            ? student
            : StudentFinancialReadScope.WithoutFinancialDetails(student);
        Language = language;
        // Missing delegates fall back to lambdas over the static permission flags, so
        // CanViewPayments and CanViewCommunicationsHistory reflect those flags as they are at each
        // read rather than at construction.
        _canViewPayments = canViewPayments ?? (() => AppPermissionService.CanManagePayments);
        _canViewCommunicationsHistory = canViewCommunicationsHistory ?? (() => AppPermissionService.IsAdmin);
    }

    public ILanguageService Language { get; }
    /// <summary>
    /// Host-supplied actions; each command below does nothing while its callback is null.
    /// </summary>
    public Func<Task>? EditCallback { get; set; }
    public Func<Task>? PrintFileCallback { get; set; }
    public Func<Task>? PrintAttestationCallback { get; set; }
    public Func<Task>? PrintContractCallback { get; set; }
    public Func<Task>? OpenPaymentsCallback { get; set; }
    public Func<Task>? ScheduleLessonCallback { get; set; }
    public Func<Task>? ScheduleExamCallback { get; set; }
    public Func<Task>? ExamResultRecordedCallback { get; set; }
    public Func<Task>? CallCandidateCallback { get; set; }
    public bool CanViewPayments => _canViewPayments();
    public bool CanViewCommunicationsHistory => _canViewCommunicationsHistory();
    /// <summary>
    /// Edit permission gates editing, scheduling, calling, both record methods and, through
    /// CanRecordExamResult, quick exam results.
    /// </summary>
    public bool CanEditCandidate => AppPermissionService.CanEdit;
    public bool CanExportCandidate => AppPermissionService.CanExportRecords;
    /// <summary>
    /// Requires both the possibly injected visibility delegate and the static manage-payments flag,
    /// so an injected delegate alone cannot open payments.
    /// </summary>
    public bool CanOpenPayments => CanViewPayments && AppPermissionService.CanManagePayments;
    public ObservableCollection<StudentTimelineItem> TimelineItems { get; } = [];
    public ObservableCollection<StudentTimelineItem> JourneyEvents { get; } = [];
    public ObservableCollection<StudentTimelineItem> FilteredJourneyEvents { get; } = [];
    public ObservableCollection<CandidateJourneyStage> JourneyStages { get; } = [];
    public bool HasTimeline => TimelineItems.Count > 0;
    public bool HasJourneyEvents => JourneyEvents.Count > 0;
    public CandidateJourneyStage? ActiveJourneyStage { get; private set; }
    /// <summary>
    /// Candidates whose Status is exactly "Archive" cannot get quick exam results even for users
    /// allowed to edit.
    /// </summary>
    public bool CanRecordExamResult => CanEditCandidate && Student.Status != "Archive";
    /// <summary>
    /// 45 is the CanvasLeft of the first stage in the 45 + index * 160 layout used in
    /// BuildJourneyStages, so the marker sits at the start when no stage is active.
    /// </summary>
    public double ActiveJourneyLeft => ActiveJourneyStage?.CanvasLeft ?? 45;
    public int JourneyCompletionPercent { get; private set; }
    /// <summary>
    /// These texts are computed on each read; BuildJourneyStages and ApplyJourneyEventFilter raise
    /// their change notifications by hand because nothing else signals when the underlying values
    /// move.
    /// </summary>
    public string JourneyProgressText => string.Format(Language["JourneyProgressFormat"], JourneyCompletionPercent);
    public string JourneyEventCountText => string.Format(Language["JourneyEventCountFormat"], FilteredJourneyEvents.Count);
    public string JourneyNextActionText { get; private set; } = string.Empty;
    /// <summary>
    /// Falls back to step 1 when nothing is selected; after BuildJourneyStages the total is six
    /// stages, or seven when payments are visible.
    /// </summary>
    public string SelectedJourneyStepText => string.Format(
        Language["JourneyStepOfFormat"],
        SelectedJourneyStage?.StepNumber ?? 1,
        JourneyStages.Count);
    /// <summary>
    /// The contact statistics below are filled only by UpdateContactStats; "-" means no contact log
    /// was loaded.
    /// </summary>
    public string LastContactText { get; private set; } = "-";
    public int WhatsAppMessageCount { get; private set; }
    public int SmsMessageCount { get; private set; }
    public int CallStartedCount { get; private set; }
    public string LastMessageType { get; private set; } = "-";
    public string Title => Student.FullName;
    public string SubTitle => $"{Student.RegistrationNumber} - {Student.LicenseCategory}";
    public string JourneyTitle => string.Format(Language["JourneyTitle"], Student.FullName);
    /// <summary>
    /// Derived from the phone number on every read; PhoneOperatorLogo maps the four recognised
    /// operator names to short badge text and anything else to "?".
    /// </summary>
    public string PhoneOperator => AlgeriaPhoneInspector.DetectOperator(Student.Phone);
    public string PhoneOperatorLogo => PhoneOperator switch
    {
        "Djezzy" => "D",
        "Ooredoo" => "oo",
        "Mobilis" => "M",
        "Fixe Algerie Telecom" => "AT",
        _ => "?"
    };
    /// <summary>
    /// Shows "-" without a birth date, otherwise the whole-year age from CalculateAge followed by
    /// the localized short unit.
    /// </summary>
    public string CandidateAge => Student.BirthDate is null
        ? "-"
        : $"{CalculateAge(Student.BirthDate.Value)} {Language["YearsShort"]}";
    /// <summary>
    /// Null amounts and a zero remainder hide finances from users without payment visibility,
    /// independently of whether the student copy was already stripped.
    /// </summary>
    public decimal? VisibleFinalPrice => CanViewPayments ? Student.FinalPrice : null;
    public decimal? VisiblePaidAmount => CanViewPayments ? Student.PaidAmount : null;
    public decimal RemainingAmount => CanViewPayments ? RemainingAmountForWorkflow : decimal.Zero;
    /// <summary>
    /// Checked in order: no permission, then an unset price or nothing paid counts as unpaid, then
    /// paid at least the price, else partial. For example a price of 50000 with 20000 paid gives
    /// the partial label, and 50000 paid gives the paid label.
    /// </summary>
    public string PaymentStatus => !CanViewPayments
        ? Language["PermissionDenied"]
        : Student.FinalPrice <= 0 || Student.PaidAmount <= 0
            ? Language["UnpaidStatus"]
            : Student.PaidAmount >= Student.FinalPrice
                ? Language["PaidStatus"]
                : Language["PartialStatus"];

    /// <summary>
    /// Never negative: with a price of 40000 and 45000 paid the overpayment is clamped to zero. The
    /// next-action text uses it unmasked, but only in the branch that requires payments to be
    /// included.
    /// </summary>
    private decimal RemainingAmountForWorkflow => Math.Max(decimal.Zero, Student.FinalPrice - Student.PaidAmount);
    public string CategoryFamily => ExamTypeCatalog.IsMotorcycleCategory(Student.LicenseCategory)
        ? Language["MotorcycleCategory"]
        : Language["VehicleCategory"];
    /// <summary>
    /// Motorcycle categories switch the practical exam types in BuildJourneyStages and the
    /// illustrations below.
    /// </summary>
    public bool IsMotorcyclePermit => ExamTypeCatalog.IsMotorcycleCategory(Student.LicenseCategory);
    public bool IsStandardPermit => !IsMotorcyclePermit;
    public string JourneyCutawayImageSource =>
        IsMotorcyclePermit
            ? "/Assets/Illustrations/candidate-journey-cutaway-motorcycle.png"
            : "/Assets/Illustrations/candidate-journey-cutaway.png";
    public string JourneyMapImageSource =>
        IsMotorcyclePermit
            ? "/Assets/Illustrations/candidate-journey-map-motorcycle.png"
            : "/Assets/Illustrations/candidate-journey-map.png";
    /// <summary>
    /// Counts the five document flags as 0 or 1 each, so three received documents give 3 and
    /// DocumentsSummary shows "3/5"; the journey treats the documents stage as complete only at 5.
    /// </summary>
    public int DocumentsReceivedCount => Count(Student.PhotosReceived) +
                                         Count(Student.BirthCertificateReceived) +
                                         Count(Student.ResidenceCertificateReceived) +
                                         Count(Student.MedicalCertificateReceived) +
                                         Count(Student.BloodTypeCardReceived);
    public string DocumentsSummary => $"{DocumentsReceivedCount}/5";
    /// <summary>
    /// Localized names of documents not yet received, joined with commas; empty when all five are
    /// in.
    /// </summary>
    public string MissingDocuments => string.Join(", ", BuildMissingDocuments());

    /// <summary>
    /// The derived properties are plain getters over Student, so replacing the record through the
    /// generated setter must announce each of them here or bound views keep old values; a new
    /// derived property needs a line in this list.
    /// </summary>
    partial void OnStudentChanged(Student value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(SubTitle));
        OnPropertyChanged(nameof(JourneyTitle));
        OnPropertyChanged(nameof(PhoneOperator));
        OnPropertyChanged(nameof(PhoneOperatorLogo));
        OnPropertyChanged(nameof(CandidateAge));
        OnPropertyChanged(nameof(VisibleFinalPrice));
        OnPropertyChanged(nameof(VisiblePaidAmount));
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(PaymentStatus));
        OnPropertyChanged(nameof(CategoryFamily));
        OnPropertyChanged(nameof(IsMotorcyclePermit));
        OnPropertyChanged(nameof(IsStandardPermit));
        OnPropertyChanged(nameof(JourneyCutawayImageSource));
        OnPropertyChanged(nameof(JourneyMapImageSource));
        OnPropertyChanged(nameof(DocumentsReceivedCount));
        OnPropertyChanged(nameof(DocumentsSummary));
        OnPropertyChanged(nameof(MissingDocuments));
        OnPropertyChanged(nameof(CanRecordExamResult));
    }

    /// <summary>
    /// Keeps the step text in line with the selection, which BuildJourneyStages also sets to the
    /// active stage.
    /// </summary>
    partial void OnSelectedJourneyStageChanged(CandidateJourneyStage? value)
    {
        OnPropertyChanged(nameof(SelectedJourneyStepText));
    }

    /// <summary>
    /// The generated setters call these hooks only when the value actually changes, which is why
    /// LoadTimelineAsync also applies both filters explicitly after reloading.
    /// </summary>
    partial void OnJourneyEventFilterChanged(string value)
    {
        ApplyJourneyEventFilter();
    }

    partial void OnTimelineFilterChanged(string value)
    {
        ApplyTimelineFilter();
    }

    /// <summary>
    /// Re-reads the candidate by Id with no tracking and with the query scoped by
    /// WithFinancialScope, then rebuilds the timeline even if the row was not found, in which case
    /// the current record is kept.
    /// </summary>
    public async Task ReloadAsync()
    {
        await using var db = _dbContextFactory.CreateDbContext();
        // Permission is read once for the query and checked again afterwards; if either reading
        // denies payments, financial details are stripped from the loaded copy.
        var includeFinance = CanViewPayments;
        var refreshedStudent = await StudentFinancialReadScope
            .WithFinancialScope(db.Students.AsNoTracking(), includeFinance)
            .FirstOrDefaultAsync(s => s.Id == Student.Id);
        if (!includeFinance || !CanViewPayments)
        {
            refreshedStudent = refreshedStudent is null
                ? null
                : StudentFinancialReadScope.WithoutFinancialDetails(refreshedStudent);
        }
        if (refreshedStudent is not null)
        {
            // Assigning through the generated property raises OnStudentChanged, refreshing every
            // derived display value before the timeline is rebuilt.
            Student = refreshedStudent;
        }
        await LoadTimelineAsync();
    }

    /// <summary>
    /// Gathers the candidate's dated events into one list, each tagged with a category key both
    /// filters use: "other" for registration, "payments", "lessons", "exams", and "whatsapp", "sms"
    /// or "calls" for contact logs. Payments are queried only with payment visibility and contact
    /// logs only with communications-history visibility, so hidden data never reaches the lists,
    /// the journey or the counters.
    /// </summary>
    public async Task LoadTimelineAsync()
    {
        // The registration entry is always present, so the timeline is never empty and HasTimeline
        // is true under the "all" filter.
        var items = new List<StudentTimelineItem>
        {
            new(PackIconKind.CalendarCheckOutline,
                Language["RegistrationDate"], Student.RegistrationNumber, Student.RegistrationDate,
                "#DBEAFE", "#1E40AF", "other")
        };

        await using var db = _dbContextFactory.CreateDbContext();
        var includeFinance = CanViewPayments;
        var payments = new List<Payment>();
        if (includeFinance)
        {
            payments = await db.Payments
                .AsNoTracking()
                .Where(payment => payment.StudentId == Student.Id)
                .OrderByDescending(payment => payment.PaidAt)
                .ToListAsync();
        }
        if (!includeFinance || !CanViewPayments)
        {
            payments = [];
        }
        foreach (var payment in payments)
        {
            // Cancelled payments get their own icon, colour pair and the cancellation reason;
            // others show the localized purpose and method. Amounts are formatted N0 with a "DA"
            // suffix.
            items.Add(new(
                payment.IsCancelled ? PackIconKind.CashRemove : PackIconKind.CashMultiple,
                $"{Language["Payment"]} - {payment.Amount:N0} DA",
                (payment.IsCancelled ? Language["CancelPayment"] + " - " + payment.CancellationReason : LocalizePaymentPurpose(payment.Purpose) + " - " + payment.Method)!,
                payment.PaidAt,
                payment.IsCancelled ? "#FEE2E2" : "#DCFCE7",
                payment.IsCancelled ? "#B91C1C" : "#15803D",
                "payments"));
        }

        // Lessons and exams are always loaded; their query order does not matter here because all
        // items are re-sorted at the end.
        var lessons = await db.Lessons
            .AsNoTracking()
            .Where(lesson => lesson.StudentId == Student.Id)
            .OrderByDescending(lesson => lesson.StartsAt)
            .ToListAsync();
        foreach (var lesson in lessons)
        {
            items.Add(new(
                PackIconKind.SteeringWheel,
                LocalizeLessonType(lesson.LessonType),
                $"{lesson.Status} - {lesson.DurationMinutes} min",
                lesson.StartsAt,
                "#E0F2FE",
                "#0369A1",
                "lessons"));
        }

        var exams = await db.Exams
            .AsNoTracking()
            .Where(exam => exam.StudentId == Student.Id)
            .OrderByDescending(exam => exam.ScheduledAt)
            .ToListAsync();
        foreach (var exam in exams)
        {
            items.Add(new(
                PackIconKind.CarInteriorOutline,
                ExamTypeCatalog.Label(Language, exam.Type),
                exam.Status + " - " + exam.Result,
                exam.ScheduledAt,
                "#FEF3C7",
                "#B45309",
                "exams"));
        }

        var calls = new List<CandidateCallLog>();
        if (CanViewCommunicationsHistory)
        {
            calls = await db.CandidateCallLogs
                .AsNoTracking()
                .Where(call => call.StudentId == Student.Id)
                .OrderByDescending(call => call.CalledAt)
                .ToListAsync();
        }
        foreach (var call in calls)
        {
            // A stored WhatsApp or SMS channel selects the message styling and category; any other
            // log, including one with no channel, is shown as a call.
            var recordedChannel = CandidateCommunicationRoutePolicy.StoredMessageChannel(call.ContactType);
            var isWhatsApp = recordedChannel == CandidateCommunicationChannel.WhatsApp;
            var isSms = recordedChannel == CandidateCommunicationChannel.Sms;
            var resultLabel = CommunicationOutcomePresentation.Label(Language, call.Result);
            // Free-text notes appear only for users who can view payments; others see just the
            // localized outcome label.
            var detail = CanViewPayments
                ? string.IsNullOrWhiteSpace(call.Notes) ? resultLabel : resultLabel + " - " + call.Notes
                : resultLabel;
            items.Add(new(
                isWhatsApp ? PackIconKind.Whatsapp : isSms ? PackIconKind.MessageText : PackIconKind.PhoneOutgoing,
                isWhatsApp ? Language["MessageLogged"] : isSms ? Language["SmsMessageLogged"] : Language["CallLogged"],
                detail,
                call.CalledAt,
                isWhatsApp ? "#DCFCE7" : isSms ? "#EAF2FC" : "#F0FDFA",
                isWhatsApp ? "#16A34A" : isSms ? "#1D4ED8" : "#0F766E",
                isWhatsApp ? "whatsapp" : isSms ? "sms" : "calls"));
        }

        // OrderByDescending is a stable sort, so entries with the same timestamp keep insertion
        // order: registration, payments, lessons, exams, then contacts.
        _allTimelineItems = items.OrderByDescending(item => item.When).ToList();
        JourneyEvents.Clear();
        foreach (var item in _allTimelineItems)
        {
            JourneyEvents.Add(item);
        }

        // Builds the stages from the same permission-filtered lists, then refreshes both filtered
        // views and the contact counters from the new data.
        BuildJourneyStages(payments, lessons, exams);
        ApplyJourneyEventFilter();
        UpdateContactStats(calls);
        ApplyTimelineFilter();
    }

    /// <summary>
    /// Derives the journey stages and the active stage from the loaded records plus the stored
    /// status fields; payments feed in only when visible, and then a payment stage is inserted
    /// after documents.
    /// </summary>
    private void BuildJourneyStages(
        IReadOnlyCollection<Payment> payments,
        IReadOnlyCollection<Lesson> lessons,
        IReadOnlyCollection<Exam> exams)
    {
        var includePayments = CanViewPayments;
        // Cancelled payments count neither toward the paid total nor as the first recorded
        // payment.
        var activePayments = includePayments
            ? payments.Where(payment => !payment.IsCancelled).ToList()
            : [];
        var paid = includePayments ? activePayments.Sum(payment => payment.Amount) : decimal.Zero;
        var firstPaymentRecorded = includePayments && activePayments.Count > 0;
        var isMotorcycle = ExamTypeCatalog.IsMotorcycleCategory(Student.LicenseCategory);
        // Motorcycle candidates use the MotoVirage and MotoCircuit8 exams as their two practical
        // stages; others use Creneau and Circulation.
        var firstPracticalType = isMotorcycle ? "MotoVirage" : "Creneau";
        var secondPracticalType = isMotorcycle ? "MotoCircuit8" : "Circulation";
        // Exams whose status is "Annule", in any case, are ignored for counts, latest attempts and
        // stage dates.
        var schedulableExams = exams
            .Where(exam => !string.Equals(exam.Status, "Annule", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var codeExams = schedulableExams
            .Where(exam => string.Equals(exam.Type, "Code", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var firstPracticalExams = schedulableExams
            .Where(exam => string.Equals(exam.Type, firstPracticalType, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var secondPracticalExams = schedulableExams
            .Where(exam => string.Equals(exam.Type, secondPracticalType, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Stage completion follows the latest non-cancelled attempt and falls
        // back to the stored candidate status when no attempt exists.
        var latestCodeAttempt = CandidateLifecycleStatusPolicy.LatestAttempt(schedulableExams, "Code");
        var latestFirstPracticalAttempt = CandidateLifecycleStatusPolicy.LatestAttempt(schedulableExams, firstPracticalType);
        var latestSecondPracticalAttempt = CandidateLifecycleStatusPolicy.LatestAttempt(schedulableExams, secondPracticalType);
        var documentsDone = DocumentsReceivedCount == 5;
        // Payment is complete only with a positive price fully covered by non-cancelled payments;
        // a zero price never completes it.
        var paymentDone = includePayments && Student.FinalPrice > 0 && paid >= Student.FinalPrice;
        var codeDone = latestCodeAttempt is not null
            ? CandidateLifecycleStatusPolicy.IsPassed(latestCodeAttempt)
            : string.Equals(Student.CodeStatus, "Reussi", StringComparison.OrdinalIgnoreCase);
        var noPracticalAttempt = latestFirstPracticalAttempt is null && latestSecondPracticalAttempt is null;
        // The stored DrivingStatus counts only while neither practical exam has an attempt; then
        // "Reussi" marks both practical stages done. Once any practical attempt exists, each stage
        // follows only its own latest attempt, so the other stays open until it has one that
        // passed.
        var drivingLegacyDone = noPracticalAttempt &&
                                string.Equals(Student.DrivingStatus, "Reussi", StringComparison.OrdinalIgnoreCase);
        var firstPracticalDone = latestFirstPracticalAttempt is not null
            ? CandidateLifecycleStatusPolicy.IsPassed(latestFirstPracticalAttempt)
            : drivingLegacyDone;
        var secondPracticalDone = latestSecondPracticalAttempt is not null
            ? CandidateLifecycleStatusPolicy.IsPassed(latestSecondPracticalAttempt)
            : drivingLegacyDone;
        var successDone = codeDone && firstPracticalDone && secondPracticalDone;
        // Each value below is a zero-based index into the definitions list built later. With
        // payments shown the list is registration 0, documents 1, payment 2, Code 3, first
        // practical 4, second practical 5, success 6, so codeStage points at payment and
        // firstPracticalStage at Code; without payments Code is index 2, which codeStage and
        // firstPracticalStage both hold, and success is 5.
        var paymentOffset = includePayments ? 1 : 0;
        var codeStage = 2;
        var firstPracticalStage = 2 + paymentOffset;
        var secondPracticalStage = 3 + paymentOffset;
        var successStage = 4 + paymentOffset;
        var lastStage = 5 + paymentOffset;
        // Each later check that matches overwrites activeStage, so the last true condition wins.
        // Example with payments: a first payment covering the price sets 3, the Code index; once
        // Code is passed the codeDone check picks 4, or 5 if the first practical is passed too.
        var activeStage = 1;
        if (DocumentsReceivedCount > 0)
        {
            activeStage = 1;
        }

        if (includePayments && firstPaymentRecorded)
        {
            activeStage = paymentDone ? firstPracticalStage : codeStage;
        }

        // Any Code lesson, or a stored code status other than "Non commence", moves the active
        // index to the Code stage's index, or one further when Code is already passed.
        if (lessons.Any(lesson => string.Equals(lesson.LessonType, "Code", StringComparison.OrdinalIgnoreCase))
            || !string.Equals(Student.CodeStatus, "Non commence", StringComparison.OrdinalIgnoreCase))
        {
            activeStage = codeDone ? secondPracticalStage : firstPracticalStage;
        }

        if (firstPracticalExams.Count > 0 || codeDone)
        {
            activeStage = firstPracticalDone ? successStage : secondPracticalStage;
        }

        if (secondPracticalExams.Count > 0 || firstPracticalDone)
        {
            activeStage = secondPracticalDone ? lastStage : successStage;
        }

        // A fully passed candidate always ends on the success index, whatever the earlier checks
        // chose.
        if (successDone)
        {
            activeStage = lastStage;
        }

        // Registration is always complete and dated by the registration date; the documents stage
        // carries no date.
        var definitions = new List<JourneyStageDefinition>
        {
            new(PackIconKind.CalendarCheckOutline, Language["JourneyRegistration"], Student.RegistrationNumber, true, Student.RegistrationDate),
            new(PackIconKind.FileDocumentMultipleOutline, Language["JourneyDocuments"], string.Format(Language["JourneyDocumentsFormat"], DocumentsReceivedCount, 5), documentsDone, null)
        };
        if (includePayments)
        {
            // The payment stage is dated by the most recent non-cancelled payment, and its detail
            // shows the paid total against the final price.
            definitions.Add(new(PackIconKind.CashMultiple, Language["JourneyPayment"], string.Format(Language["JourneyPaymentFormat"], paid, Student.FinalPrice), paymentDone, firstPaymentRecorded ? activePayments.OrderByDescending(payment => payment.PaidAt).First().PaidAt : null));
        }

        // Each exam stage shows its attempt count and 1 or 0 for passed; the success stage takes
        // the date of the latest second-practical attempt, which is null when success came from
        // the stored DrivingStatus alone.
        definitions.AddRange(new[]
        {
            new JourneyStageDefinition(PackIconKind.SchoolOutline, Language["JourneyCode"], string.Format(Language["JourneyExamsFormat"], codeExams.Count, codeDone ? 1 : 0), codeDone, latestCodeAttempt?.ScheduledAt, "Code"),
            new JourneyStageDefinition(PackIconKind.ParkingLot, ExamTypeCatalog.Label(Language, firstPracticalType), string.Format(Language["JourneyExamsFormat"], firstPracticalExams.Count, firstPracticalDone ? 1 : 0), firstPracticalDone, latestFirstPracticalAttempt?.ScheduledAt, firstPracticalType),
            new JourneyStageDefinition(PackIconKind.InfinityBomb, ExamTypeCatalog.Label(Language, secondPracticalType), string.Format(Language["JourneyExamsFormat"], secondPracticalExams.Count, secondPracticalDone ? 1 : 0), secondPracticalDone, latestSecondPracticalAttempt?.ScheduledAt, secondPracticalType),
            new JourneyStageDefinition(PackIconKind.CheckDecagramOutline, Language["JourneySuccess"], successDone ? Language["JourneyCompletedHint"] : Language["JourneySuccessPending"], successDone, successDone ? latestSecondPracticalAttempt?.ScheduledAt : null)
        });

        JourneyStages.Clear();
        for (var index = 0; index < definitions.Count; index++)
        {
            var definition = definitions[index];
            // State precedence is Completed, then Upcoming for unfinished stages before the active
            // index, then Current for the active index, else Locked for later ones. No stage is
            // Current once the candidate has fully succeeded.
            var isCurrent = index == activeStage && !successDone;
            var isUpcoming = index < activeStage && !definition.IsCompleted;
            var state = definition.IsCompleted
                ? JourneyStageState.Completed
                : isUpcoming
                    ? JourneyStageState.Upcoming
                    : isCurrent
                        ? JourneyStageState.Current
                        : JourneyStageState.Locked;
            // Stages are laid out 160 units apart starting at 45, so index 3 sits at 525; the last
            // one is flagged as the end of the path, and step numbers are one-based.
            JourneyStages.Add(CandidateJourneyStage.Create(
                definition.Icon,
                definition.Title,
                definition.Detail,
                state,
                definition.When,
                45 + index * 160,
                index == definitions.Count - 1,
                index + 1,
                resultExamType: definition.ResultExamType,
                language: Language));
        }

        // After success the last stage is active; otherwise the Current stage, or the first
        // unfinished one when none is Current.
        ActiveJourneyStage = successDone
            ? JourneyStages.LastOrDefault()
            : JourneyStages.FirstOrDefault(stage => stage.IsCurrent) ??
              JourneyStages.FirstOrDefault(stage => !stage.IsCompleted);
        // Setting the selection raises the step text through OnSelectedJourneyStageChanged.
        SelectedJourneyStage = ActiveJourneyStage;
        // Rounded share of completed stages; the list always holds six or seven entries, so the
        // divisor is never zero. For example 3 of 7 completed gives 42.86, shown as 43.
        JourneyCompletionPercent = (int)Math.Round(JourneyStages.Count(stage => stage.IsCompleted) * 100d / JourneyStages.Count);
        // Picks the hint from the active index: documents at 1, the outstanding balance at 2 only
        // when payments are included, then fixed hints for the firstPracticalStage,
        // secondPracticalStage and successStage values, a completion hint at lastStage after full
        // success, and a review hint otherwise, for example lastStage reached while Code is still
        // not passed.
        JourneyNextActionText = activeStage == 1
            ? DocumentsReceivedCount == 0 ? Language["JourneyActionBringDocuments"] : string.Format(Language["JourneyActionMissingDocuments"], MissingDocuments)
            : includePayments && activeStage == 2
                ? string.Format(Language["JourneyActionPayBalance"], RemainingAmountForWorkflow)
                : activeStage == firstPracticalStage
                    ? Language["JourneyActionContinueCode"]
                    : activeStage == secondPracticalStage
                        ? Language["JourneyActionContinueDriving"]
                        : activeStage == successStage
                            ? Language["JourneyActionPrepareExam"]
                            : activeStage == lastStage && successDone
                                ? Language["JourneyActionCompleted"]
                                : Language["JourneyActionReviewFile"];
        // These values are plain properties or computed getters, so views learn of the rebuilt
        // journey only through these explicit notifications.
        OnPropertyChanged(nameof(ActiveJourneyStage));
        OnPropertyChanged(nameof(ActiveJourneyLeft));
        OnPropertyChanged(nameof(JourneyCompletionPercent));
        OnPropertyChanged(nameof(JourneyProgressText));
        OnPropertyChanged(nameof(JourneyNextActionText));
        OnPropertyChanged(nameof(HasJourneyEvents));
        OnPropertyChanged(nameof(JourneyEventCountText));
    }

    /// <summary>
    /// Exposed as the generated SetJourneyEventFilterCommand; a null or blank parameter resets the
    /// filter to "all".
    /// </summary>
    [RelayCommand]
    private void SetJourneyEventFilter(string? filter)
    {
        JourneyEventFilter = string.IsNullOrWhiteSpace(filter) ? "all" : filter;
    }

    private void ApplyJourneyEventFilter()
    {
        // "all" and "contact" match case-sensitively in the switch; any other key is compared with
        // item categories ignoring case, so "Exams" still matches the exam entries while "ALL"
        // matches no category and leaves the list empty.
        var filteredEvents = JourneyEventFilter switch
        {
            "contact" => JourneyEvents.Where(item => item.Category is "calls" or "whatsapp" or "sms"),
            "all" => JourneyEvents,
            _ => JourneyEvents.Where(item => string.Equals(
                item.Category,
                JourneyEventFilter,
                StringComparison.OrdinalIgnoreCase))
        };
        FilteredJourneyEvents.Clear();
        foreach (var item in filteredEvents)
        {
            FilteredJourneyEvents.Add(item);
        }
        // The event count text depends on FilteredJourneyEvents, so it is refreshed after every
        // refill.
        OnPropertyChanged(nameof(JourneyEventCountText));
    }

    /// <summary>
    /// Same null or blank handling as the journey filter, through the generated
    /// SetTimelineFilterCommand.
    /// </summary>
    [RelayCommand]
    private void SetTimelineFilter(string? filter) => TimelineFilter = string.IsNullOrWhiteSpace(filter) ? "all" : filter;

    private void ApplyTimelineFilter()
    {
        // Unlike the journey filter, "all" is matched ignoring case and there is no "contact"
        // group, so only single category keys narrow TimelineItems.
        var filteredItems = !string.Equals(TimelineFilter, "all", StringComparison.OrdinalIgnoreCase)
            ? _allTimelineItems.Where(item => string.Equals(item.Category, TimelineFilter, StringComparison.OrdinalIgnoreCase))
            : (IEnumerable<StudentTimelineItem>)_allTimelineItems;
        TimelineItems.Clear();
        foreach (var item in filteredItems)
        {
            TimelineItems.Add(item);
        }
        OnPropertyChanged(nameof(HasTimeline));
    }

    /// <summary>
    /// Splits the loaded logs into messages, which have a stored channel, and calls, which have
    /// none. With the communications permission off the list is empty, so the counters become zero
    /// and both texts "-".
    /// </summary>
    private void UpdateContactStats(IEnumerable<CandidateCallLog> calls)
    {
        var orderedCalls = calls.OrderByDescending(call => call.CalledAt).ToList();
        var messages = orderedCalls
            .Select(call => new { Log = call, Channel = CandidateCommunicationRoutePolicy.StoredMessageChannel(call.ContactType) })
            .Where(item => item.Channel.HasValue)
            .ToList();
        var contacts = orderedCalls
            .Where(call => !CandidateCommunicationRoutePolicy.StoredMessageChannel(call.ContactType).HasValue)
            .ToList();
        var latestContact = orderedCalls.FirstOrDefault();
        // The latest log of either kind sets the last-contact time, formatted day/month/year with
        // a 24-hour clock.
        LastContactText = latestContact?.CalledAt.ToString("dd/MM/yyyy HH:mm") ?? "-";
        WhatsAppMessageCount = messages.Count(item => item.Channel == CandidateCommunicationChannel.WhatsApp);
        SmsMessageCount = messages.Count(item => item.Channel == CandidateCommunicationChannel.Sms);
        CallStartedCount = contacts.Count;
        var lastMessage = messages.FirstOrDefault()?.Log.Notes;
        // Users with payment visibility, or anyone when there are no messages, get the latest
        // message classified from its notes, or "-" if they are empty; otherwise the general label
        // is shown and the notes are not read.
        LastMessageType = CanViewPayments || messages.Count <= 0
            ? string.IsNullOrEmpty(lastMessage) ? "-" : ResolveLastMessageType(lastMessage)
            : Language["TimelineFilterGeneral"];
        OnPropertyChanged(nameof(LastContactText));
        OnPropertyChanged(nameof(WhatsAppMessageCount));
        OnPropertyChanged(nameof(SmsMessageCount));
        OnPropertyChanged(nameof(CallStartedCount));
        OnPropertyChanged(nameof(LastMessageType));
    }

    /// <summary>
    /// Keyword checks run in priority order: payment wording first, then missing-documents wording,
    /// then urgency, else general. The first check also matches the student's remaining amount
    /// formatted N0 in the current culture, so a note quoting that figure is classed as a payment
    /// message.
    /// </summary>
    private string ResolveLastMessageType(string message)
    {
        return message.Contains(Student.RemainingAmount.ToString("N0"), StringComparison.OrdinalIgnoreCase)
               || message.Contains(Language["RemainingAmount"], StringComparison.OrdinalIgnoreCase)
               || message.Contains("paiement", StringComparison.OrdinalIgnoreCase)
               || message.Contains("الدفع", StringComparison.OrdinalIgnoreCase)
            ? Language["TimelineFilterPayments"]
            : message.Contains(Language["MissingDocuments"], StringComparison.OrdinalIgnoreCase)
              || message.Contains("الوثائق", StringComparison.OrdinalIgnoreCase)
                ? Language["TimelineFilterDocuments"]
                : message.Contains("urgent", StringComparison.OrdinalIgnoreCase)
                  || message.Contains("عاجل", StringComparison.OrdinalIgnoreCase)
                    ? Language["TimelineFilterUrgent"]
                    : Language["TimelineFilterGeneral"];
    }

    /// <summary>
    /// Reloads after the callback so edits made through the host appear here; without edit
    /// permission or a callback nothing happens.
    /// </summary>
    [RelayCommand]
    private async Task EditAsync()
    {
        if (CanEditCandidate && EditCallback is not null)
        {
            await EditCallback();
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Print actions need only the export permission and do not reload afterwards.
    /// </summary>
    [RelayCommand]
    private async Task PrintFileAsync()
    {
        if (CanExportCandidate && PrintFileCallback is not null)
        {
            await PrintFileCallback();
        }
    }

    [RelayCommand]
    private async Task PrintAttestationAsync()
    {
        if (CanExportCandidate && PrintAttestationCallback is not null)
        {
            await PrintAttestationCallback();
        }
    }

    [RelayCommand]
    private async Task PrintContractAsync()
    {
        if (CanExportCandidate && PrintContractCallback is not null)
        {
            await PrintContractCallback();
        }
    }

    /// <summary>
    /// Reloads afterwards so amounts, PaymentStatus and the journey reflect whatever the payments
    /// screen left in the database.
    /// </summary>
    [RelayCommand]
    private async Task OpenPaymentsAsync()
    {
        if (CanOpenPayments && OpenPaymentsCallback is not null)
        {
            await OpenPaymentsCallback();
            await ReloadAsync();
        }
    }

    /// <summary>
    /// Runs only the host callback; it neither writes a log nor reloads, unlike the record methods
    /// below.
    /// </summary>
    [RelayCommand]
    private async Task CallCandidateAsync()
    {
        if (CanEditCandidate && CallCandidateCallback is not null)
        {
            await CallCandidateCallback();
        }
    }

    /// <summary>
    /// Silently ignored without edit permission. Saves a call log stamped with Algeria local time,
    /// the current phone and the detected operator, with ContactType left unset, then writes the
    /// audit entry after the save so it carries the log's Id, and rebuilds only the timeline
    /// because the student row is unchanged.
    /// </summary>
    public async Task RecordCallAsync(string result, string notes)
    {
        if (!CanEditCandidate)
        {
            return;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        var log = new CandidateCallLog
        {
            StudentId = Student.Id,
            CalledAt = AlgeriaBusinessTime.LocalNow,
            PhoneNumber = Student.Phone,
            Operator = PhoneOperator,
            Result = result.Trim(),
            Notes = notes.Trim()
        };
        db.CandidateCallLogs.Add(log);
        await db.SaveChangesAsync();
        await AuditLogService.RecordAsync(_dbContextFactory, "contact_call_recorded", "contact_records",
            Student.FullName, log.Id, log.Result);
        await LoadTimelineAsync();
    }

    /// <summary>
    /// Like RecordCallAsync, but the channel label is stored as both ContactType and Result; the
    /// timeline later reads ContactType back through StoredMessageChannel to style and count the
    /// entry as a message.
    /// </summary>
    public async Task RecordMessageAsync(string message, CandidateCommunicationChannel channel)
    {
        if (!CanEditCandidate)
        {
            return;
        }

        var channelLabel = CandidateCommunicationRoutePolicy.MessageRecordLabel(channel);
        await using var db = _dbContextFactory.CreateDbContext();
        var log = new CandidateCallLog
        {
            StudentId = Student.Id,
            CalledAt = AlgeriaBusinessTime.LocalNow,
            PhoneNumber = Student.Phone,
            Operator = PhoneOperator,
            ContactType = channelLabel,
            Result = channelLabel,
            Notes = message.Trim()
        };
        db.CandidateCallLogs.Add(log);
        await db.SaveChangesAsync();
        await AuditLogService.RecordAsync(_dbContextFactory, "contact_message_recorded", "contact_records",
            Student.FullName, log.Id, channelLabel);
        await LoadTimelineAsync();
    }

    /// <summary>
    /// Both scheduling commands reload afterwards so new lessons or exams appear in the timeline
    /// and move the journey.
    /// </summary>
    [RelayCommand]
    private async Task ScheduleLessonAsync()
    {
        if (CanEditCandidate && ScheduleLessonCallback is not null)
        {
            await ScheduleLessonCallback();
            await ReloadAsync();
        }
    }

    [RelayCommand]
    private async Task ScheduleExamAsync()
    {
        if (CanEditCandidate && ScheduleExamCallback is not null)
        {
            await ScheduleExamCallback();
            await ReloadAsync();
        }
    }

    /// <summary>
    /// The parameter has the form "Type|Result", for example "Creneau|Reussi", with parts trimmed.
    /// The type is checked ignoring case against the five exam types, the result must be exactly
    /// "Reussi" or "Echoue", and anything else returns without a message.
    /// </summary>
    [RelayCommand]
    private async Task RecordExamResultAsync(string? parameter)
    {
        // A missing permission and a save already in progress both report PermissionDenied.
        if (!CanRecordExamResult || IsRecordingExamResult)
        {
            ExamResultStatusMessage = Language["PermissionDenied"];
            return;
        }

        var values = (parameter ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (values.Length != 2
            || !new[] { "Code", "Creneau", "Circulation", "MotoVirage", "MotoCircuit8" }.Contains(values[0], StringComparer.OrdinalIgnoreCase)
            || values[1] is not ("Reussi" or "Echoue"))
        {
            return;
        }

        var examType = values[0];
        var result = values[1];
        var testLabel = examType == "Code" ? Language["CodeTest"] : ExamTypeCatalog.Label(Language, examType);
        var resultLabel = result == "Reussi" ? Language["SucceededStatus"] : Language["FailedStatus"];
        // Nothing is written unless the user confirms; a failing result gets a warning icon
        // instead of a question icon.
        if (PribeVoMessageBox.Show(
                string.Format(Language["QuickExamResultConfirm"], Student.FullName, testLabel, resultLabel),
                Language["QuickExamResult"],
                System.Windows.MessageBoxButton.YesNo,
                result == "Reussi" ? System.Windows.MessageBoxImage.Question : System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is set before the first await and cleared in finally, so a second invocation is
        // refused while saving and the guard reopens even after an error.
        IsRecordingExamResult = true;
        ExamResultStatusMessage = string.Empty;
        try
        {
            await using var db = _dbContextFactory.CreateDbContext();
            // The recorder runs inside an explicit transaction committed before the audit call;
            // that call receives the factory rather than this context, so an exception from it
            // reaches the catch after the result is already saved.
            await using var transaction = await db.Database.BeginTransactionAsync();
            var recorded = await CandidateExamResultRecorder.RecordAsync(
                db,
                Student.Id,
                examType,
                result,
                notes: "Quick result from candidate profile");
            await transaction.CommitAsync();
            // The detail records type, result and whether the recorder created a new exam or
            // corrected an existing one, for example "Code - Echoue - corrected".
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "exam_result_quick_recorded",
                "exams",
                recorded.StudentName,
                recorded.Exam.Id,
                $"{examType} - {result} - {(recorded.Created ? "created" : "corrected")}");

            ExamResultStatusMessage = string.Format(
                Language["QuickExamResultSaved"],
                testLabel,
                resultLabel);
            // The reload refreshes the student statuses and the journey before the host callback
            // runs.
            await ReloadAsync();
            if (ExamResultRecordedCallback is not null)
            {
                await ExamResultRecordedCallback();
            }
        }
        catch (Exception exception)
        {
            // The innermost exception message is kept in the status text and also shown in an
            // error dialog.
            ExamResultStatusMessage = exception.GetBaseException().Message;
            PribeVoMessageBox.Show(
                ExamResultStatusMessage,
                Language["QuickExamResult"],
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            IsRecordingExamResult = false;
        }
    }

    /// <summary>
    /// Yields localized names in a fixed order; its output feeds MissingDocuments and, through it,
    /// the missing-documents next-action hint.
    /// </summary>
    private IEnumerable<string> BuildMissingDocuments()
    {
        if (!Student.PhotosReceived) yield return Language["IdentityPhotos"];
        if (!Student.BirthCertificateReceived) yield return Language["BirthCertificate"];
        if (!Student.ResidenceCertificateReceived) yield return Language["ResidenceCertificate"];
        if (!Student.MedicalCertificateReceived) yield return Language["MedicalCertificate"];
        if (!Student.BloodTypeCardReceived) yield return Language["BloodTypeCard"];
    }

    /// <summary>
    /// Known lesson type codes are localized; unknown values are shown as stored.
    /// </summary>
    private string LocalizeLessonType(string value) => value switch
    {
        "Code" => Language["CodeLesson"],
        "Conduite" => Language["DrivingLesson"],
        "Examen blanc" => Language["MockExamLesson"],
        _ => value
    };

    /// <summary>
    /// Known payment purpose codes are localized; unknown values are shown as stored.
    /// </summary>
    private string LocalizePaymentPurpose(string value) => value switch
    {
        "Inscription" => Language["RegistrationPayment"],
        "Code" => Language["CodePayment"],
        "Conduite" => Language["DrivingPayment"],
        "Examen" => Language["ExamPayment"],
        "Dossier" => Language["FilePayment"],
        _ => value
    };
    /// <summary>
    /// Turns a document flag into 0 or 1 for summing.
    /// </summary>
    private static int Count(bool value) => value ? 1 : 0;

    /// <summary>
    /// Computes the age against the Algeria business day. Clamped at zero so
    /// a clock set behind the stored date cannot show a negative age.
    /// </summary>
    private static int CalculateAge(DateTime birthDate)
    {
        var today = AlgeriaBusinessTime.Today;
        var age = today.Year - birthDate.Year;
        // Subtracts a year when the birthday has not yet come this year: with a year difference of
        // 24 and a birthday later in the year than today, going back 24 years from today lands
        // before the birth date, so the age becomes 23.
        if (birthDate.Date > today.AddYears(-age)) age--;
        return Math.Max(0, age);
    }
}
