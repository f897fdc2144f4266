// Stand-in replacing QuestPDF (not served here): the document, page and descriptor calls the renderers make, and the PDF they generate.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>
/// A document built by a handler, then laid out and written as a PDF.
/// </summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>
    /// Writes the PDF to the file, replacing it. Each page set runs over as many pages as its content
    /// needs.
    /// </summary>
    public void GeneratePdf(string filePath)
    {
        if (Settings.License is null)
        {
            throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
        }
        using var pdf = SKDocument.CreatePdf(filePath);
        foreach (var page in _pages)
        {
            page.Generate(pdf);
        }
        pdf.Close();
    }
}

/// <summary>
/// A page set: size, margin, default text style, content and footer. Content that does not fit
/// continues on a new page, which repeats the footer.
/// </summary>
public sealed class PageDescriptor
{
    private float _width = PageSizes.A4.Width;
    private float _height = PageSizes.A4.Height;
    private float _margin;
    private Slot? _content;
    private Slot? _footer;

    internal PageDescriptor()
    {
    }

    internal TextStyle DefaultStyle { get; private set; } = TextStyle.Empty;

    public void Size(PageSize size) => (_width, _height) = (size.Width, size.Height);

    /// <summary>
    /// The only unit is the point, so the values are taken as they are.
    /// </summary>
    public void Size(float width, float height, Unit unit) => (_width, _height) = (width, height);

    public void Margin(float value) => _margin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => DefaultStyle = handler(TextStyle.Empty);

    public IContainer Content() => _content = new Slot(this, false);

    public IContainer Footer() => _footer = new Slot(this, false);

    internal void Generate(SKDocument pdf)
    {
        var width = _width - 2 * _margin;
        var height = _height - 2 * _margin;
        var footer = _footer?.Measure(width, height) ?? new Space(0, 0, Fit.Full);
        if (footer.Fit != Fit.Full)
        {
            throw new InvalidOperationException("The page footer does not fit on the page.");
        }
        var area = SKRect.Create(_margin, _margin, width, height - footer.Height);
        Fit fit;
        do
        {
            fit = _content?.Measure(area.Width, area.Height).Fit ?? Fit.Full;
            if (fit == Fit.Wrap)
            {
                // An element that cannot fit even on an empty page makes this stub throw
                // InvalidOperationException, where QuestPDF reports such a layout failure with its
                // own DocumentLayoutException.
                throw new InvalidOperationException("An element of the page content does not fit on an empty page.");
            }
            var canvas = pdf.BeginPage(_width, _height);
            _content?.Draw(canvas, area);
            _footer?.Draw(canvas, SKRect.Create(_margin, area.Bottom, width, footer.Height));
            pdf.EndPage();
        }
        while (fit == Fit.Partial);
    }
}

public sealed class ColumnDescriptor
{
    private readonly ColumnElement _column;
    private readonly Slot _slot;

    internal ColumnDescriptor(Slot slot) => (_slot, _column) = (slot, slot.Put(new ColumnElement()));

    /// <summary>
    /// The gap between items.
    /// </summary>
    public void Spacing(float value) => _column.Spacing = value;

    public IContainer Item()
    {
        var item = _slot.Inner(_column);
        _column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    private readonly RowElement _row;
    private readonly Slot _slot;

    internal RowDescriptor(Slot slot) => (_slot, _row) = (slot, slot.Put(new RowElement()));

    /// <summary>
    /// An item sharing the width left by the constant items, in proportion to its size.
    /// </summary>
    public IContainer RelativeItem(float size = 1) => Add(null, size);

    /// <summary>
    /// An item exactly this wide.
    /// </summary>
    public IContainer ConstantItem(float size) => Add(size, 0);

    private Slot Add(float? constant, float relative)
    {
        var item = _slot.Inner(_row);
        _row.Items.Add((constant, relative, item));
        return item;
    }
}

public sealed class TableDescriptor
{
    private readonly TableElement _table;
    private readonly Slot _slot;

    internal TableDescriptor(Slot slot) => (_slot, _table) = (slot, slot.Put(new TableElement()));

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(_table));

    /// <summary>
    /// Cells that repeat at the top of the table on every page.
    /// </summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_slot, _table, _table.Header));

