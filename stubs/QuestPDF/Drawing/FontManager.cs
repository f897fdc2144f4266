// Stand-in replacing QuestPDF (not served here): font registration, and the choice of a font face that has the glyphs of a text.
using System.Collections.Concurrent;
using System.Text;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Drawing;

/// <summary>
/// Fonts that text can use: the registered ones, found by family name, then the installed ones.
/// </summary>
public static class FontManager
{
    private static readonly List<SKTypeface> Registered = [];
    private static readonly ConcurrentDictionary<SKTypeface, SKShaper> Shapers = new();
    private static readonly Lazy<SKTypeface[]>[] Installed =
    [
        new(() => InstalledFaces(SKFontStyle.Normal)),
        new(() => InstalledFaces(SKFontStyle.Bold))
    ];

    /// <summary>
    /// Reads a font file from the stream; text then finds it by its family name. The stream may be
    /// closed afterwards.
    /// </summary>
    public static void RegisterFont(Stream stream)
    {
        var typeface = SKTypeface.FromData(SKData.Create(stream))
            ?? throw new ArgumentException("The stream holds no font that can be read.", nameof(stream));
        lock (Registered)
        {
            Registered.Add(typeface);
        }
    }

    /// <summary>
    /// A face for the text: the first of the families, registered or installed, when it has every
    /// glyph; otherwise an installed font that has them, so a family that was never registered still
    /// prints.
    /// </summary>
    internal static SKTypeface For(string text, string[]? families, bool bold)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        var codepoints = text.EnumerateRunes().Where(r => !Rune.IsWhiteSpace(r)).Select(r => r.Value).ToArray();
        var primary = Find(families ?? [], style);
        if (primary is not null && codepoints.All(primary.ContainsGlyph))
        {
            return primary;
        }
        var missing = codepoints.FirstOrDefault(c => primary?.ContainsGlyph(c) != true);
        var matched = SKFontManager.Default.MatchCharacter(families?.FirstOrDefault(), style, null, missing);
        if (matched is not null && codepoints.All(matched.ContainsGlyph))
        {
            return matched;
        }
        // The font manager of the Linux native assets matches no character, so the installed faces
        // are searched too.
        return Installed[bold ? 1 : 0].Value.FirstOrDefault(t => codepoints.All(t.ContainsGlyph))
            ?? matched ?? primary ?? SKTypeface.Default;
    }

    /// <summary>
    /// One HarfBuzz shaper per face. A shaper sets its font's scale while shaping, so callers lock it.
    /// </summary>
    internal static SKShaper Shaper(SKTypeface typeface) => Shapers.GetOrAdd(typeface, t => new SKShaper(t));

    private static SKTypeface? Find(string[] families, SKFontStyle style)
    {
        foreach (var family in families)
        {
            SKTypeface? registered;
            lock (Registered)
            {
                registered = Registered
                    .Where(t => string.Equals(t.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => Math.Abs(t.FontWeight - style.Weight))
                    .FirstOrDefault();
            }
            if ((registered ?? SKFontManager.Default.MatchFamily(family, style)) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Every installed family in the weight, sans-serif families first.
    /// </summary>
    private static SKTypeface[] InstalledFaces(SKFontStyle style) =>
        SKFontManager.Default.FontFamilies
            .OrderBy(f => f.Contains("Sans", StringComparison.Ordinal) && !f.Contains("Mono", StringComparison.Ordinal) ? 0 : 1)
            .Select(f => SKFontManager.Default.MatchFamily(f, style))
            .OfType<SKTypeface>()
            .ToArray();
}
