/*
 * Holds one numbered question marker's current and answered flags and maps them to hex color
 * strings, re-raising both color notifications whenever either flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PribeVo.App.ViewModels;

public sealed partial class QuestionDotViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundBrush))]
    [NotifyPropertyChangedFor(nameof(ForegroundBrush))]
    private bool isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundBrush))]
    [NotifyPropertyChangedFor(nameof(ForegroundBrush))]
    private bool isAnswered;

    public QuestionDotViewModel(int number)
    {
        Number = number;
    }

    public int Number { get; }

    /// <summary>
    /// Current outranks answered, so a dot that is both still shows the current color; answered
    /// only matters otherwise.
    /// </summary>
    public string BackgroundBrush => IsCurrent
        ? "#16A34A"
        : IsAnswered
            ? "#DBEAFE"
            : "#E5E7EB";

    public string ForegroundBrush => IsCurrent
        ? "#FFFFFF"
        : "#1E3A8A";
}
