// Stand-in replacing QuestPDF (not served here): the layout elements behind the fluent calls; each is measured, then drawn with SkiaSharp.
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>
/// A horizontal line whose colour can still be set.
/// </summary>
public interface ILine;

/// <summary>
/// How much of an element's remaining content fits: all of it, part of it (the rest goes on the next
/// page), or nothing.
/// </summary>
internal enum Fit
{
    Full,
    Partial,
    Wrap
}

internal readonly record struct Space(float Width, float Height, Fit Fit)
{
    public static readonly Space Wrap = new(0, 0, Fit.Wrap);
}

internal abstract class Element
{
    protected const float Tolerance = 0.01f;

    /// <summary>
    /// The size the remaining content takes within the width and height. It changes nothing.
    /// </summary>
    public abstract Space Measure(float width, float height);

    /// <summary>
    /// Draws as much of the remaining content as fits in the area, and moves past what it drew.
    /// </summary>
    public abstract void Draw(SKCanvas canvas, SKRect area);
}

/// <summary>
/// The place for one element; the fluent calls receive it as an <see cref="IContainer"/>. It knows its
/// page (for the default text style), whether its content runs right to left, and the element it
/// belongs to (so that a border colour or a corner radius reaches the box just made).
/// </summary>
internal sealed class Slot(PageDescriptor page, bool rightToLeft, Element? owner = null) : IContainer
{
    public PageDescriptor Page { get; } = page;
    public bool RightToLeft { get; set; } = rightToLeft;
    public Element? Owner { get; } = owner;
    public Element? Child { get; private set; }

    public T Put<T>(T element) where T : Element
    {
        Child = element;
        return element;
    }

    public Slot Inner(Element owner) => new(Page, RightToLeft, owner);

    public Space Measure(float width, float height) =>
        Child?.Measure(width, height) ?? (width < -0.01f || height < -0.01f ? Space.Wrap : new Space(0, 0, Fit.Full));

    public void Draw(SKCanvas canvas, SKRect area) => Child?.Draw(canvas, area);
}

/// <summary>
/// An element with one child.
/// </summary>
internal abstract class Wrapper : Element
{
    protected Wrapper(Slot parent) => Inner = parent.Inner(this);

    public Slot Inner { get; }

    public override Space Measure(float width, float height) => Inner.Measure(width, height);

    public override void Draw(SKCanvas canvas, SKRect area) => Inner.Draw(canvas, area);
}

internal sealed class PaddingElement(Slot parent, float left, float top, float right, float bottom) : Wrapper(parent)
{
    public override Space Measure(float width, float height)
    {
        var inner = Inner.Measure(width - left - right, height - top - bottom);
        return inner.Fit == Fit.Wrap ? inner : inner with { Width = inner.Width + left + right, Height = inner.Height + top + bottom };
    }

    public override void Draw(SKCanvas canvas, SKRect area) =>
        Inner.Draw(canvas, new SKRect(area.Left + left, area.Top + top, area.Right - right, area.Bottom - bottom));
}

/// <summary>
/// Background, borders and rounded corners around the child. The borders are drawn inside the area.
/// </summary>
internal sealed class BoxElement(Slot parent) : Wrapper(parent)
{
    public SKColor? Background { get; set; }
    public SKColor BorderColor { get; set; } = SKColors.Black;
    public float Radius { get; set; }
    public float Left { get; set; }
    public float Top { get; set; }
    public float Right { get; set; }
    public float Bottom { get; set; }

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        using var paint = new SKPaint { IsAntialias = true };
        if (Background is { } background)
        {
            paint.Color = background;
            canvas.DrawRoundRect(area, Radius, Radius, paint);
        }
        Inner.Draw(canvas, area);
        paint.Color = BorderColor;
        if (Left > 0 && Left == Top && Top == Right && Right == Bottom)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = Left;
            var edge = area;
            edge.Inflate(-Left / 2, -Left / 2);
            canvas.DrawRoundRect(edge, Math.Max(0, Radius - Left / 2), Math.Max(0, Radius - Left / 2), paint);
            return;
        }
        canvas.DrawRect(area.Left, area.Top, area.Width, Top, paint);
        canvas.DrawRect(area.Left, area.Bottom - Bottom, area.Width, Bottom, paint);
        canvas.DrawRect(area.Left, area.Top, Left, area.Height, paint);
        canvas.DrawRect(area.Right - Right, area.Top, Right, area.Height, paint);
    }
}

/// <summary>
/// Places the child, at its own width, at the left (0), centre (0.5) or right (1) of the area.
/// </summary>
internal sealed class AlignElement(Slot parent, float position) : Wrapper(parent)
{
    public override void Draw(SKCanvas canvas, SKRect area)
    {
        var size = Inner.Measure(area.Width, area.Height);
        var left = area.Left + (area.Width - size.Width) * position;
        Inner.Draw(canvas, new SKRect(left, area.Top, left + size.Width, size.Fit == Fit.Full ? area.Top + size.Height : area.Bottom));
    }
}

