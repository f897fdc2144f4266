using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PribeVo.App.Converters;

/// <summary>
/// Gives every operator selector option a stable operator color.
///
/// The converter accepts the selected operator and the requested role via its
/// ConverterParameter ("Background", "Foreground" or "Border"). A static
/// check mark can therefore use the exact same brush rules as the selected
/// option itself, without a code-behind style swap.
/// </summary>
public sealed class PhoneOperatorBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or unrecognised role gives the background brush, the same as "Background".
        var role = parameter?.ToString() ?? "Background";
        var operatorName = value?.ToString() ?? string.Empty;

        // Operator names are matched exactly and case-sensitively; any other spelling takes the
        // neutral palette.
        var (background, foreground, border) = operatorName switch
        {
            "Djezzy" => ("#FEF2F2", "#B91C1C", "#FCA5A5"),
            "Ooredoo" => ("#FFF1F2", "#E11D48", "#FDA4AF"),
            "Mobilis" => ("#ECFDF5", "#047857", "#86EFAC"),
            "Fixe Algerie Telecom" => ("#EFF6FF", "#1D4ED8", "#93C5FD"),
            // A missing/unknown operator deliberately falls back to the
            // neutral application palette used by the default selector.
            _ => ("#F8FAFC", "#475569", "#CBD5E1")
        };

        return Brush(role switch
        {
            "Foreground" => foreground,
            "Border" => border,
            _ => background
        });
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static SolidColorBrush Brush(string color)
    {
        // Freezing makes the brush read-only, so WPF skips change tracking and any thread can use
        // it. A new brush is built on every call.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        brush.Freeze();
        return brush;
    }
}
