/*
 * Asks for a new password twice, checks the policy first and then that both entries match, and
 * closes with true only when both pass; errors are shown in place and keep the window open. Texts
 * come from the language service.
 */
using System.Windows;
using PribeVo.Core.Security;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

/// <summary>
/// Asks for a new password and its confirmation; closes with true once both match and the
/// password policy accepts them. The caller saves NewPassword.
/// </summary>
public partial class PasswordChangeDialog : Window
{
    private readonly ILanguageService _language;

    public PasswordChangeDialog(ILanguageService language)
    {
        _language = language;
        InitializeComponent();
        FlowDirection = language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The window title and the heading show the same text.
        Title = TitleText.Text = language["PasswordChangeRequiredBeforeLogin"];
        PasswordLabel.Text = language["NewPassword"];
        ConfirmationLabel.Text = language["ConfirmPassword"];
        CancelButton.Content = language["Cancel"];
        SaveButton.Content = language["Save"];
        // Focus is set once the window has loaded.
        Loaded += (_, _) => PasswordBox.Focus();
    }

    public string NewPassword => PasswordBox.Password;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The policy runs first, so a short password reports that error even if the confirmation
        // differs.
        if (!PasswordPolicy.IsAcceptable(PasswordBox.Password))
        {
            ErrorText.Text = _language["PasswordTooShort"];
            return;
        }

        // Ordinal comparison: the two entries must match exactly, case included.
        if (!string.Equals(PasswordBox.Password, ConfirmationBox.Password, StringComparison.Ordinal))
        {
            ErrorText.Text = _language["LocalRecoveryPasswordMismatch"];
            return;
        }

        DialogResult = true;
    }
}
