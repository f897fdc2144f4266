// Stand-in replacing QuestPDF (not served here): text wrapping, bidirectional ordering and HarfBuzz shaping, drawn with SkiaSharp.
using System.Text;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Drawing;

/// <summary>
/// Glyphs shaped in one direction with one font, with the UTF-8 text they came from.
/// </summary>
internal sealed record ShapedRun(SKFont Font, SKShaper.Result Glyphs, byte[] Utf8);

/// <summary>
/// One line of text, its runs in visual order from left to right.
/// </summary>
internal sealed record ShapedLine(IReadOnlyList<ShapedRun> Runs)
{
    public float Width => Runs.Sum(r => r.Glyphs.Width);
    public float Ascent => Runs.Max(r => -r.Font.Metrics.Ascent);
    public float Height => Ascent + Runs.Max(r => r.Font.Metrics.Descent);
}

internal static class TextLayout
{
    /// <summary>
    /// Breaks each paragraph ('\n') into lines no wider than the width, at spaces. A word wider than
    /// the width keeps a line of its own. The small tolerance keeps a text drawn in the width it
    /// measured itself (after rounding) on the same lines.
    /// </summary>
    public static List<ShapedLine> Lines(string text, string[]? families, float size, bool bold, bool rightToLeft, float width)
    {
        var lines = new List<ShapedLine>();
        foreach (var paragraph in text.Split('\n'))
        {
            var words = paragraph.Split(' ');
            var current = words[0];
            var shaped = Shape(current, families, size, bold, rightToLeft);
            foreach (var word in words.Skip(1))
            {
                var longer = Shape(current + " " + word, families, size, bold, rightToLeft);
                if (longer.Width <= width + 0.01f)
                {
                    (current, shaped) = (current + " " + word, longer);
                    continue;
                }
                lines.Add(shaped);
                (current, shaped) = (word, Shape(word, families, size, bold, rightToLeft));
            }
            lines.Add(shaped);
        }
        return lines;
    }

    public static void Draw(SKCanvas canvas, ShapedLine line, float x, float baseline, SKColor color)
    {
        using var paint = new SKPaint { Color = color, IsAntialias = true };
        foreach (var run in line.Runs)
        {
            var glyphs = run.Glyphs;
            using var builder = new SKTextBlobBuilder();
            // The text and clusters go with the glyphs, so the PDF keeps the characters behind shaped
            // Arabic glyphs and text can be copied or extracted.
            var buffer = builder.AllocatePositionedTextRun(run.Font, glyphs.Codepoints.Length, run.Utf8.Length);
            var ids = buffer.Glyphs;
            var positions = buffer.Positions;
            for (var i = 0; i < ids.Length; i++)
            {
                ids[i] = (ushort)glyphs.Codepoints[i];
                positions[i] = new SKPoint(x + glyphs.Points[i].X, baseline + glyphs.Points[i].Y);
            }
            run.Utf8.CopyTo(buffer.Text);
            glyphs.Clusters.CopyTo(buffer.Clusters);
            using var blob = builder.Build();
            if (blob is not null)
            {
                canvas.DrawText(blob, 0, 0, paint);
            }
            x += glyphs.Width;
        }
    }

    private static ShapedLine Shape(string text, string[]? families, float size, bool bold, bool rightToLeft)
    {
        // A text that is empty once the direction marks are dropped still takes a line.
        var runs = VisualRuns(text, rightToLeft) is { Count: > 0 } found ? found : VisualRuns(" ", rightToLeft);
        return new ShapedLine(runs.Select(r => ShapeRun(r.Text, r.RightToLeft, families, size, bold)).ToList());
    }

