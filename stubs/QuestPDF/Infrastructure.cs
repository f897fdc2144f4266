// Stand-in replacing QuestPDF (not served here): the licence, unit, colour, text style and container types the renderers name.
using SkiaSharp;

namespace QuestPDF.Infrastructure;

/// <summary>
/// The licence a caller declares in <see cref="Settings.License"/>.
/// </summary>
public enum LicenseType
{
    Community
}

/// <summary>
/// Unit of a page size. The renderers give points, the PDF unit, so no conversion is needed.
/// </summary>
public enum Unit
{
    Point
}

/// <summary>
/// A place in the layout that takes one element.
/// </summary>
public interface IContainer;

/// <summary>
/// A document under construction; it takes pages.
/// </summary>
public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>
/// An ARGB colour. It converts to and from hex text ("#RRGGBB" or "#AARRGGBB").
/// </summary>
public readonly struct Color
{
    private readonly uint _argb;

    internal Color(uint argb) => _argb = argb;

    internal SKColor ToSkia() => new(_argb);

    public static implicit operator Color(string hex) => new((uint)SKColor.Parse(hex));

    public static implicit operator string(Color color) => color.ToString();

    public override string ToString() => $"#{_argb:X8}";
}

/// <summary>
/// Font family, size, colour and weight of text. Each call returns a changed copy; what is left unset
/// comes from the page's default style.
/// </summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Empty = new();

    private string[]? _families;
    private float? _size;
    private Color? _color;
    private bool? _bold;

    private TextStyle()
    {
    }

    /// <summary>
    /// Families in order of preference. One that is neither registered nor installed is skipped.
    /// </summary>
    public TextStyle FontFamily(params string[] families) => With(s => s._families = families);

    public TextStyle FontSize(float size) => With(s => s._size = size);

    public TextStyle FontColor(Color color) => With(s => s._color = color);

    internal TextStyle Bold() => With(s => s._bold = true);

    /// <summary>
    /// The style to draw with: this one's values, then the fallback's, then 12 pt black regular.
    /// </summary>
    internal (string[]? Families, float Size, SKColor Color, bool Bold) Resolve(TextStyle fallback) =>
        (_families ?? fallback._families,
         _size ?? fallback._size ?? 12,
         (_color ?? fallback._color)?.ToSkia() ?? SKColors.Black,
         _bold ?? fallback._bold ?? false);

    private TextStyle With(Action<TextStyle> change)
    {
        var copy = (TextStyle)MemberwiseClone();
        change(copy);
        return copy;
    }
}
