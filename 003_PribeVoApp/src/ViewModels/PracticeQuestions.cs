/*
 * Models bilingual practice questions whose text getters return Arabic for the culture code "ar"
 * and French for any other code. A question shuffles its answers on first request and caches that
 * order, with each answer keeping its original position. Permit filtering matches a normalized
 * category name, or any permit when the question lists "all". Answer options expose observable
 * flags for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

public sealed record PracticeQuestion(
    string Id,
    string CategoryKey,
    IReadOnlyCollection<string> PermitCategories,
    PackIconKind VisualKind,
    string VisualTitleFr,
    string VisualTitleAr,
    string TextFr,
    string TextAr,
    IReadOnlyList<PracticeAnswer> Answers,
    int CorrectIndex,
    string ExplanationFr,
    string ExplanationAr)
{
    /// <summary>
    /// Filled on the first call to GetShuffledAnswers, so later calls return the same order even
    /// when given a different Random.
    /// </summary>
    private IReadOnlyList<PracticeShuffledAnswer>? shuffledAnswers;

    public string Text(string culture) => culture == "ar" ? TextAr : TextFr;

    public string Explanation(string culture) => culture == "ar" ? ExplanationAr : ExplanationFr;

    public string VisualTitle(string culture) => culture == "ar" ? VisualTitleAr : VisualTitleFr;

    public IReadOnlyList<PracticeShuffledAnswer> GetShuffledAnswers(Random random)
    {
        if (shuffledAnswers is not null)
        {
            return shuffledAnswers;
        }

        // Keep the real answer hidden while the driver is choosing: the displayed order changes for each question.
        shuffledAnswers = Answers
            .Select((answer, index) => new PracticeShuffledAnswer(index, answer))
            .OrderBy(_ => random.Next())
            .ToList();

        return shuffledAnswers;
    }
    
    /// <summary>
    /// Matching ignores case; for example "(B)" becomes "B" and "C-E" becomes "CE" before the
    /// lookup, while an "all" entry matches any permit.
    /// </summary>
    public bool AppliesToPermit(string permitCategory)
        => PermitCategories.Contains("all", StringComparer.OrdinalIgnoreCase)
            || PermitCategories.Contains(NormalizePermitCategory(permitCategory), StringComparer.OrdinalIgnoreCase);

    private static string NormalizePermitCategory(string category) =>
        category.Replace("(", string.Empty, StringComparison.Ordinal)
            .Replace(")", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
}

public sealed record PracticeAnswer(string TextFr, string TextAr)
{
    public string Text(string culture) => culture == "ar" ? TextAr : TextFr;
}

/// <summary>
/// OriginalIndex is the answer's position in Answers before shuffling, assigned by the Select
/// index.
/// </summary>
public sealed record PracticeShuffledAnswer(int OriginalIndex, PracticeAnswer Answer);

public sealed partial class PracticeAnswerOption(int index, int displayIndex, string text, bool isSelected, bool isCorrectShown, bool isWrongShown) : ObservableObject
{
    public int Index { get; } = index;
    public int DisplayIndex { get; } = displayIndex;
    public string Text { get; } = text;

    /// <summary>
    /// The toolkit generates a public IsSelected property from this field that raises change
    /// notifications, as it does for the two flags below.
    /// </summary>
    [ObservableProperty]
    private bool isSelected = isSelected;

    [ObservableProperty]
    private bool isCorrectShown = isCorrectShown;

    [ObservableProperty]
    private bool isWrongShown = isWrongShown;
}

/// <summary>
/// One row in the post-test wrong-answer review panel.
/// </summary>
public sealed record PracticeWrongAnswerItem(
    string Question,
    string SelectedAnswer,
    string CorrectAnswer,
    string Explanation,
    PackIconKind VisualKind);
