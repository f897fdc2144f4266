/*
 * Chooses one of three shared frozen brushes for a student's training progress: a failed code or
 * driving status overrides everything, then a progress percent of 100 or more counts as completed,
 * and anything else is in progress.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.Converters;

public sealed class TrainingProgressBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush InProgress = Frozen("#2563EB");
    private static readonly SolidColorBrush Completed = Frozen("#16A34A");
    private static readonly SolidColorBrush Failed = Frozen("#EF4444");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-Student values, null included, get the in-progress brush rather than an error.
        if (value is not Student student) return InProgress;
        var code = PlanningStatusPolicy.NormalizeProgressStatus(student.CodeStatus);
        var road = PlanningStatusPolicy.NormalizeProgressStatus(student.DrivingStatus);
        // Both statuses pass through PlanningStatusPolicy before comparison; a failure on either
        // track shows even when the percent is 100.
        if (code == "Echoue" || road == "Echoue") return Failed;
        return student.TrainingProgressPercent >= 100 ? Completed : InProgress;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }

    private static SolidColorBrush Frozen(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        brush.Freeze();
        return brush;
    }
}
