/*
 * Describes one selectable display scale: a fixed mode string with its integer percent, and a
 * description that can be replaced when the language changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PribeVo.App.ViewModels;

public sealed partial class FormDisplayScaleOptionItem : ObservableObject
{
    public FormDisplayScaleOptionItem(string mode, int percent, string description)
    {
        Mode = mode;
        Percent = percent;
        this.description = description;
    }

    public string Mode { get; }
    public int Percent { get; }
    public string PercentText => $"{Percent}%";

    [ObservableProperty]
    private string description;
}
