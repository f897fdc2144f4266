/*
 * Runs a timed, ten-question driving-theory practice test for a WPF view. It picks questions from
 * a bilingual pool, filtered by permit type and category; the pool is built in until LoadAsync
 * replaces it with active database rows. Questions are shown one at a time with shuffled answers,
 * and choices are stored in _answeredQuestions by question Id and original answer index. Scores,
 * progress dots and the wrong-answer review are all recomputed from that dictionary. A one-second
 * DispatcherTimer gives each question a one-minute countdown, and used time adds up into a total.
 * RefreshQuestions picks a new set, Restart and StartTest rerun the current set with the clock
 * running, and FinishExam stops the clock and reveals the answers.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class PracticeExamViewModel : ObservableObject
{
    /// <summary>
    /// Size of each test. RefreshQuestions pads the filtered list toward this count and takes at
    /// most this many, so a pool smaller than ten gives a shorter test.
    /// </summary>
    private const int ExamQuestionCount = 10;
    /// <summary>
    /// Length of the countdown for each question. AddCurrentQuestionElapsed also uses it as the
    /// most time one question can add to the total.
    /// </summary>
    private static readonly TimeSpan DurationPerQuestion = TimeSpan.FromMinutes(1);
    private readonly ILanguageService _language;
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Being a DispatcherTimer, its ticks run on the UI dispatcher thread, so OnTimerTick can set
    /// bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Maps a question Id to the original index of the chosen answer, or to -1 when the question
    /// timed out unanswered. Its entry count is AnsweredCount, and a key being present locks that
    /// question in exam mode.
    /// </summary>
    private readonly Dictionary<string, int> _answeredQuestions = [];
    /// <summary>
    /// One shared generator for question order, padding order, answer shuffling and the review
    /// reshuffle.
    /// </summary>
    private readonly Random _random = new();
    private DateTime _testStartedAt;
    private DateTime _questionStartedAt;
    /// <summary>
    /// Integer countdown behind TimeRemaining. It is allowed to reach -1, which is what OnTimerTick
    /// treats as a timeout.
    /// </summary>
    private int _remainingSeconds;
    /// <summary>
    /// Snapshot of _totalElapsed taken by FinishExam. TimeUsedText shows it, so it reads zero until
    /// a test finishes.
    /// </summary>
    private TimeSpan _finalElapsed = TimeSpan.Zero;
    /// <summary>
    /// Sum of the time used on each question left so far, added by AddCurrentQuestionElapsed.
    /// StartTimer resets it.
    /// </summary>
    private TimeSpan _totalElapsed = TimeSpan.Zero;
    /// <summary>
    /// Pool that tests are drawn from: the built-in list at first, then the stored rows once
    /// LoadAsync finds any. PersistSelectedAnswer also looks up correct answers here by Id.
    /// </summary>
    private List<PracticeQuestion> _allQuestions;
    /// <summary>
    /// Questions missed or timed out, as of the last BuildWrongAnswerReview. ReviewWrongAnswers
    /// builds a retry test from them and is enabled only while the list is non-empty.
    /// </summary>
    private List<PracticeQuestion> _lastWrongQuestions = [];

    /// <summary>
    /// The current test, in display order. It is replaced by a new collection rather than edited in
    /// place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PracticeQuestion> questions = [];

    /// <summary>
    /// Zero-based position in Questions. The attributes refresh the number, progress and question
    /// texts, and re-query the Previous and Next commands on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuestionNumberText), nameof(ProgressValue), nameof(ProgressText))]
    [NotifyPropertyChangedFor(nameof(CurrentQuestionText), nameof(CurrentCategoryLabel), nameof(CurrentExplanationText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand), nameof(NextCommand))]
    private int currentIndex;

    /// <summary>
    /// Question at CurrentIndex, kept in step by SetCurrentQuestion. It is null only when Questions
    /// is empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentQuestionText), nameof(CurrentCategoryLabel), nameof(CurrentExplanationText), nameof(CurrentSceneKey))]
    private PracticeQuestion? currentQuestion;

    /// <summary>
    /// Number of recorded answers that match their question's CorrectIndex. Timeouts (-1) never
    /// count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScoreText), nameof(AnsweredText))]
    private int correctAnswers;

    /// <summary>
    /// Equal to the number of entries in _answeredQuestions, so timed-out questions count as
    /// answered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScoreText), nameof(AnsweredText))]
    private int answeredCount;

    /// <summary>
    /// In exam mode, true once the current question has a recorded answer, which makes SelectAnswer
    /// and CheckAnswer ignore input. In study mode it stays true.
    /// </summary>
    [ObservableProperty]
    private bool isAnswerChecked;

    /// <summary>
    /// Set by FinishExam or by the last study-mode selection. It also stops the timer on its next
    /// tick and turns on the answer reveal in UpdateOptionState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinalResultTitle), nameof(FinalResultDetail), nameof(FinalResultIcon), nameof(FinalResultPassed))]
    private bool isExamFinished;

    /// <summary>
    /// Study mode shows right and wrong on every selection and lets the choice be changed, with no
    /// automatic advance.
    /// </summary>
    [ObservableProperty]
    private bool isStudyMode;

    /// <summary>
    /// Stays false until StartTest, Restart or ReviewWrongAnswers runs. While false,
    /// RefreshQuestions leaves the clock stopped and MoveToQuestion neither counts time nor resets
    /// the countdown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExamActive))]
    private bool hasStarted;

    /// <summary>
    /// Review rows for the questions in _lastWrongQuestions, in test order, with texts in the
    /// culture current when they were built.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWrongAnswers))]
    [NotifyCanExecuteChangedFor(nameof(ReviewWrongAnswersCommand))]
    private ObservableCollection<PracticeWrongAnswerItem> wrongAnswers = [];

    /// <summary>
    /// Category filter, where the value "all" means no filter. The change hook reloads the test
    /// without forcing a shuffle.
    /// </summary>
    [ObservableProperty]
    private ChoiceOption selectedCategory;

    /// <summary>
    /// Permit filter, where the value "all" means no filter. The change hook reloads the test with
    /// a shuffle.
    /// </summary>
    [ObservableProperty]
    private ChoiceOption selectedPermitType;

    /// <summary>
    /// The starting ten minutes never reaches the view, because the constructor's RefreshQuestions
    /// sets this to one minute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeRemainingText), nameof(TimeUsedText), nameof(IsTimeLow))]
    private TimeSpan timeRemaining = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Order matters here: the options, _allQuestions and _timer must all exist before
    /// RefreshQuestions runs, since it reads the selections and the pool and stops the timer.
    /// </summary>
    public PracticeExamViewModel(ILanguageService language, IAppDbContextFactory dbContextFactory)
    {
        _language = language;
        _dbContextFactory = dbContextFactory;
        PermitTypeOptions = BuildPermitTypeOptions();
        CategoryOptions =
        [
            new ChoiceOption("all", _language["AllCategories"]),
            new ChoiceOption("signs", _language["PracticeSigns"]),
            new ChoiceOption("priority", _language["PracticePriority"]),
            new ChoiceOption("safety", _language["PracticeSafety"]),
            new ChoiceOption("documents", _language["PracticeDocuments"]),
            new ChoiceOption("exam", _language["PracticeExamRules"])
        ];
        // These write the backing fields rather than the properties, so the generated change hooks
        // don't fire and reload the test before the timer exists.
        selectedPermitType = PermitTypeOptions[0];
        selectedCategory = CategoryOptions[0];
        // Built-in questions serve as the pool until LoadAsync finds stored ones.
        _allQuestions = CreateQuestions();
        CurrentOptions = [];
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += OnTimerTick;
        // Listens for culture changes so that options, labels and the review are rebuilt in the
        // new language.
        _language.PropertyChanged += OnLanguageChanged;
        // Builds the first test without starting the clock. The category is "all", so the set is
        // still shuffled.
        RefreshQuestions(false);
    }

    public ILanguageService Language => _language;
    public ObservableCollection<ChoiceOption> PermitTypeOptions { get; }
    public ObservableCollection<ChoiceOption> CategoryOptions { get; }
    public ObservableCollection<PracticeAnswerOption> CurrentOptions { get; }
    public ObservableCollection<QuestionDotViewModel> QuestionDots { get; } = [];

    /// <summary>
    /// Shows "0 / 0" with no questions. Otherwise it is one-based: index 2 of 10 gives "3 / 10".
    /// </summary>
    public string QuestionNumberText => Questions.Count == 0 ? "0 / 0" : $"{CurrentIndex + 1} / {Questions.Count}";
    /// <summary>
    /// Percentage through the test, counting the current question: index 2 of 10 gives (2+1)*100/10
    /// = 30.
    /// </summary>
    public double ProgressValue => Questions.Count == 0 ? 0 : (CurrentIndex + 1) * 100d / Questions.Count;
    /// <summary>
    /// The resource text is a format string filled with the one-based position and the test size.
    /// </summary>
    public string ProgressText => string.Format(_language["PracticeProgress"], CurrentIndex + 1, Questions.Count);
    public string CurrentQuestionText => CurrentQuestion?.Text(_language.CurrentCulture) ?? string.Empty;
    public string CurrentExplanationText => CurrentQuestion?.Explanation(_language.CurrentCulture) ?? string.Empty;
    public string CurrentCategoryLabel => CurrentQuestion is null ? string.Empty : CategoryLabel(CurrentQuestion.CategoryKey);
    public string CurrentVisualTitle => CurrentQuestion?.VisualTitle(_language.CurrentCulture) ?? string.Empty;
    /// <summary>
    /// Falls back to the GestureTap icon when there is no current question.
    /// </summary>
    public PackIconKind CurrentVisualKind => CurrentQuestion?.VisualKind ?? PackIconKind.GestureTap;
    /// <summary>
    /// The view's scene key is the question Id, which is empty when there is no question.
    /// </summary>
    public string CurrentSceneKey => CurrentQuestion?.Id ?? string.Empty;
    /// <summary>
    /// Correct over answered, e.g. 4 right out of 6 recorded gives "4/6". Timeouts count in the
    /// second number.
    /// </summary>
    public string ScoreText => $"{CorrectAnswers}/{AnsweredCount}";
    public string AnsweredText => $"{AnsweredCount}/{Questions.Count}";
    /// <summary>
    /// Passing means at least seven correct answers, a fixed count that does not depend on
    /// Questions.Count. For example, 7 of 10 passes and 6 of 10 fails.
    /// </summary>
    public bool FinalResultPassed => CorrectAnswers >= 7;
    public PackIconKind FinalResultIcon => FinalResultPassed ? PackIconKind.CheckCircle : PackIconKind.CloseCircle;
    public string FinalResultTitle => FinalResultPassed ? _language["PracticePassed"] : _language["PracticeFailed"];
    public string FinalResultDetail => string.Format(_language["PracticeFinalResult"], CorrectAnswers, Questions.Count);
    public bool HasWrongAnswers => WrongAnswers.Count > 0;
    /// <summary>
    /// Turns true in the last ten seconds of the current question's countdown.
    /// </summary>
    public bool IsTimeLow => TimeRemaining <= TimeSpan.FromSeconds(10);
    /// <summary>
    /// The colon is escaped because custom TimeSpan format strings need literal characters escaped;
    /// 45 seconds shows as "00:45".
    /// </summary>
    public string TimeRemainingText => TimeRemaining.ToString(@"mm\:ss");
    /// <summary>
    /// Reads _finalElapsed rather than the running total, so it shows 00:00 until FinishExam sets
    /// it.
    /// </summary>
    public string TimeUsedText => string.Format(_language["PracticeTimeUsed"], _finalElapsed.ToString(@"mm\:ss"));
    /// <summary>
    /// True between starting a test and its finishing.
    /// </summary>
    public bool IsExamActive => HasStarted && !IsExamFinished;

    /// <summary>
    /// Swaps the built-in pool for the active stored questions, ordered by Id, and builds a fresh
    /// shuffled test from them.
    /// </summary>
    public async Task LoadAsync()
    {
        // A short-lived context is created per load and disposed when the method returns.
        // AsNoTracking is used because the rows are only mapped, never saved.
        await using AppDbContext db = _dbContextFactory.CreateDbContext();
        List<PribeVo.Core.Models.DrivingQuestion> storedQuestions = await db.DrivingQuestions
            .AsNoTracking()
            .Where(question => question.IsActive)
            .OrderBy(question => question.Id)
            .ToListAsync();

        // With no active rows, the built-in pool and the current test are left as they are.
        if (storedQuestions.Count == 0)
        {
            return;
        }

        // Replacing the pool before RefreshQuestions matters, because RefreshQuestions and the
        // score lookup both read _allQuestions.
        _allQuestions = storedQuestions.Select(FromEntity).ToList();
        RefreshQuestions(shuffle: true);
    }

    /// <summary>
    /// Handles a click on an answer. In exam mode the choice is recorded and the test moves
    /// straight on. In study mode it is recorded and its correctness is revealed in place.
    /// </summary>
    [RelayCommand]
    private void SelectAnswer(PracticeAnswerOption option)
    {
        // Exam mode locks a question once it is recorded. Study mode always has IsAnswerChecked
        // true yet still allows changing the answer, so both flags are tested.
        if (IsAnswerChecked && !IsStudyMode)
        {
            return;
        }

        // Options are matched by original answer Index, not display position, so exactly one
        // option ends up selected.
        foreach (PracticeAnswerOption candidate in CurrentOptions)
        {
            candidate.IsSelected = candidate.Index == option.Index;
        }

        // CanGoNext depends on there being a selection, so the Next button's state is refreshed
        // here.
        NextCommand.NotifyCanExecuteChanged();
        if (IsStudyMode)
        {
            // A study-mode selection overwrites any earlier answer for this question and then
            // reveals right and wrong.
            IsAnswerChecked = true;
            PersistSelectedAnswer();
            UpdateOptionState();
            // On the last question, study mode ends the test by setting IsExamFinished directly
            // instead of calling FinishExam. The timer then stops on its next tick, and
            // _finalElapsed is not updated.
            if (CurrentIndex == Questions.Count - 1)
            {
                BuildWrongAnswerReview();
                IsExamFinished = true;
            }
            return;
        }

        // Exam mode records the choice and advances, adding the time used. On the last question it
        // finishes the test instead.
        PersistSelectedAnswer();
        if (CurrentIndex == Questions.Count - 1)
        {
            FinishExam();
        }
        else
        {
            MoveToQuestion(CurrentIndex + 1);
        }
    }

    [RelayCommand]
    private void CheckAnswer()
    {
        // Needs a current question, a selection, and a question not yet checked. In study mode
        // IsAnswerChecked is always true, so this does nothing there.
        PracticeAnswerOption? selected = CurrentOptions.FirstOrDefault(option => option.IsSelected);
        if (CurrentQuestion is null || selected is null || IsAnswerChecked)
        {
            return;
        }

        PersistSelectedAnswer();
        if (CurrentIndex == Questions.Count - 1)
        {
            FinishExam();
            return;
        }

        MoveToQuestion(CurrentIndex + 1);
    }

    [RelayCommand]
    private void FinishReview()
    {
        FinishExam();
    }

    /// <summary>
    /// CanGoPrevious always reports false, so the bound control stays disabled. The move passes
    /// countElapsed false, so no time would be added.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous()
    {
        MoveToQuestion(CurrentIndex - 1, false);
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        // Records the current selection only if this question has no entry yet, so an earlier
        // answer or a -1 timeout is not overwritten.
        PracticeAnswerOption? selected = CurrentOptions.FirstOrDefault(option => option.IsSelected);
        if (CurrentQuestion is not null && selected is not null && !_answeredQuestions.ContainsKey(CurrentQuestion.Id))
        {
            PersistSelectedAnswer();
        }

        // Without an entry for the current question there is nothing to advance from. A null
        // question maps to the empty key and also stops here.
        if (!_answeredQuestions.ContainsKey(CurrentQuestion?.Id ?? string.Empty))
        {
            return;
        }

        if (CurrentIndex == Questions.Count - 1)
        {
            FinishExam();
        }
        else
        {
            MoveToQuestion(CurrentIndex + 1);
        }
    }

    /// <summary>
    /// Reruns the current Questions from the first question with a fresh clock. It does not pick
    /// new questions; NewTest does that.
    /// </summary>
    [RelayCommand]
    private void Restart()
    {
        HasStarted = true;
        _answeredQuestions.Clear();
        AnsweredCount = 0;
        CorrectAnswers = 0;
        CurrentIndex = 0;
        IsExamFinished = false;
        WrongAnswers.Clear();
        // If the test is the last wrong-answer set in the same order, that list is emptied. A
        // finished retry then rebuilds it only from what was missed again.
        if (Questions.SequenceEqual(_lastWrongQuestions))
        {
            _lastWrongQuestions = [];
        }
        // The dots are rebuilt, and HasWrongAnswers is raised by hand because clearing the
        // collection does not fire the property's change notice.
        RebuildQuestionDots();
        OnPropertyChanged(nameof(HasWrongAnswers));
        SetCurrentQuestion();
        // StartTimer resets the one-minute countdown and the total, and restarts the ticks.
        StartTimer();
    }

    [RelayCommand]
    private void NewTest()
    {
        // New set of questions with a forced shuffle. The clock restarts only if a test was
        // already started.
        RefreshQuestions(shuffle: true);
    }

    [RelayCommand(CanExecute = nameof(CanReviewWrongAnswers))]
    private void ReviewWrongAnswers()
    {
        // The review set is copied into a new collection. That way the later clear of
        // _lastWrongQuestions in BuildWrongAnswerReview does not empty the test being taken.
        if (_lastWrongQuestions.Count == 0)
        {
            return;
        }

        Questions = new ObservableCollection<PracticeQuestion>(_lastWrongQuestions.OrderBy(_ => _random.Next()));
        // Restart sets HasStarted as well, so this assignment only sets it earlier.
        HasStarted = true;
        Restart();
    }

    [RelayCommand]
    private void StartTest()
    {
        HasStarted = true;
        Restart();
    }

    /// <summary>
    /// Always false: backward navigation is disabled.
    /// </summary>
    private bool CanGoPrevious() => false;
    /// <summary>
    /// Next is enabled as soon as any option is selected.
    /// </summary>
    private bool CanGoNext() => CurrentOptions.Any(option => option.IsSelected);
    private bool CanReviewWrongAnswers() => _lastWrongQuestions.Count > 0;

    /// <summary>
    /// Starts a test's clock: it resets both elapsed totals and gives the current question a full
    /// minute. Stopping the timer before starting it restarts the one-second interval from now.
    /// </summary>
    private void StartTimer()
    {
        _testStartedAt = DateTime.Now;
        _totalElapsed = TimeSpan.Zero;
        _finalElapsed = TimeSpan.Zero;
        ResetQuestionTimer();
        _timer.Stop();
        _timer.Start();
        // TimeUsedText is raised because _finalElapsed was just zeroed and no bound property
        // changed with it.
        OnPropertyChanged(nameof(TimeUsedText));
    }

    /// <summary>
    /// Each tick takes one second off the countdown. From 60 it reaches 0 on the 60th tick, showing
    /// 00:00. The 61st tick drops it to -1 and triggers the timeout.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        // The timer stops itself once the test is finished or not started. This is also how it
        // stops after a study-mode finish.
        if (IsExamFinished || !HasStarted)
        {
            _timer.Stop();
            return;
        }

        _remainingSeconds--;
        if (_remainingSeconds < 0)
        {
            // TimeRemaining is pinned at zero, so AddCurrentQuestionElapsed counts the full minute
            // for the timed-out question.
            TimeRemaining = TimeSpan.Zero;
            HandleQuestionTimeout();
            return;
        }

        TimeRemaining = TimeSpan.FromSeconds(_remainingSeconds);
    }

    /// <summary>
    /// Records a timeout as -1 only if the question has no answer yet. Such a question counts as
    /// answered but never correct, and the review lists it as unanswered. Then the test moves on,
    /// or finishes on the last question.
    /// </summary>
    private void HandleQuestionTimeout()
    {
        if (CurrentQuestion is not null && !_answeredQuestions.ContainsKey(CurrentQuestion.Id))
        {
            _answeredQuestions[CurrentQuestion.Id] = -1;
            // CorrectAnswers is not recomputed, because a -1 entry can never add to it.
            AnsweredCount = _answeredQuestions.Count;
            UpdateQuestionDots();
        }

        if (CurrentIndex >= Questions.Count - 1)
        {
            FinishExam();
            return;
        }

        MoveToQuestion(CurrentIndex + 1);
    }

    /// <summary>
    /// Ends a test once. A repeated call returns early, so time and the review are not counted
    /// twice.
    /// </summary>
    private void FinishExam()
    {
        if (IsExamFinished)
        {
            return;
        }

        _timer.Stop();
        if (HasStarted)
        {
            // Time used on the question being left is added before the total is frozen into
            // _finalElapsed.
            AddCurrentQuestionElapsed();
        }
        _finalElapsed = _totalElapsed;
        if (_finalElapsed < TimeSpan.Zero)
        {
            _finalElapsed = TimeSpan.Zero;
        }
        // The review is built before IsExamFinished changes, so the final result is ready by the
        // time the view switches to it.
        BuildWrongAnswerReview();
        IsExamFinished = true;
        // This must run after IsExamFinished becomes true, since that flag is what lets
        // UpdateOptionState reveal the correct and wrong options.
        UpdateOptionState();
        System.Media.SystemSounds.Asterisk.Play();
        OnPropertyChanged(nameof(TimeUsedText));
    }

    /// <summary>
    /// Picks up to ten questions for the current permit and category filters and resets all answer,
    /// score, review and dot state. It restarts the clock only when a test is already started.
    /// </summary>
    private void RefreshQuestions(bool shuffle)
    {
        // A null selection is treated as "all".
        string selectedKey = SelectedCategory?.Value ?? "all";
        string selectedPermit = SelectedPermitType?.Value ?? "all";
        List<PracticeQuestion> levelQuestions = selectedPermit == "all"
            ? _allQuestions
            : _allQuestions.Where(question => question.AppliesToPermit(selectedPermit)).ToList();
        List<PracticeQuestion> filtered = selectedKey == "all"
            ? levelQuestions
            : levelQuestions.Where(question => question.CategoryKey == selectedKey).ToList();
        // Shuffles when asked to, and always for "all". A single category changed without a
        // shuffle keeps pool order: stored Id order, or built-in order.
        if (shuffle || selectedKey == "all")
        {
            filtered = filtered.OrderBy(_ => _random.Next()).ToList();
        }

        // Short lists are padded with the permit's other questions, shuffled, then with any
        // remaining questions of other permits, shuffled. For example, 3 category matches out of 8
        // permit questions gets 5 from the permit and 2 from the rest.
        if (filtered.Count < ExamQuestionCount)
        {
            List<PracticeQuestion> extraLevelQuestions = selectedPermit == "all"
                ? _allQuestions
                : _allQuestions.Where(question => question.AppliesToPermit(selectedPermit)).ToList();
            // ToList runs before the assignment, so the Id checks in the lambdas compare against
            // the list before padding.
            filtered = filtered
                .Concat(extraLevelQuestions.Where(question => filtered.All(existing => existing.Id != question.Id)).OrderBy(_ => _random.Next()))
                .Concat(_allQuestions.Where(question => filtered.All(existing => existing.Id != question.Id) && extraLevelQuestions.All(existing => existing.Id != question.Id)).OrderBy(_ => _random.Next()))
                .ToList();
        }

        // Take keeps the first ten, so the category matches always come before any padding.
        Questions = new ObservableCollection<PracticeQuestion>(filtered.Take(ExamQuestionCount));
        _answeredQuestions.Clear();
        AnsweredCount = 0;
        CorrectAnswers = 0;
        CurrentIndex = 0;
        IsExamFinished = false;
        WrongAnswers.Clear();
        RebuildQuestionDots();
        OnPropertyChanged(nameof(HasWrongAnswers));
        // The clock is stopped while state is reset. TimeRemaining is shown as a full minute, but
        // _remainingSeconds is only reloaded if StartTimer runs below.
        _timer.Stop();
        SetCurrentQuestion();
        TimeRemaining = DurationPerQuestion;
        OnPropertyChanged(nameof(TimeUsedText));
        if (HasStarted)
        {
            StartTimer();
        }
    }

    /// <summary>
    /// Loads the question at CurrentIndex and its options. It raises the derived texts by hand
    /// because CurrentIndex or CurrentQuestion may keep the same value, and the two visual
    /// properties are in no attribute list.
    /// </summary>
    private void SetCurrentQuestion()
    {
        // Clamping keeps the index within Questions, and an empty test gives a null question.
        CurrentQuestion = Questions.Count == 0 ? null : Questions[Math.Clamp(CurrentIndex, 0, Questions.Count - 1)];
        // In exam mode, a question that already has an entry, including a timeout, comes back
        // locked.
        IsAnswerChecked = IsStudyMode || (CurrentQuestion is not null && _answeredQuestions.ContainsKey(CurrentQuestion.Id));
        RebuildOptions();
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(QuestionNumberText));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(CurrentQuestionText));
        OnPropertyChanged(nameof(CurrentCategoryLabel));
        OnPropertyChanged(nameof(CurrentExplanationText));
        OnPropertyChanged(nameof(CurrentVisualTitle));
        OnPropertyChanged(nameof(CurrentVisualKind));
    }

    /// <summary>
    /// Moves to another question. When countElapsed is true and a test is running, the time used on
    /// the question being left is added first, and the new question gets a fresh minute.
    /// </summary>
    private void MoveToQuestion(int index, bool countElapsed = true)
    {
        if (Questions.Count == 0)
        {
            return;
        }

        if (HasStarted && !IsExamFinished && countElapsed)
        {
            AddCurrentQuestionElapsed();
        }

        // Out-of-range targets are clamped, e.g. -1 gives 0.
        CurrentIndex = Math.Clamp(index, 0, Questions.Count - 1);
        SetCurrentQuestion();
        if (HasStarted && !IsExamFinished)
        {
            ResetQuestionTimer();
        }
    }

    /// <summary>
    /// Restarts the one-minute countdown and refreshes the dots for the new current question.
    /// </summary>
    private void ResetQuestionTimer()
    {
        _questionStartedAt = DateTime.Now;
        SetQuestionTimerToFullMinute();
        UpdateQuestionDots();
    }

    /// <summary>
    /// Time used is taken from the countdown: with 00:45 left, 60s - 45s = 15s is added. A timeout
    /// at zero adds the full 60 seconds. The result is kept within zero to one minute.
    /// </summary>
    private void AddCurrentQuestionElapsed()
    {
        TimeSpan elapsed = DurationPerQuestion - TimeRemaining;
        if (elapsed < TimeSpan.Zero)
        {
            return;
        }
        if (elapsed > DurationPerQuestion)
        {
            elapsed = DurationPerQuestion;
        }

        _totalElapsed += elapsed;
    }

    /// <summary>
    /// Keeps the integer countdown and the displayed TimeSpan in step, both at 60 seconds.
    /// </summary>
    private void SetQuestionTimerToFullMinute()
    {
        _remainingSeconds = (int)DurationPerQuestion.TotalSeconds;
        TimeRemaining = TimeSpan.FromSeconds(_remainingSeconds);
    }

    /// <summary>
    /// Rebuilds the answer options for the current question in the current culture. The order is
    /// shuffled again on each rebuild, including on a language change. A recorded answer is
    /// preselected by its original index.
    /// </summary>
    private void RebuildOptions()
    {
        CurrentOptions.Clear();
        if (CurrentQuestion is null)
        {
            return;
        }

        // No entry gives -1, as does a timeout, so no option starts selected.
        int selectedIndex = _answeredQuestions.TryGetValue(CurrentQuestion.Id, out int value) ? value : -1;
        IReadOnlyList<PracticeShuffledAnswer> shuffledAnswers = CurrentQuestion.GetShuffledAnswers(_random);
        for (int displayIndex = 0; displayIndex < shuffledAnswers.Count; displayIndex++)
        {
            PracticeShuffledAnswer option = shuffledAnswers[displayIndex];
            // Each option keeps its original answer index for scoring and gets a one-based display
            // number, e.g. the third shown option is numbered 3.
            CurrentOptions.Add(new PracticeAnswerOption(
                option.OriginalIndex,
                displayIndex + 1,
                option.Answer.Text(_language.CurrentCulture),
                option.OriginalIndex == selectedIndex,
                false,
                false));
        }
        // UpdateOptionState sets the reveal flags from the mode and the finished state.
        UpdateOptionState();
    }

    /// <summary>
    /// Shows the correct option, and the selected option when it is wrong, only in study mode or
    /// after the test ends. Otherwise both flags are cleared.
    /// </summary>
    private void UpdateOptionState()
    {
        if (CurrentQuestion is null)
        {
            return;
        }

        foreach (PracticeAnswerOption option in CurrentOptions)
        {
            option.IsCorrectShown = (IsStudyMode || IsExamFinished) && option.Index == CurrentQuestion.CorrectIndex;
            option.IsWrongShown = (IsStudyMode || IsExamFinished) && option.IsSelected && option.Index != CurrentQuestion.CorrectIndex;
        }
    }

    /// <summary>
    /// Rebuilds _lastWrongQuestions and the review rows from the current test. A question is listed
    /// if it was answered wrongly or timed out. Questions never reached have no entry and are left
    /// out.
    /// </summary>
    private void BuildWrongAnswerReview()
    {
        WrongAnswers.Clear();
        _lastWrongQuestions.Clear();
        foreach (PracticeQuestion question in Questions)
        {
            if (!_answeredQuestions.TryGetValue(question.Id, out int selected) || selected == question.CorrectIndex)
            {
                continue;
            }

            _lastWrongQuestions.Add(question);
            // A -1 timeout cannot index Answers, so it shows the "no answer" resource text
            // instead.
            string selectedText = selected >= 0
                ? question.Answers[selected].Text(_language.CurrentCulture)
                : _language["PracticeNoAnswer"];
            WrongAnswers.Add(new PracticeWrongAnswerItem(
                question.Text(_language.CurrentCulture),
                selectedText,
                question.Answers[question.CorrectIndex].Text(_language.CurrentCulture),
                question.Explanation(_language.CurrentCulture),
                question.VisualKind));
        }
        // HasWrongAnswers and the review command are re-raised because the collection was changed
        // in place.
        OnPropertyChanged(nameof(HasWrongAnswers));
        ReviewWrongAnswersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Records the selected option's original index for the current question, overwriting any
    /// earlier entry. It then recomputes both counts from the whole dictionary.
    /// </summary>
    private void PersistSelectedAnswer()
    {
        PracticeAnswerOption? selected = CurrentOptions.FirstOrDefault(option => option.IsSelected);
        if (CurrentQuestion is null || selected is null)
        {
            return;
        }

        _answeredQuestions[CurrentQuestion.Id] = selected.Index;
        AnsweredCount = _answeredQuestions.Count;
        // Each answered Id must exist in _allQuestions, since First throws when nothing matches.
        // This holds because tests are drawn from that pool, and RefreshQuestions clears answers
        // after LoadAsync swaps it.
        CorrectAnswers = _answeredQuestions.Count(pair =>
        {
            if (pair.Value < 0)
            {
                return false;
            }
            PracticeQuestion question = _allQuestions.First(candidate => candidate.Id == pair.Key);
            return question.CorrectIndex == pair.Value;
        });
        UpdateQuestionDots();
        // The final-result properties depend on CorrectAnswers, but its attribute only lists
        // ScoreText and AnsweredText, so they are raised here.
        OnPropertyChanged(nameof(FinalResultTitle));
        OnPropertyChanged(nameof(FinalResultDetail));
        OnPropertyChanged(nameof(FinalResultIcon));
        OnPropertyChanged(nameof(FinalResultPassed));
        NextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Creates one dot per question, numbered from 1, then sets their flags.
    /// </summary>
    private void RebuildQuestionDots()
    {
        QuestionDots.Clear();
        for (int index = 0; index < Questions.Count; index++)
        {
            QuestionDots.Add(new QuestionDotViewModel(index + 1));
        }
        UpdateQuestionDots();
    }

    private void UpdateQuestionDots()
    {
        for (int index = 0; index < QuestionDots.Count; index++)
        {
            PracticeQuestion? question = index < Questions.Count ? Questions[index] : null;
            // No dot is marked current after the test ends. Dots are marked answered for timeouts
            // as well as chosen answers.
            QuestionDots[index].IsCurrent = index == CurrentIndex && !IsExamFinished;
            QuestionDots[index].IsAnswered = question is not null && _answeredQuestions.ContainsKey(question.Id);
        }
    }

    /// <summary>
    /// Reacts only to CurrentCulture changes. It rebuilds both option lists and reselects the same
    /// values, then re-renders the options, the review and the texts in the new language.
    /// </summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ILanguageService.CurrentCulture))
        {
            return;
        }

        // Rebuild permit descriptions with translated "vehicle" / "motorcycle" word.
        CategoryOptions.Clear();
        // The categories are added back in the same order as in the constructor.
        PermitTypeOptions.Clear();
        foreach (ChoiceOption option in BuildPermitTypeOptions())
        {
            PermitTypeOptions.Add(option);
        }
        CategoryOptions.Add(new ChoiceOption("all", _language["AllCategories"]));
        CategoryOptions.Add(new ChoiceOption("signs", _language["PracticeSigns"]));
        CategoryOptions.Add(new ChoiceOption("priority", _language["PracticePriority"]));
        CategoryOptions.Add(new ChoiceOption("safety", _language["PracticeSafety"]));
        CategoryOptions.Add(new ChoiceOption("documents", _language["PracticeDocuments"]));
        CategoryOptions.Add(new ChoiceOption("exam", _language["PracticeExamRules"]));
        // The selection is looked up by value in the new list, falling back to "all" when it is
        // null. Assigning goes through the generated setter, so if the new instance compares
        // unequal the change hook reloads the test.
        SelectedPermitType = PermitTypeOptions.First(option => option.Value == (SelectedPermitType?.Value ?? "all"));
        SelectedCategory = CategoryOptions.First(option => option.Value == (SelectedCategory?.Value ?? "all"));
        // Options and review rows hold text rather than keys, so they are rebuilt to pick up the
        // new language.
        RebuildOptions();
        BuildWrongAnswerReview();
        OnPropertyChanged(nameof(CurrentQuestionText));
        OnPropertyChanged(nameof(CurrentCategoryLabel));
        OnPropertyChanged(nameof(CurrentExplanationText));
        OnPropertyChanged(nameof(CurrentVisualTitle));
        OnPropertyChanged(nameof(CurrentVisualKind));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(FinalResultTitle));
        OnPropertyChanged(nameof(FinalResultDetail));
    }

    /// <summary>
    /// The first entry is "all", which the constructor picks as the default. Only the A, A1 and B
    /// labels carry translated text.
    /// </summary>
    private ObservableCollection<ChoiceOption> BuildPermitTypeOptions() =>
    [
        new("all", _language["AllPermitTypes"]),
        new("A", $"A - {_language["MotorcycleCategory"]}"),
        new("A1", $"A1 - {_language["MotorcycleCategory"]}"),
        new("B", $"B - {_language["VehicleCategory"]}"),
        new("BE", "B(E)"),
        new("C", "C"),
        new("CE", "C(E)"),
        new("C1", "C1"),
        new("C1E", "C1(E)"),
        new("D", "D"),
        new("DE", "D(E)"),
        new("F", "F")
    ];

    /// <summary>
    /// Any unknown category key gets the "all categories" label.
    /// </summary>
    private string CategoryLabel(string key) => key switch
    {
        "signs" => _language["PracticeSigns"],
        "priority" => _language["PracticePriority"],
        "safety" => _language["PracticeSafety"],
        "documents" => _language["PracticeDocuments"],
        "exam" => _language["PracticeExamRules"],
        _ => _language["AllCategories"]
    };

    /// <summary>
    /// Built-in pool of fifteen French/Arabic questions, each with three answers and a zero-based
    /// correct index. The argument order matches FromEntity: Id, category, permits, icon, titles,
    /// question texts, answers, correct index, explanations.
    /// </summary>
    private static List<PracticeQuestion> CreateQuestions() =>
    [
        new PracticeQuestion(
            "q01", "signs", ["all"], PackIconKind.Octagon,
            "Signal STOP", "علامة قف",
            "Que doit faire le conducteur devant un panneau STOP ?",
            "ماذا يجب على السائق أن يفعل عند علامة قف؟",
            [
                new PracticeAnswer("Ralentir seulement si la route est libre.", "يخفف السرعة فقط إذا كان الطريق فارغا."),
                new PracticeAnswer("S'arreter completement, verifier la priorite puis repartir.", "يتوقف تماما، يتحقق من الأولوية ثم ينطلق."),
                new PracticeAnswer("Klaxonner et continuer.", "يستعمل المنبه ويواصل السير.")
            ],
            1,
            "Le STOP impose un arret complet avant de laisser passer les usagers prioritaires.",
            "علامة قف تفرض التوقف التام ثم ترك الأولوية لمستعملي الطريق."),
        new PracticeQuestion(
            "q02", "priority", ["all"], PackIconKind.RoadVariant,
            "Carrefour sans panneaux", "مفترق بدون لوحات",
            "A un carrefour sans feux ni panneaux, quelle regle applique-t-on en general ?",
            "في مفترق بدون إشارات ضوئية أو لوحات، ما هي القاعدة العامة؟",
            [
                new PracticeAnswer("La priorite a droite.", "الأولوية لليمين."),
                new PracticeAnswer("La priorite au vehicule le plus rapide.", "الأولوية للمركبة الأسرع."),
                new PracticeAnswer("La priorite au vehicule le plus lourd.", "الأولوية للمركبة الأثقل.")
            ],
            0,
            "Sans signalisation particuliere, le conducteur cede generalement le passage au vehicule venant de droite.",
            "عند غياب الإشارات الخاصة، تكون الأولوية عادة للمركبة القادمة من اليمين."),
        new PracticeQuestion(
            "q03", "safety", ["all"], PackIconKind.CarBrakeAlert,
            "Distance de securite", "مسافة الأمان",
            "Pourquoi garder une distance de securite avec le vehicule qui precede ?",
            "لماذا يجب ترك مسافة أمان مع المركبة الأمامية؟",
            [
                new PracticeAnswer("Pour pouvoir freiner en cas d'imprevu.", "للتمكن من الفرملة عند حدوث طارئ."),
                new PracticeAnswer("Pour economiser le carburant seulement.", "لاقتصاد الوقود فقط."),
                new PracticeAnswer("Pour depasser plus facilement.", "للتجاوز بسهولة أكبر.")
            ],
            0,
            "La distance de securite donne le temps de reaction et de freinage necessaire.",
            "مسافة الأمان تمنح وقت رد الفعل والفرملة اللازمين."),
        new PracticeQuestion(
            "q04", "documents", ["all"], PackIconKind.CardAccountDetails,
            "Documents d'examen", "وثائق الامتحان",
            "Quels documents le candidat doit-il garder disponibles le jour de l'examen ?",
            "ما هي الوثائق التي يجب أن تكون متوفرة يوم الامتحان؟",
            [
                new PracticeAnswer("Une piece d'identite et la convocation.", "وثيقة هوية والاستدعاء."),
                new PracticeAnswer("Seulement une photo d'identite.", "صورة شمسية فقط."),
                new PracticeAnswer("Le carnet d'entretien du vehicule personnel.", "دفتر صيانة المركبة الشخصية.")
            ],
            0,
            "L'identite du candidat et son droit de passer l'epreuve doivent etre verifies.",
            "يجب التحقق من هوية المترشح وحقه في اجتياز الامتحان."),
        new PracticeQuestion(
            "q05", "exam", ["B", "BE", "C", "CE", "C1", "C1E", "D", "DE", "F"], PackIconKind.CarCog,
            "Avant le depart", "قبل الانطلاق",
            "Pendant l'examen pratique, que doit faire le candidat avant de demarrer ?",
            "أثناء الامتحان التطبيقي، ماذا يفعل المترشح قبل الانطلاق؟",
            [
                new PracticeAnswer("Regler le siege, les retros, mettre la ceinture et verifier l'environnement.", "يضبط المقعد والمرايا، يضع الحزام ويتحقق من المحيط."),
                new PracticeAnswer("Demarrer rapidement pour gagner du temps.", "ينطلق بسرعة لربح الوقت."),
                new PracticeAnswer("Laisser les retros comme ils sont.", "يترك المرايا كما هي.")
            ],
            0,
            "Les controles de securite avant depart montrent que le candidat maitrise les bases de conduite.",
            "مراقبات السلامة قبل الانطلاق تبين أن المترشح يتحكم في أساسيات السياقة."),
        new PracticeQuestion(
            "q06", "signs", ["all"], PackIconKind.Alert,
            "Panneau danger", "لوحة خطر",
            "Un panneau triangulaire a bord rouge signale generalement :",
            "لوحة مثلثة بإطار أحمر تدل غالبا على:",
            [
                new PracticeAnswer("Un danger.", "خطر."),
                new PracticeAnswer("Une obligation.", "إجبار."),
                new PracticeAnswer("Une indication touristique.", "إشارة سياحية.")
            ],
            0,
            "La forme triangulaire bordee de rouge annonce un danger a anticiper.",
            "الشكل المثلث بإطار أحمر ينبه إلى خطر يجب توقعه."),
        new PracticeQuestion(
            "q07", "priority", ["all"], PackIconKind.AlertDecagramOutline,
            "Agent de circulation", "عون المرور",
            "Si un agent regle la circulation, ses indications passent avant :",
            "إذا كان عون ينظم حركة المرور، فإن تعليماته تكون قبل:",
            [
                new PracticeAnswer("Les feux et les panneaux.", "الأضواء واللوحات."),
                new PracticeAnswer("La couleur du vehicule.", "لون المركبة."),
                new PracticeAnswer("Le choix du conducteur.", "اختيار السائق.")
            ],
            0,
            "Les ordres de l'agent priment sur les autres indications presentes sur la route.",
            "تعليمات العون لها الأولوية على باقي الإشارات الموجودة في الطريق."),
        new PracticeQuestion(
            "q08", "safety", ["all"], PackIconKind.WeatherRainy,
            "Conduite sous la pluie", "السياقة تحت المطر",
            "Par temps de pluie, le conducteur doit surtout :",
            "عند المطر، يجب على السائق خاصة أن:",
            [
                new PracticeAnswer("Augmenter la vitesse pour eviter les flaques.", "يزيد السرعة لتجنب البرك."),
                new PracticeAnswer("Reduire la vitesse et augmenter la distance de securite.", "يخفض السرعة ويزيد مسافة الأمان."),
                new PracticeAnswer("Rouler sans feux.", "يسير بدون أضواء.")
            ],
            1,
            "La pluie augmente la distance de freinage et reduit la visibilite.",
            "المطر يزيد مسافة الفرملة ويقلل الرؤية."),
        new PracticeQuestion(
            "q09", "documents", ["all"], PackIconKind.MedicalBag,
            "Certificat medical", "الشهادة الطبية",
            "Dans le dossier candidat, le certificat medical sert principalement a prouver :",
            "في ملف المترشح، الشهادة الطبية تثبت أساسا:",
            [
                new PracticeAnswer("L'aptitude a la conduite.", "القدرة الصحية على السياقة."),
                new PracticeAnswer("Le paiement des lecons.", "دفع الدروس."),
                new PracticeAnswer("La marque du vehicule.", "علامة المركبة.")
            ],
            0,
            "Le certificat medical confirme l'aptitude physique du candidat a conduire.",
            "الشهادة الطبية تؤكد اللياقة البدنية للمترشح للسياقة."),
        new PracticeQuestion(
            "q10", "exam", ["A", "A1"], PackIconKind.MotorbikeElectric,
            "Epreuve moto", "اختبار الدراجة",
            "Pour une moto, l'examen pratique peut evaluer :",
            "بالنسبة للدراجة النارية، يمكن للامتحان التطبيقي أن يقيم:",
            [
                new PracticeAnswer("Le virage et le circuit en 8.", "المنعرج ومسار 8."),
                new PracticeAnswer("Le creneau avec remorque.", "ركن المقطورة."),
                new PracticeAnswer("La capacite a transporter des marchandises.", "القدرة على نقل البضائع.")
            ],
            0,
            "La moto demande une evaluation de l'equilibre, du controle lent et de la trajectoire.",
            "الدراجة تتطلب تقييم التوازن والتحكم البطيء والمسار."),
        new PracticeQuestion(
            "q11", "exam", ["B", "BE"], PackIconKind.CarSide,
            "Epreuve voiture", "اختبار السيارة",
            "Pour une voiture de categorie B, les epreuves pratiques peuvent porter sur :",
            "بالنسبة لمركبة صنف ب، يمكن أن تشمل الاختبارات التطبيقية:",
            [
                new PracticeAnswer("Creneau et circulation.", "ركن المركبة والسياقة في الطريق."),
                new PracticeAnswer("Virage moto uniquement.", "منعرج الدراجة فقط."),
                new PracticeAnswer("Chargement de marchandises.", "تحميل البضائع.")
            ],
            0,
            "La categorie B evalue les manoeuvres de base et le comportement en circulation.",
            "الصنف ب يقيم المناورات الأساسية والسلوك في حركة المرور."),
        new PracticeQuestion(
            "q12", "safety", ["all"], PackIconKind.CarArrowRight,
            "Depassement", "التجاوز",
            "Avant un depassement, le conducteur doit verifier :",
            "قبل التجاوز، يجب على السائق أن يتحقق من:",
            [
                new PracticeAnswer("Les retros, l'angle mort, la signalisation et la distance disponible.", "المرايا، النقطة العمياء، الإشارات والمسافة المتاحة."),
                new PracticeAnswer("Uniquement la puissance du moteur.", "قوة المحرك فقط."),
                new PracticeAnswer("Seulement si le passager est d'accord.", "موافقة الراكب فقط.")
            ],
            0,
            "Un depassement se prepare avec observation, signalisation et marge suffisante.",
            "التجاوز يحتاج ملاحظة، إشارة، وهامش أمان كاف."),
        new PracticeQuestion(
            "q13", "signs", ["all"], PackIconKind.ArrowRightBoldCircle,
            "Panneau d'obligation", "لوحة إجبار",
            "Un panneau rond a fond bleu indique souvent :",
            "لوحة دائرية بخلفية زرقاء تدل غالبا على:",
            [
                new PracticeAnswer("Une obligation.", "إجبار."),
                new PracticeAnswer("Une interdiction.", "منع."),
                new PracticeAnswer("La fin d'une route.", "نهاية طريق.")
            ],
            0,
            "Les panneaux ronds bleus indiquent generalement une obligation ou direction imposee.",
            "اللوحات الدائرية الزرقاء تدل غالبا على إجبار أو اتجاه مفروض."),
        new PracticeQuestion(
            "q14", "priority", ["all"], PackIconKind.Walk,
            "Passage pieton", "ممر الراجلين",
            "Devant un passage pieton occupe, le conducteur doit :",
            "أمام ممر راجلين مستعمل، يجب على السائق أن:",
            [
                new PracticeAnswer("S'arreter et laisser traverser.", "يتوقف ويترك الراجلين يعبرون."),
                new PracticeAnswer("Accelerer avant l'arrivee du pieton.", "يسرع قبل وصول الراجل."),
                new PracticeAnswer("Klaxonner pour obliger les pietons a reculer.", "يستعمل المنبه لإجبار الراجلين على الرجوع.")
            ],
            0,
            "Le pieton engage sur le passage doit etre protege et laisse passer.",
            "الراجل الموجود في الممر يجب حمايته وتركه يمر."),
        new PracticeQuestion(
            "q15", "documents", ["all"], PackIconKind.Cellphone,
            "Contact candidat", "هاتف المترشح",
            "Pourquoi verifier le numero de telephone du candidat dans le dossier ?",
            "لماذا يجب التحقق من رقم هاتف المترشح في الملف؟",
            [
                new PracticeAnswer("Pour les convocations, rappels de paiement et changements de planning.", "للاستدعاءات، تذكير الدفع وتغييرات البرنامج."),
                new PracticeAnswer("Pour connaitre la couleur du vehicule.", "لمعرفة لون المركبة."),
                new PracticeAnswer("Pour remplacer la piece d'identite.", "لتعويض وثيقة الهوية.")
            ],
            0,
            "Un contact fiable evite les absences et facilite le suivi administratif.",
            "وسيلة اتصال صحيحة تقلل الغيابات وتسهل المتابعة الإدارية.")
    ];

    /// <summary>
    /// Maps a stored row onto a practice question. Its SourceKey becomes the Id that answers are
    /// keyed by.
    /// </summary>
    private static PracticeQuestion FromEntity(PribeVo.Core.Models.DrivingQuestion question)
    {
        // Splits the comma list with trimming and empty entries dropped, e.g. " B, BE ," gives
        // ["B", "BE"]. An empty result becomes ["all"].
        string[] permits = question.PermitCategories.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // The icon name is parsed ignoring case and falls back to GestureTap. Each stored row
        // always yields exactly three answers.
        return new PracticeQuestion(
            question.SourceKey,
            question.CategoryKey,
            permits.Length == 0 ? ["all"] : permits,
            Enum.TryParse<PackIconKind>(question.VisualKind, true, out PackIconKind icon) ? icon : PackIconKind.GestureTap,
            question.VisualTitleFr,
            question.VisualTitleAr,
            question.QuestionFr,
            question.QuestionAr,
            [
                new PracticeAnswer(question.Answer1Fr, question.Answer1Ar),
                new PracticeAnswer(question.Answer2Fr, question.Answer2Ar),
                new PracticeAnswer(question.Answer3Fr, question.Answer3Ar)
            ],
            question.CorrectIndex,
            question.ExplanationFr,
            question.ExplanationAr);
    }

    partial void OnTimeRemainingChanged(TimeSpan value)
    {
        OnPropertyChanged(nameof(TimeRemainingText));
        OnPropertyChanged(nameof(TimeUsedText));
        OnPropertyChanged(nameof(IsTimeLow));
    }

    /// <summary>
    /// A category change keeps pool order unless the category is "all", since RefreshQuestions
    /// shuffles "all" anyway.
    /// </summary>
    partial void OnSelectedCategoryChanged(ChoiceOption value) => RefreshQuestions(false);

    /// <summary>
    /// A permit change always draws a shuffled set.
    /// </summary>
    partial void OnSelectedPermitTypeChanged(ChoiceOption value) => RefreshQuestions(true);

    /// <summary>
    /// Turning study mode on unlocks and reveals the current question. Turning it off clears the
    /// lock until SetCurrentQuestion recomputes it on the next move.
    /// </summary>
    partial void OnIsStudyModeChanged(bool value)
    {
        IsAnswerChecked = value;
        UpdateOptionState();
    }

    partial void OnHasStartedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsExamActive));
    }
}
