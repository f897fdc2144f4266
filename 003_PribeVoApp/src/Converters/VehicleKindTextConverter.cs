/*
 * Turns a stored English vehicle-kind identifier into a French or Arabic label, choosing Arabic
 * when the second bound value starts with "ar" in any case.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PribeVo.App.Converters;

/// <summary>
/// Executive vehicle-class labels. FR/AR localization is derived from the
/// stable technical identifier used by the core and storage layers.
/// </summary>
public sealed class VehicleKindTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var value = values.Length > 0 ? values[0]?.ToString() ?? string.Empty : string.Empty;
        // With no second value or a null one, the language defaults to "fr", so French labels
        // show.
        var language = values.Length > 1 ? values[1]?.ToString() ?? "fr" : "fr";
        var isArabic = language.StartsWith("ar", StringComparison.OrdinalIgnoreCase);

        // Matching is exact and case-sensitive; an unknown or differently cased identifier such as
        // "car" is shown as is, and a missing one as empty text.
        return value switch
        {
            "Motorcycle" => isArabic ? "دراجة نارية" : "Moto",
            "Car" => isArabic ? "سيارة" : "Voiture",
            "Van" => isArabic ? "مركبة نفعية / شاحنة صغيرة" : "Utilitaire / fourgon",
            "Truck" => isArabic ? "شاحنة" : "Camion",
            "Bus" => isArabic ? "حافلة" : "Bus / autocar",
            "Tractor" => isArabic ? "جرار / مركبة فلاحية" : "Tracteur / agricole",
            "Trailer" => isArabic ? "مركبة مع مقطورة" : "Véhicule avec remorque",
            "Special" => isArabic ? "مركبة خاصة" : "Véhicule spécial",
            _ => value
        };
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
