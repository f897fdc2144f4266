/*
 * Pure string edits for a text box: each one returns the new text and caret index. Null text
 * counts as empty, and the selection is clamped into range first.
 */
namespace PribeVo.App.Services;

internal readonly record struct ArabicTextEditResult(string Text, int CaretIndex);

internal static class ArabicTextEditing
{
    public static ArabicTextEditResult Insert(string? text, int selectionStart, int selectionLength, string value)
    {
        var source = text ?? string.Empty;
        var start = Math.Clamp(selectionStart, 0, source.Length);
        // Length is clamped to what remains after start, so text "abc" with start 5 and length 2
        // becomes start 3, length 0.
        var length = Math.Clamp(selectionLength, 0, source.Length - start);
        return new(source.Remove(start, length).Insert(start, value), start + value.Length);
    }

    public static ArabicTextEditResult Backspace(string? text, int selectionStart, int selectionLength)
    {
        var source = text ?? string.Empty;
        var start = Math.Clamp(selectionStart, 0, source.Length);
        var length = Math.Clamp(selectionLength, 0, source.Length - start);
        if (length > 0) return new(source.Remove(start, length), start);
        if (start == 0) return new(source, 0);
        return new(source.Remove(start - 1, 1), start - 1);
    }
}
