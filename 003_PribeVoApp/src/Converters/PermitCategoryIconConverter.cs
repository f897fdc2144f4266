using System;
using System.Globalization;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.Converters;

/// <summary>
/// Maps driving-permit categories to the nearest Material Design icon:
/// A1 → moped, A → motorbike, B → car, C → truck, D → bus, F → tractor,
/// with a generic card icon for anything else.
/// </summary>
public sealed class PermitCategoryIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Trimming and upper-casing lets " b " or "c1(e)" match; a null value becomes empty and
        // gets the generic card icon.
        var category = value?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
        // Labels must match exactly after normalization, so "BE" without parentheses also gets the
        // card icon.
        return category switch
        {
            "A1" => PackIconKind.Moped,
            "A" => PackIconKind.Motorbike,
            "B" => PackIconKind.Car,
            "B(E)" => PackIconKind.CarWithTrailer,
            "C1" or "C" => PackIconKind.Truck,
            "C(E)" or "C1(E)" => PackIconKind.TruckTrailer,
            "D" => PackIconKind.BusDoubleDecker,
            "D(E)" => PackIconKind.Bus,
            "F" => PackIconKind.Tractor,
            _ => PackIconKind.IdCard
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
