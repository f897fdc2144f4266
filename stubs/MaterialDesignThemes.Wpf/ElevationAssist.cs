// Stand-in for MaterialDesignThemes.Wpf: ElevationAssist and Elevation, giving an element a drop shadow for its height.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MaterialDesignThemes.Wpf;

/// <summary>Heights above the surface, in device-independent pixels.</summary>
public enum Elevation
{
    Dp0 = 0,
    Dp8 = 8,
}

/// <summary>
/// The Elevation attached property: an element set above <see cref="Elevation.Dp0"/> gets a drop shadow that grows
/// with the height.
/// </summary>
public static class ElevationAssist
{
    /// <summary>Identifies the Elevation attached property.</summary>
    public static readonly DependencyProperty ElevationProperty = DependencyProperty.RegisterAttached(
        "Elevation", typeof(Elevation), typeof(ElevationAssist), new FrameworkPropertyMetadata(Elevation.Dp0, OnElevationChanged));

    /// <summary>Sets the elevation of <paramref name="element"/>.</summary>
    public static void SetElevation(DependencyObject element, Elevation value) => element.SetValue(ElevationProperty, value);

    /// <summary>Gets the elevation of <paramref name="element"/>.</summary>
    public static Elevation GetElevation(DependencyObject element) => (Elevation)element.GetValue(ElevationProperty);

    private static void OnElevationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UIElement element)
        {
            var height = (int)e.NewValue;
            element.Effect = height == 0
                ? null
                : new DropShadowEffect { Color = Colors.Black, BlurRadius = height * 2, ShadowDepth = height / 2.0, Direction = 270, Opacity = 0.3 };
        }
    }
}
