using System;
using System.Globalization;
using System.Windows.Data;

namespace PribeVo.App.Converters;

/// <summary>
/// Displays French vehicle states in Arabic. The persisted French value remains
/// the technical identity used by the repositories and operational filters.
/// </summary>
public sealed class VehicleStatusTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var status = values.Length > 0 ? values[0]?.ToString() ?? string.Empty : string.Empty;
        var language = values.Length > 1 ? values[1]?.ToString() ?? "fr" : "fr";
        // Only the exact string "ar" selects Arabic here, so "ar-DZ" or "AR" stays French.
        if (language != "ar")
        {
            // French values are shown as stored, except "Retire", which gets its accent.
            return status == "Retire" ? "Retiré" : status;
        }

        return status switch
        {
            "Disponible" => "متوفرة",
            "En maintenance" => "في الصيانة",
            "Hors service" => "خارج الخدمة",
            "Retire" => "مسحوبة من الخدمة",
            _ => status
        };
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
