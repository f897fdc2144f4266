using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class ArabicTextEditingTests
{
    [Theory]
    [InlineData("سلم", 2, 0, "ا", "سلام", 3)]   // inserted at the caret
    [InlineData("سلم", 1, 1, "لا", "سلام", 3)]  // replaces the selection
    [InlineData("سلم", 9, 4, "ة", "سلمة", 4)]   // a stale caret is clamped to the end
    public void Insert_puts_the_key_at_the_caret(string text, int start, int length, string key, string expected, int caret)
    {
        Assert.Equal(new ArabicTextEditResult(expected, caret), ArabicTextEditing.Insert(text, start, length, key));
    }

    [Theory]
    [InlineData("سلام", 4, 0, "سلا", 3)]   // removes the letter before the caret
    [InlineData("سلام", 1, 2, "سم", 1)]    // removes only the selection
    [InlineData("سلام", 0, 0, "سلام", 0)]  // nothing before the caret
    public void Backspace_removes_the_selection_or_the_letter_before_the_caret(string text, int start, int length, string expected, int caret)
    {
        Assert.Equal(new ArabicTextEditResult(expected, caret), ArabicTextEditing.Backspace(text, start, length));
    }
}