/// <summary>
/// A fixed width or height. It does not fit where less space is left.
/// </summary>
internal sealed class SizeElement(Slot parent, float? width, float? height) : Wrapper(parent)
{
    public override Space Measure(float availableWidth, float availableHeight)
    {
        if (width > availableWidth + Tolerance || height > availableHeight + Tolerance)
        {
            return Space.Wrap;
        }
        var inner = Inner.Measure(width ?? availableWidth, height ?? availableHeight);
        return inner.Fit == Fit.Wrap ? inner : new Space(width ?? inner.Width, height ?? inner.Height, inner.Fit);
    }

    public override void Draw(SKCanvas canvas, SKRect area) =>
        Inner.Draw(canvas, SKRect.Create(area.Left, area.Top, width ?? area.Width, height ?? area.Height));
}

/// <summary>
/// Items one below the other. Items that do not fit go on the next page.
/// </summary>
internal sealed class ColumnElement : Element
{
    private int _next;

    public float Spacing { get; set; }
    public List<Slot> Items { get; } = [];

    public override Space Measure(float width, float height)
    {
        float used = 0, widest = 0;
        for (var i = _next; i < Items.Count; i++)
        {
            var gap = i > _next ? Spacing : 0;
            var item = Items[i].Measure(width, height - used - gap);
            if (item.Fit == Fit.Wrap)
            {
                return i > _next ? new Space(widest, used, Fit.Partial) : Space.Wrap;
            }
            used += gap + item.Height;
            widest = Math.Max(widest, item.Width);
            if (item.Fit == Fit.Partial)
            {
                return new Space(widest, used, Fit.Partial);
            }
        }
        return new Space(widest, used, Fit.Full);
    }

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        var top = area.Top;
        for (var first = _next; _next < Items.Count; _next++)
        {
            top += _next > first ? Spacing : 0;
            var item = Items[_next].Measure(area.Width, area.Bottom - top);
            if (item.Fit == Fit.Wrap)
            {
                return;
            }
            Items[_next].Draw(canvas, new SKRect(area.Left, top, area.Right, item.Fit == Fit.Full ? top + item.Height : area.Bottom));
            if (item.Fit == Fit.Partial)
            {
                return;
            }
            top += item.Height;
        }
        // Fully drawn: start again from the first item if drawn once more (a footer on every page).
        _next = 0;
    }
}

/// <summary>
/// Items side by side: constant ones at their width, relative ones sharing what is left by their
/// weights. A row is not split across pages.
/// </summary>
internal sealed class RowElement : Element
{
    public List<(float? Constant, float Relative, Slot Slot)> Items { get; } = [];

    public override Space Measure(float width, float height)
    {
        var widths = Widths(width);
        if (widths.Sum() > width + Tolerance)
        {
            return Space.Wrap;
        }
        var sizes = Items.Select((item, i) => item.Slot.Measure(widths[i], height)).ToList();
        return sizes.Any(s => s.Fit != Fit.Full)
            ? Space.Wrap
            : new Space(widths.Sum(), sizes.Select(s => s.Height).DefaultIfEmpty().Max(), Fit.Full);
    }

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        var widths = Widths(area.Width);
        var left = area.Left;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(canvas, new SKRect(left, area.Top, left + widths[i], area.Bottom));
            left += widths[i];
        }
    }

    private float[] Widths(float width)
    {
        var constant = Items.Sum(i => i.Constant ?? 0);
        var relative = Items.Sum(i => i.Constant is null ? i.Relative : 0);
        return Items.Select(i => i.Constant ?? Math.Max(0, width - constant) * i.Relative / relative).ToArray();
    }
}

/// <summary>
/// Cells filled row by row into the defined columns. The header rows repeat on every page; body rows
/// that do not fit go on the next page. Each cell is drawn at its row's full height.
/// </summary>
internal sealed class TableElement : Element
{
    private int _nextRow;

    public List<(bool Constant, float Value)> Columns { get; } = [];
    public List<Slot> Header { get; } = [];
    public List<Slot> Cells { get; } = [];

    private int BodyRows => (Cells.Count + Columns.Count - 1) / Columns.Count;

