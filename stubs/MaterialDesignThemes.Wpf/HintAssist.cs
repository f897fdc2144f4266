// Stand-in for MaterialDesignThemes.Wpf: HintAssist, the Hint attached property the views set on their fields.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Holds the hint shown for a field. The theme's outlined TextBox, PasswordBox and DatePicker styles show it as the
/// field's tool tip.
/// </summary>
public static class HintAssist
{
    /// <summary>Identifies the Hint attached property.</summary>
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null));

    /// <summary>Sets the hint of <paramref name="element"/>.</summary>
    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    /// <summary>Gets the hint of <paramref name="element"/>.</summary>
    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);
}
