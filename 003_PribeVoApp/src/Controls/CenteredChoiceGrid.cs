using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

namespace PribeVo.App.Controls;

/// <summary>
/// Uniform-cell grid that keeps every visible cell the same size while
/// centering a short last row. It is used for workflow selectors where an
/// uneven WrapPanel would make a four-item page look visually wrong.
/// </summary>
public sealed class CenteredChoiceGrid : UniformGrid
{
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // Collapsed children take no cell and are not arranged.
        var children = InternalChildren
            .Cast<UIElement>()
            .Where(child => child.Visibility != Visibility.Collapsed)
            .ToArray();
        if (children.Length == 0) return arrangeSize;

        // Without explicit Columns or Rows the grid aims for a square. Example: 5 items give ceil(√5) = 3
        // columns and 2 rows.
        var columns = Columns > 0
            ? Columns
            : Rows > 0
                ? Math.Max(1, (int)Math.Ceiling(children.Length / (double)Rows))
                : Math.Max(1, (int)Math.Ceiling(Math.Sqrt(children.Length)));
        var rows = Rows > 0
            ? Rows
            : (int)Math.Ceiling(children.Length / (double)columns);
        var cellWidth = arrangeSize.Width / columns;
        var cellHeight = arrangeSize.Height / Math.Max(1, rows);

        for (var index = 0; index < children.Length; index++)
        {
            var row = index / columns;
            var column = index % columns;
            var itemsInRow = Math.Min(columns, children.Length - row * columns);
            // A short row is shifted by half the empty space. Example: 3 columns with 2 items left
            // gives an offset of half a cell width.
            var rowOffset = (columns - itemsInRow) * cellWidth / 2;
            children[index].Arrange(new Rect(
                rowOffset + column * cellWidth,
                row * cellHeight,
                cellWidth,
                cellHeight));
        }

        return arrangeSize;
    }
}