    public override Space Measure(float width, float height)
    {
        var widths = Widths(width);
        var used = 0f;
        foreach (var row in Rows(Header))
        {
            used += RowHeight(row, widths, height - used) ?? float.PositiveInfinity;
        }
        var row0 = _nextRow;
        for (; row0 < BodyRows && RowHeight(Row(Cells, row0), widths, height - used) is { } rowHeight; row0++)
        {
            used += rowHeight;
        }
        return used > height + Tolerance || (row0 == _nextRow && row0 < BodyRows)
            ? Space.Wrap
            : new Space(width, used, row0 < BodyRows ? Fit.Partial : Fit.Full);
    }

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        var widths = Widths(area.Width);
        var top = area.Top;
        foreach (var row in Rows(Header))
        {
            top = DrawRow(canvas, row, widths, area.Left, top, RowHeight(row, widths, area.Bottom - top) ?? 0);
        }
        for (; _nextRow < BodyRows && RowHeight(Row(Cells, _nextRow), widths, area.Bottom - top) is { } rowHeight; _nextRow++)
        {
            top = DrawRow(canvas, Row(Cells, _nextRow), widths, area.Left, top, rowHeight);
        }
        if (_nextRow >= BodyRows)
        {
            _nextRow = 0;
        }
    }

    private static float DrawRow(SKCanvas canvas, List<Slot> row, float[] widths, float left, float top, float height)
    {
        for (var i = 0; i < row.Count; i++)
        {
            row[i].Draw(canvas, SKRect.Create(left, top, widths[i], height));
            left += widths[i];
        }
        return top + height;
    }

    /// <summary>
    /// The tallest cell of the row, or null when a cell does not fit in the height.
    /// </summary>
    private static float? RowHeight(List<Slot> row, float[] widths, float height)
    {
        var sizes = row.Select((cell, i) => cell.Measure(widths[i], height)).ToList();
        return sizes.All(s => s.Fit == Fit.Full) ? sizes.Max(s => s.Height) : null;
    }

    private IEnumerable<List<Slot>> Rows(List<Slot> cells) =>
        Enumerable.Range(0, (cells.Count + Columns.Count - 1) / Columns.Count).Select(r => Row(cells, r));

    private List<Slot> Row(List<Slot> cells, int row) => cells.Skip(row * Columns.Count).Take(Columns.Count).ToList();

    private float[] Widths(float width)
    {
        var constant = Columns.Where(c => c.Constant).Sum(c => c.Value);
        var relative = Columns.Where(c => !c.Constant).Sum(c => c.Value);
        return Columns.Select(c => c.Constant ? c.Value : Math.Max(0, width - constant) * c.Value / relative).ToArray();
    }
}

/// <summary>
/// Text wrapped at spaces into the width. Lines start at the left, or at the right when the content runs
/// right to left, unless an alignment is set (0 left, 0.5 centre, 1 right).
/// </summary>
internal sealed class TextElement(string text, PageDescriptor page, bool rightToLeft) : Element
{
    public TextStyle Style { get; set; } = TextStyle.Empty;
    public float? Alignment { get; set; }

    public override Space Measure(float width, float height)
    {
        var lines = Layout(width).Lines;
        var textHeight = lines.Sum(l => l.Height);
        return textHeight > height + Tolerance ? Space.Wrap : new Space(Math.Min(width, lines.Max(l => l.Width)), textHeight, Fit.Full);
    }

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        var (lines, color) = Layout(area.Width);
        var top = area.Top;
        foreach (var line in lines)
        {
            var left = area.Left + (area.Width - line.Width) * (Alignment ?? (rightToLeft ? 1 : 0));
            TextLayout.Draw(canvas, line, left, top + line.Ascent, color);
            top += line.Height;
        }
    }

    private (List<ShapedLine> Lines, SKColor Color) Layout(float width)
    {
        var style = Style.Resolve(page.DefaultStyle);
        return (TextLayout.Lines(text, style.Families, style.Size, style.Bold, rightToLeft, width), style.Color);
    }
}

/// <summary>
/// An image scaled, keeping its proportions, to the largest size that fits the area (the only scaling
/// the renderers ask for).
/// </summary>
internal sealed class ImageElement(SKImage image) : Element
{
    public override Space Measure(float width, float height)
    {
        var scale = Math.Min(width / image.Width, height / image.Height);
        return scale < 0 ? Space.Wrap : new Space(image.Width * scale, image.Height * scale, Fit.Full);
    }

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        var size = Measure(area.Width, area.Height);
        canvas.DrawImage(image, SKRect.Create(area.Left, area.Top, size.Width, size.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}

/// <summary>
/// A line across the full width, as thick as given.
/// </summary>
internal sealed class LineElement(float thickness) : Element, ILine
{
    public SKColor Color { get; set; } = SKColors.Black;

    public override Space Measure(float width, float height) =>
        thickness > height + Tolerance ? Space.Wrap : new Space(width, thickness, Fit.Full);

    public override void Draw(SKCanvas canvas, SKRect area)
    {
        using var paint = new SKPaint { Color = Color, IsAntialias = true };
        canvas.DrawRect(area.Left, area.Top, area.Width, thickness, paint);
    }
}
