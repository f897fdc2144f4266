// Stand-in replacing QuestPDF (not served here): the page sizes and palette colours the renderers use.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>
/// A page size in points.
/// </summary>
public sealed class PageSize
{
    internal PageSize(float width, float height) => (Width, Height) = (width, height);

    internal float Width { get; }
    internal float Height { get; }
}

public static class PageSizes
{
    /// <summary>
    /// 210 × 297 mm.
    /// </summary>
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

/// <summary>
/// Material Design palette colours.
/// </summary>
public static class Colors
{
    public static readonly Color Black = "#000000";
    public static readonly Color White = "#FFFFFF";

    public static class Blue
    {
        public static readonly Color Lighten5 = "#E3F2FD";
        public static readonly Color Lighten4 = "#BBDEFB";
        public static readonly Color Lighten3 = "#90CAF9";
        public static readonly Color Medium = "#2196F3";
        public static readonly Color Darken3 = "#1565C0";
        public static readonly Color Darken4 = "#0D47A1";
    }

    public static class Grey
    {
        public static readonly Color Lighten4 = "#F5F5F5";
        public static readonly Color Lighten2 = "#E0E0E0";
        public static readonly Color Darken1 = "#757575";
        public static readonly Color Darken2 = "#616161";
        public static readonly Color Darken3 = "#424242";
        public static readonly Color Darken4 = "#212121";
    }
}