    /// <summary>
    /// The next body cell, filling the rows from left to right.
    /// </summary>
    public IContainer Cell() => new TableCellDescriptor(_slot, _table, _table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;

    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void ConstantColumn(float width) => _table.Columns.Add((true, width));

    public void RelativeColumn(float width = 1) => _table.Columns.Add((false, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;
    private readonly Slot _slot;
    private readonly TableElement _table;

    internal TableCellDescriptor(Slot slot, TableElement table, List<Slot> cells) => (_slot, _table, _cells) = (slot, table, cells);

    public IContainer Cell()
    {
        var cell = _slot.Inner(_table);
        _cells.Add(cell);
        return cell;
    }
}

/// <summary>
/// Styles one text element.
/// </summary>
public class TextSpanDescriptor
{
    internal TextSpanDescriptor(TextElement text) => Text = text;

    internal TextElement Text { get; }
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextBlockDescriptor(TextElement text) : base(text)
    {
    }

    public TextBlockDescriptor AlignRight()
    {
        Text.Alignment = 1;
        return this;
    }
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor()
    {
    }

    /// <summary>
    /// Scales the image to the largest size that fits its area, keeping its proportions. The stand-in
    /// scales every image that way.
    /// </summary>
    public ImageDescriptor FitArea() => this;
}

public static class TextSpanDescriptorExtensions
{
    public static T FontSize<T>(this T descriptor, float size) where T : TextSpanDescriptor =>
        Change(descriptor, s => s.FontSize(size));

    public static T FontColor<T>(this T descriptor, Color color) where T : TextSpanDescriptor =>
        Change(descriptor, s => s.FontColor(color));

    public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor =>
        Change(descriptor, s => s.Bold());

    private static T Change<T>(T descriptor, Func<TextStyle, TextStyle> change) where T : TextSpanDescriptor
    {
        descriptor.Text.Style = change(descriptor.Text.Style);
        return descriptor;
    }
}

public static class ContainerExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) => handler(new ColumnDescriptor((Slot)container));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(new RowDescriptor((Slot)container));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) => handler(new TableDescriptor((Slot)container));

    public static TextBlockDescriptor Text(this IContainer container, string text)
    {
        var slot = (Slot)container;
        return new TextBlockDescriptor(slot.Put(new TextElement(text, slot.Page, slot.RightToLeft)));
    }

    public static ImageDescriptor Image(this IContainer container, string filePath) => Image(container, SKImage.FromEncodedData(filePath));

    public static ImageDescriptor Image(this IContainer container, byte[] imageData) => Image(container, SKImage.FromEncodedData(imageData));

    public static IContainer AlignLeft(this IContainer container) => Align(container, 0);

    public static IContainer AlignCenter(this IContainer container) => Align(container, 0.5f);

    public static IContainer AlignRight(this IContainer container) => Align(container, 1);

    /// <summary>
    /// Text placed inside runs right to left, and starts at the right.
    /// </summary>
    public static IContainer ContentFromRightToLeft(this IContainer container)
    {
        ((Slot)container).RightToLeft = true;
        return container;
    }

    public static IContainer Background(this IContainer container, Color color) => Box(container, b => b.Background = color.ToSkia());

    public static IContainer Border(this IContainer container, float width) => Box(container, b => b.Left = b.Top = b.Right = b.Bottom = width);

    public static IContainer BorderTop(this IContainer container, float width) => Box(container, b => b.Top = width);

    public static IContainer BorderBottom(this IContainer container, float width) => Box(container, b => b.Bottom = width);

    public static IContainer BorderColor(this IContainer container, Color color) => Box(container, b => b.BorderColor = color.ToSkia());

    public static IContainer CornerRadius(this IContainer container, float radius) => Box(container, b => b.Radius = radius);

    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);

    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);

    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);

    public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);

    public static IContainer PaddingHorizontal(this IContainer container, float value) => Pad(container, value, 0, value, 0);

    public static IContainer Width(this IContainer container, float value)
    {
        var slot = (Slot)container;
        return slot.Put(new SizeElement(slot, value, null)).Inner;
    }

    public static IContainer Height(this IContainer container, float value)
    {
        var slot = (Slot)container;
        return slot.Put(new SizeElement(slot, null, value)).Inner;
    }

    public static ILine LineHorizontal(this IContainer container, float thickness) => ((Slot)container).Put(new LineElement(thickness));

    public static ILine LineColor(this ILine line, Color color)
    {
        ((LineElement)line).Color = color.ToSkia();
        return line;
    }

    private static ImageDescriptor Image(IContainer container, SKImage? image)
    {
        ((Slot)container).Put(new ImageElement(image ?? throw new ArgumentException("The image cannot be decoded.")));
        return new ImageDescriptor();
    }

    private static IContainer Align(IContainer container, float position)
    {
        var slot = (Slot)container;
        return slot.Put(new AlignElement(slot, position)).Inner;
    }

    private static IContainer Pad(IContainer container, float left, float top, float right, float bottom)
    {
        var slot = (Slot)container;
        return slot.Put(new PaddingElement(slot, left, top, right, bottom)).Inner;
    }

    /// <summary>
    /// Background, border and corner calls made one after the other style the same box.
    /// </summary>
    private static IContainer Box(IContainer container, Action<BoxElement> change)
    {
        var slot = (Slot)container;
        var box = slot.Owner is BoxElement owner && slot.Child is null ? owner : slot.Put(new BoxElement(slot));
        change(box);
        return box.Inner;
    }
}
