/*
 * Holds one form's row in the display-scale settings: a fixed key and icon, plus a label and a
 * scale mode that can change and raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

public sealed partial class FormDisplayScaleFormItem : ObservableObject
{
    public FormDisplayScaleFormItem(string key, string label, PackIconKind icon, string mode)
    {
        Key = key;
        Icon = icon;
        this.label = label;
        this.mode = mode;
    }

    public string Key { get; }
    public PackIconKind Icon { get; }

    [ObservableProperty]
    private string label;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScaleText))]
    private string mode;

    /// <summary>
    /// Appends a percent sign to the mode string, so a mode of "110" shows as "110%"; the
    /// NotifyPropertyChangedFor on mode keeps this text in step.
    /// </summary>
    public string ScaleText => Mode + "%";
}
