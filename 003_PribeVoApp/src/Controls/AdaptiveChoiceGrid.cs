using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace PribeVo.App.Controls;

/// <summary>
/// Balanced uniform grid whose column count is derived from actual space.
///
/// The column count is recomputed on every measure pass from the available
/// width, never exceeding <see cref="MaximumColumns"/>.
/// </summary>
public sealed class AdaptiveChoiceGrid : UniformGrid
{
    public static readonly DependencyProperty MinimumItemWidthProperty =
        DependencyProperty.Register(
            nameof(MinimumItemWidth),
            typeof(double),
            typeof(AdaptiveChoiceGrid),
            new FrameworkPropertyMetadata(96d, FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is double width && double.IsFinite(width) && width > 0);

    public static readonly DependencyProperty MaximumColumnsProperty =
        DependencyProperty.Register(
            nameof(MaximumColumns),
            typeof(int),
            typeof(AdaptiveChoiceGrid),
            new FrameworkPropertyMetadata(5, FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is int columns && columns > 0);

    /// <summary>
    /// Minimum usable width for one choice before a denser layout is refused.
    /// </summary>
    public double MinimumItemWidth
    {
        get => (double)GetValue(MinimumItemWidthProperty);
        set => SetValue(MinimumItemWidthProperty, value);
    }

    /// <summary>Hard ceiling on the column count.</summary>
    public int MaximumColumns
    {
        get => (int)GetValue(MaximumColumnsProperty);
        set => SetValue(MaximumColumnsProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Example: 420 / 96 = 4.375, floored to 4 columns. A width below 96 still gives 1 column.
        // Unbounded width, such as inside a horizontal ScrollViewer, uses MaximumColumns.
        var columns = double.IsFinite(constraint.Width)
            ? (int)Math.Clamp(
                Math.Floor(constraint.Width / MinimumItemWidth),
                1,
                MaximumColumns)
            : MaximumColumns;

        // Columns is written only when it changes, so measuring does not keep invalidating itself.
        // SetCurrentValue leaves any binding on Columns in place.
        if (Columns != columns)
        {
            SetCurrentValue(ColumnsProperty, columns);
        }

        return base.MeasureOverride(constraint);
    }
}
