// Bilingual: Arabic keyboard input. / Clavier arabe.
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PribeVo.App.Services;

namespace PribeVo.App.Views;

public partial class ArabicKeyboardWindow : Window
{
    /// <summary>
    /// Each inner array fills the grid at the same index in BuildKeys, so there can be at most four
    /// rows. A few letters appear in two rows, and "لا" is one key that inserts two characters.
    /// </summary>
    private static readonly string[][] KeyRows =
    [
        ["ض", "ص", "ث", "ق", "ف", "غ", "ع", "ه", "خ", "ح", "ج", "د"],
        ["ش", "س", "ي", "ب", "ل", "ا", "ت", "ن", "م", "ك", "ط"],
        ["ئ", "ء", "ؤ", "ر", "لا", "ى", "ة", "و", "ز", "ظ"],
        ["ذ", "أ", "إ", "آ", "ي", "ى", "ة", "ـ"]
    ];

    private readonly TextBox _target;
    /// <summary>
    /// The selection is copied from the target when the window opens and tracked here from then on,
    /// because each edit replaces the target's whole Text; after every edit the length is reset to
    /// zero.
    /// </summary>
    private int _selectionStart;
    private int _selectionLength;

    public ArabicKeyboardWindow(TextBox target, bool arabicUi)
    {
        _target = target;
        _selectionStart = target.SelectionStart;
        _selectionLength = target.SelectionLength;
        InitializeComponent();
        ApplyLanguage(arabicUi);
        BuildKeys();
        RefreshPreview();
    }

    private void ApplyLanguage(bool arabicUi)
    {
        Title = arabicUi ? "لوحة المفاتيح العربية" : "Clavier arabe";
        TitleText.Text = Title;
        SubtitleText.Text = arabicUi
            ? "تعمل داخل بيرمي برو دون الحاجة إلى لغة عربية في ويندوز"
            : "Fonctionne dans PribeVo sans clavier arabe configuré dans Windows";
        BackspaceText.Text = arabicUi ? "حذف" : "Effacer";
        SpaceText.Text = arabicUi ? "مسافة" : "Espace";
        ClearText.Text = arabicUi ? "مسح الكل" : "Tout effacer";
        DoneText.Text = arabicUi ? "تم" : "Terminer";
    }

    private void BuildKeys()
    {
        UniformGrid[] rows = [KeyboardRow1, KeyboardRow2, KeyboardRow3, KeyboardRow4];
        for (var rowIndex = 0; rowIndex < KeyRows.Length; rowIndex++)
        {
            foreach (var key in KeyRows[rowIndex])
            {
                // Tag holds the text that Character_Click inserts, and Content is only the visible
                // label.
                var button = new Button { Content = key, Tag = key, Style = (Style)FindResource("ArabicKeyStyle") };
                AutomationProperties.SetName(button, key);
                button.Click += Character_Click;
                rows[rowIndex].Children.Add(button);
            }
        }
    }

    private void Character_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string value })
            Insert(value);
    }

    private void Insert(string value)
    {
        // The saved start and length are passed rather than the target's live selection; the
        // returned CaretIndex becomes the insertion point for the next key.
        var result = ArabicTextEditing.Insert(_target.Text, _selectionStart, _selectionLength, value);
        _target.Text = result.Text;
        _selectionStart = result.CaretIndex;
        _selectionLength = 0;
        RefreshPreview();
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        var result = ArabicTextEditing.Backspace(_target.Text, _selectionStart, _selectionLength);
        _target.Text = result.Text;
        _selectionStart = result.CaretIndex;
        _selectionLength = 0;
        RefreshPreview();
    }

    private void Space_Click(object sender, RoutedEventArgs e) => Insert(" ");

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The target is emptied directly, so the saved caret goes back to zero and stays in range
        // for the next insert.
        _target.Clear();
        _selectionStart = 0;
        _selectionLength = 0;
        RefreshPreview();
    }

    /// <summary>
    /// Each key already writes into the target, so closing commits nothing extra.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void RefreshPreview()
    {
        PreviewText.Text = _target.Text;
        // The clamp keeps the caret inside the text, so a saved start of 12 on a 5-character text
        // becomes 5.
        _target.CaretIndex = Math.Clamp(_selectionStart, 0, _target.Text.Length);
    }
}
