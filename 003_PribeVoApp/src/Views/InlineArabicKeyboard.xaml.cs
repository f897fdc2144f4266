/*
 * On-screen Arabic keyboard that edits one attached TextBox at a time. The constructor adds one
 * button per KeyRows entry to four UniformGrid rows. Attach points the keys at a target and sets
 * the control's own captions in Arabic or French. Each edit passes the target's text, caret and
 * selection to ArabicTextEditing and writes the returned text and caret back through ApplyEdit;
 * with no target attached, every edit button does nothing. Done and Collapse both raise
 * DoneRequested, which leaves hiding or detaching to the host.
 */
using PribeVo.App.Services;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PribeVo.App.Views;

public partial class InlineArabicKeyboard : UserControl
{
    /// <summary>
    /// Inner array i fills row panel i in BuildKeyboard, so there must be exactly four rows. Each
    /// entry's text becomes the key's Tag and is inserted whole, even when it is longer than one
    /// character.
    /// </summary>
    private static readonly string[][] KeyRows =
    [
        ["ض", "ص", "ث", "ق", "ف", "غ", "ع", "ه", "خ", "ح", "ج", "د"],
        ["ش", "س", "ي", "ب", "ل", "ا", "ت", "ن", "م", "ك", "ط"],
        ["ئ", "ء", "ؤ", "ر", "لا", "ى", "ة", "و", "ز", "ظ"],
        ["ذ", "أ", "إ", "آ", "ي", "ى", "ة", "ـ"]
    ];

    /// <summary>
    /// This is the only box the keys edit. Null means detached, and every handler then returns
    /// early.
    /// </summary>
    private TextBox? _target;
    private bool _isArabicChrome;

    public InlineArabicKeyboard()
    {
        InitializeComponent();
        BuildKeyboard();
    }

    public event EventHandler? DoneRequested;

    /// <summary>
    /// Calling Attach again replaces the previous target; only the target's text is changed, never
    /// its wiring.
    /// </summary>
    public void Attach(TextBox target, bool isArabicChrome, string fieldLabel)
    {
        ReleaseTarget();
        _target = target;
        _isArabicChrome = isArabicChrome;
        ApplyLanguage(fieldLabel);
    }

    public void ReleaseTarget()
    {
        _target = null;
    }

    private void ApplyLanguage(string fieldLabel)
    {
        TitleText.Text = _isArabicChrome ? "لوحة المفاتيح العربية" : "Clavier arabe";
        FieldCaptionText.Text = _isArabicChrome
            ? $"الحقل النشط: {fieldLabel}"
            : $"Champ actif : {fieldLabel}";
        SpaceText.Text = _isArabicChrome ? "مسافة" : "Espace";
        ClearText.Text = _isArabicChrome ? "مسح الكل" : "Tout effacer";
        DoneText.Text = _isArabicChrome ? "تم" : "Terminer";
        // Accessible names follow the chosen language, while each key's name set in BuildKeyboard
        // stays Arabic.
        AutomationProperties.SetName(this, TitleText.Text);
        AutomationProperties.SetName(InlineKeyboardCollapseButton,
            _isArabicChrome ? "إغلاق لوحة المفاتيح" : "Réduire le clavier");
        AutomationProperties.SetName(InlineKeyboardDoneButton, DoneText.Text);
    }

    private void BuildKeyboard()
    {
        // This runs in the constructor, so the InlineArabicKey style must be found in the
        // control's own or application resources at that point; otherwise FindResource throws.
        UniformGrid[] rowPanels = [KeyboardRow1, KeyboardRow2, KeyboardRow3, KeyboardRow4];
        for (var rowIndex = 0; rowIndex < rowPanels.Length; rowIndex++)
        {
            foreach (var character in KeyRows[rowIndex])
            {
                var key = new Button
                {
                    Content = character,
                    Tag = character,
                    Style = (Style)FindResource("InlineArabicKey")
                };
                AutomationProperties.SetName(key, $"حرف {character}");
                key.Click += Character_Click;
                rowPanels[rowIndex].Children.Add(key);
            }
        }
    }

    private void Character_Click(object sender, RoutedEventArgs e)
    {
        if (_target is null ||
            sender is not Button { Tag: string character })
        {
            return;
        }

        // The selection is passed with the caret so ArabicTextEditing can compute both the new
        // text and the caret position that ApplyEdit then applies.
        ApplyEdit(ArabicTextEditing.Insert(_target.Text, _target.SelectionStart, _target.SelectionLength, character));
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        if (_target is null)
        {
            return;
        }

        ApplyEdit(ArabicTextEditing.Backspace(_target.Text, _target.SelectionStart, _target.SelectionLength));
    }

    private void Space_Click(object sender, RoutedEventArgs e)
    {
        if (_target is null)
        {
            return;
        }

        ApplyEdit(ArabicTextEditing.Insert(_target.Text, _target.SelectionStart, _target.SelectionLength, " "));
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_target is null)
        {
            return;
        }

        // Clear empties the text directly instead of going through ArabicTextEditing and
        // ApplyEdit, then returns focus to the field.
        _target.Clear();
        _target.Focus();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Collapse_Click(object sender, RoutedEventArgs e)
    {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyEdit(ArabicTextEditResult edit)
    {
        if (_target is null)
        {
            return;
        }

        // The caret is set after Text, which replaces the whole content. A SelectionLength of 0
        // then leaves a plain caret, and Focus moves keyboard focus back from the clicked button
        // to the field.
        _target.Text = edit.Text;
        _target.SelectionStart = edit.CaretIndex;
        _target.SelectionLength = 0;
        _target.Focus();
    }
}
