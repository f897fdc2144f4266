/*
 * Picks a badge brush from a status string by exact, case-sensitive match, so spelling variants
 * such as "Planifie" and "Planifiee" and English terms such as "Pending" are listed beside the
 * French ones. Each group pairs a darker text color with a pale fill; unmatched values, null
 * included, get a neutral pair.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PribeVo.App.Converters;

/// <summary>
/// Maps a normalized status value to a semantic color used by status badges.
/// ConverterParameter="Foreground" returns the text color; otherwise the pill
/// background color is returned.
/// </summary>
public sealed class StatusBadgeBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var status = value?.ToString() ?? string.Empty;
        // Any parameter other than exactly "Foreground", null included, selects the background
        // color.
        var foreground = (parameter?.ToString() ?? string.Empty) == "Foreground";

        return status switch
        {
            "Actif" or "Reussi" or "Paye" or "Disponible" or "Terminee" => Brush(foreground ? "#166534" : "#DCFCE7"),
            "En cours" or "Code" or "MotoVirage" or "Conduite" or "Planifie" or "Creneau"
                or "Planned" or "Circulation" or "MotoCircuit8" or "Examen blanc" or "Planifiee" =>
                Brush(foreground ? "#1E3A8A" : "#DBEAFE"),
            "Absent" or "En attente" or "Non paye" or "Partiel" or "Pending" or "Non commence" or "A refaire" or "En maintenance" =>
                Brush(foreground ? "#854D0E" : "#FEF3C7"),
            "Echoue" or "Annule" or "Annulee" or "Suspendu" or "Hors service" => Brush(foreground ? "#991B1B" : "#FEE2E2"),
            "Archive" => Brush(foreground ? "#475569" : "#E2E8F0"),
            _ => Brush(foreground ? "#475569" : "#F1F5F9")
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    private static SolidColorBrush Brush(string color)
    {
        // A new brush is built on every call; freezing makes it read-only and usable from any
        // thread.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        brush.Freeze();
        return brush;
    }
}
