/*
 * Turns a stored French status into display text for the current language: Arabic when the second
 * bound value starts with "ar", otherwise French with accents restored, as in "Reussi" becoming
 * "Réussi".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PribeVo.App.Converters;

/// <summary>
/// Translates normalized status values for the WPF interface.
/// The business data continues to use stable French values internally.
/// </summary>
public sealed class StudentStatusTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or null status becomes empty text.
        var status = values.Length > 0 ? values[0]?.ToString() ?? string.Empty : string.Empty;
        // A missing or null language value falls back to "fr"; the prefix test below accepts tags
        // such as "ar-DZ" in any case.
        var language = values.Length > 1 ? values[1]?.ToString() ?? "fr" : "fr";
        var isArabic = language.StartsWith("ar", StringComparison.OrdinalIgnoreCase);
        // Both "Non commence" and "Non commencee" map to one label, and unknown statuses pass
        // through unchanged in either language.
        return status switch
        {
            "Actif" => isArabic ? "نشط" : "Actif",
            "En attente" => isArabic ? "قيد الانتظار" : "En attente",
            "Suspendu" => isArabic ? "موقوف" : "Suspendu",
            "Archive" => isArabic ? "مؤرشف" : "Archive",
            "Non commence" or "Non commencee" => isArabic ? "لم يبدأ" : "Non commencé",
            "En cours" => isArabic ? "قيد التكوين" : "En cours",
            "Reussi" => isArabic ? "ناجح" : "Réussi",
            "Echoue" => isArabic ? "راسب" : "Échoué",
            "A refaire" => isArabic ? "يعاد" : "À refaire",
            "Code" => isArabic ? "الكود" : "Code",
            "Conduite" => isArabic ? "السياقة" : "Conduite",
            "Termine" => isArabic ? "مكتمل" : "Terminé",
            _ => status
        };
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
