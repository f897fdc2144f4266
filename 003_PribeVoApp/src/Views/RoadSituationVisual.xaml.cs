/*
 * Declares a user control with two string dependency properties, SceneKey and Caption, so markup
 * can set or bind them; this code-behind only registers and wraps them and reads neither value
 * itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace PribeVo.App.Views;

public partial class RoadSituationVisual : UserControl
{
    /// <summary>
    /// The default is string.Empty rather than null, so the getters return "" until a value is set.
    /// </summary>
    public static readonly DependencyProperty SceneKeyProperty =
        DependencyProperty.Register(nameof(SceneKey), typeof(string), typeof(RoadSituationVisual), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(RoadSituationVisual), new PropertyMetadata(string.Empty));

    public RoadSituationVisual()
    {
        InitializeComponent();
    }

    public string SceneKey
    {
        get => (string)GetValue(SceneKeyProperty);
        set => SetValue(SceneKeyProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }
}
