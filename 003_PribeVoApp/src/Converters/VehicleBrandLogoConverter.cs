/*
 * Looks up a brand's logo through VehicleBrandLogoCatalog and returns either the logo or, with
 * "HasLogo" or "NoLogo" as parameter, a Visibility so a logo and its fallback can swap.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using PribeVo.App.Services;

namespace PribeVo.App.Converters;

public sealed class VehicleBrandLogoConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var logo = VehicleBrandLogoCatalog.Find(value?.ToString());
        // Any other parameter returns the lookup result itself, possibly null.
        return parameter?.ToString() switch
        {
            "HasLogo" => logo is null ? Visibility.Collapsed : Visibility.Visible,
            "NoLogo" => logo is null ? Visibility.Visible : Visibility.Collapsed,
            _ => logo
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
