/*
 * Shows a newly issued temporary login name and password in a localized dialog that follows the
 * language's reading direction, lets the user copy both to the clipboard, and wipes the password
 * when the window closes. The constructor fills every label from the language service and the
 * credential event data. The copy handler builds its text from the stored name and password.
 * Closing blanks both the shown password and the stored one.
 */
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Services;
using System;
using System.Windows;
using System.Windows.Input;

namespace PribeVo.App.Views;

public partial class TemporaryCredentialWindow : Window
{
    private readonly ILanguageService _language;
    private readonly string _userName;
    /// <summary>
    /// Not readonly because OnClosed blanks it, after which the copy handler returns without doing
    /// anything.
    /// </summary>
    private string _password;

    public TemporaryCredentialWindow(ILanguageService language, TemporaryCredentialIssuedEventArgs credential)
    {
        InitializeComponent();
        _language = language;
        _userName = credential.UserName;
        _password = credential.Password;
        FlowDirection = language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = language["TemporaryCredentialTitle"];
        HeaderTitle.Text = language["TemporaryCredentialTitle"];
        HeaderSubtitle.Text = string.Format(language["TemporaryCredentialSubtitle"], credential.DisplayName);
        CredentialDescriptionText.Text = language["TemporaryCredentialDescription"];
        LoginIdentifierLabel.Text = language["LoginIdentifier"];
        LoginIdentifierText.Text = credential.UserName;
        TemporaryPasswordLabel.Text = language["NewTemporaryPassword"];
        TemporaryPasswordText.Text = credential.Password;
        FirstLoginText.Text = language["TemporaryCredentialFirstLogin"];
        OneTimeNoticeText.Text = language["TemporaryCredentialOneTime"];
        CloseButton.Content = language["Close"];
        CloseButton.ToolTip = language["Close"];
        CopyCredentialsButtonText.Text = language["TemporaryCredentialCopy"];
        CopyCredentialsButton.ToolTip = language["TemporaryCredentialCopy"];
        // Focus is moved only once the window has loaded, so keyboard input goes to the copy
        // button first.
        Loaded += (_, _) => CopyCredentialsButton.Focus();
    }

    private void CopyCredentials_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_password)) return;
        // Builds two lines, "<login label>: <name>" then "<password label>: <password>".
        var text = $"{_language["LoginIdentifier"]}: {_userName}{Environment.NewLine}{_language["NewTemporaryPassword"]}: {_password}";
        // The status line reports whether the clipboard write succeeded or failed, so a failure is
        // shown rather than lost.
        CopyStatusText.Text = ClipboardService.TrySetText(text) ? _language["TemporaryCredentialCopied"] : _language["ClipboardCopyFailed"];
        CopyStatusText.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marked handled so Escape goes no further once it has been used to close the window.
        e.Handled = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        TemporaryPasswordText.Text = string.Empty;
        _password = string.Empty;
        base.OnClosed(e);
    }
}
