using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PribeVo.App.Converters;

/// <summary>
/// Visible when the string has any non-whitespace content, Collapsed otherwise.
/// Used on qualification pills so they disappear cleanly when the student
/// has no instructor / monitor / examiner assignment.
/// </summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-string values, including numbers, count as empty and collapse the element.
        return string.IsNullOrWhiteSpace(value as string)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // One-way only; returning DoNothing leaves the source untouched instead of throwing.
        return Binding.DoNothing;
    }
}
