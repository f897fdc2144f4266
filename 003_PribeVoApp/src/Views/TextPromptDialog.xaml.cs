/*
 * Asks for one line of text in a localized modal window; OK leaves DialogResult unset while the
 * trimmed input is empty, so whitespace alone keeps the dialog open.
 */
using System.Windows;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

/// <summary>
/// Closes with true only once some text is typed; the caller reads Text.
/// </summary>
public partial class TextPromptDialog : Window
{
    public TextPromptDialog(ILanguageService language, string title, string prompt)
    {
        InitializeComponent();
        FlowDirection = language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = title;
        PromptText.Text = prompt;
        CancelButton.Content = language["Cancel"];
        OkButton.Content = language["Confirm"];
        // Focus waits for Loaded, when the input box is part of the shown window.
        Loaded += (_, _) => InputBox.Focus();
    }

    public string Text => InputBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (Text.Length > 0)
            DialogResult = true;
    }
}
