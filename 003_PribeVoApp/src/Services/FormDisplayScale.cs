using System.Windows;

namespace PribeVo.App.Services;

/// <summary>
/// Scale factor of an entry form (1.0 = 100 %). The value is inherited down the element tree, so
/// any control inside a scaled form can read it; popups are not in that tree and copy it
/// themselves.
/// </summary>
public static class FormDisplayScale
{
    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.RegisterAttached(
            "Scale",
            typeof(double),
            typeof(FormDisplayScale),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.Inherits));

    public static double GetScale(DependencyObject element) => (double)element.GetValue(ScaleProperty);

    public static void SetScale(DependencyObject element, double value) => element.SetValue(ScaleProperty, value);
}