    private static ShapedRun ShapeRun(string text, bool rightToLeft, string[]? families, float size, bool bold)
    {
        var typeface = FontManager.For(text, families, bold);
        // A face without a bold weight is emboldened.
        var font = new SKFont(typeface, size) { Embolden = bold && typeface.FontWeight < 600, Subpixel = true };
        var utf8 = Encoding.UTF8.GetBytes(text);
        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf8(utf8);
        buffer.GuessSegmentProperties();
        buffer.Direction = rightToLeft ? Direction.RightToLeft : Direction.LeftToRight;
        var shaper = FontManager.Shaper(typeface);
        lock (shaper)
        {
            return new ShapedRun(font, shaper.Shape(buffer, font), utf8);
        }
    }

    /// <summary>
    /// Splits a line into runs of one direction, in visual order, after the Unicode bidirectional
    /// algorithm reduced to what labels need: Arabic and Hebrew letters are right-to-left, other
    /// letters left-to-right, digits run left-to-right and after Latin count as Latin, spaces and
    /// punctuation take the direction around them, and text between U+202A and U+202C is
    /// left-to-right (the marks themselves are dropped).
    /// </summary>
    private static List<(string Text, bool RightToLeft)> VisualRuns(string line, bool rightToLeft)
    {
        var paragraph = rightToLeft ? 'R' : 'L';
        var text = new StringBuilder();
        var kinds = new List<char>();
        var embedded = 0;
        foreach (var c in line)
        {
            if (c is '\u202A' or '\u202C')
            {
                embedded = Math.Max(0, embedded + (c == '\u202A' ? 1 : -1));
                continue;
            }
            text.Append(c);
            kinds.Add(embedded > 0 ? 'L'
                : c is >= '\u0660' and <= '\u0669' or >= '\u06F0' and <= '\u06F9' || char.IsDigit(c) ? 'E'
                : c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF' ? 'R'
                : char.IsLetter(c) ? 'L'
                : 'N');
        }
        // Digits after Latin text (or at the start of a left-to-right line) count as Latin.
        var strong = paragraph;
        for (var i = 0; i < kinds.Count; i++)
        {
            if (kinds[i] is 'L' or 'R')
            {
                strong = kinds[i];
            }
            else if (kinds[i] == 'E' && strong == 'L')
            {
                kinds[i] = 'L';
            }
        }
        // Neutrals between two sides of the same direction take it (digits count as right-to-left
        // here); other neutrals take the line's direction.
        for (var start = 0; start < kinds.Count; start++)
        {
            if (kinds[start] != 'N')
            {
                continue;
            }
            var end = start;
            while (end < kinds.Count && kinds[end] == 'N')
            {
                end++;
            }
            var before = start > 0 ? kinds[start - 1] : paragraph;
            var after = end < kinds.Count ? kinds[end] : paragraph;
            var side = (before == 'E' ? 'R' : before) == (after == 'E' ? 'R' : after) ? (before == 'E' ? 'R' : before) : paragraph;
            for (var i = start; i < end; i++)
            {
                kinds[i] = side;
            }
            start = end - 1;
        }
        // Embedding levels: even is left-to-right, odd right-to-left.
        var levels = kinds.Select(k => rightToLeft ? (k == 'R' ? 1 : 2) : (k == 'L' ? 0 : k == 'R' ? 1 : 2)).ToList();
        var runs = new List<(string Text, int Level)>();
        for (var start = 0; start < levels.Count;)
        {
            var end = start;
            while (end < levels.Count && levels[end] == levels[start])
            {
                end++;
            }
            runs.Add((text.ToString(start, end - start), levels[start]));
            start = end;
        }
        // From the highest level down to the lowest odd one, every stretch of runs at that level or
        // higher is reversed.
        var highest = runs.Select(r => r.Level).DefaultIfEmpty().Max();
        var lowestOdd = runs.Select(r => r.Level).DefaultIfEmpty().Min() | 1;
        for (var level = highest; level >= lowestOdd; level--)
        {
            for (var start = 0; start < runs.Count; start++)
            {
                var end = start;
                while (end < runs.Count && runs[end].Level >= level)
                {
                    end++;
                }
                runs.Reverse(start, end - start);
                start = end;
            }
        }
        return runs.Select(r => (r.Text, r.Level % 2 == 1)).ToList();
    }
}
