/*
 * Runs the admin password-recovery dialog on top of a LoginViewModel. It can request a recovery
 * code as soon as the window loads. It also lets the user re-link the account through an
 * activation dialog and then asks for a fresh code. The code and new password go to the view
 * model, and DialogResult becomes true only when that call reports success. The code box is
 * trimmed to at most six digits, and a strength bar and label are recomputed on every password
 * change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Security;

namespace PribeVo.App.Views;

public partial class AdminRecoveryWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly bool _requestCodeOnOpen;

    public AdminRecoveryWindow(LoginViewModel viewModel, bool requestCodeOnOpen)
    {
        _viewModel = viewModel;
        _requestCodeOnOpen = requestCodeOnOpen;
        // Assigned before InitializeComponent so the XAML bindings resolve against the view model
        // from the start.
        DataContext = viewModel;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // When a code is requested on open, focus moves to the code box only after that request
        // finishes.
        if (_requestCodeOnOpen)
        {
            await SendCodeAsync();
            return;
        }

        OtpCodeBox.Focus();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e) => await SendCodeAsync();

    private async void ReconnectAccount_Click(object sender, RoutedEventArgs e)
    {
        var activationWindow = PribeVoActivationWindowFactory.Create(
            _viewModel.LicenseService,
            _viewModel.Language,
            this,
            false);
        // Anything other than an explicit true result, including null, leaves without reconnecting
        // or sending a code.
        if (activationWindow.ShowDialog() != true)
        {
            return;
        }

        // The view model learns of the reconnection before a new code is requested.
        await _viewModel.AccountReconnectedForRecoveryAsync();
        await SendCodeAsync();
    }

    private async Task SendCodeAsync()
    {
        await _viewModel.RequestRecoveryCodeAsync();
        OtpCodeBox.Focus();
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The single password box's value is passed for both password arguments.
        if (await _viewModel.ApplyRecoveryAsync(
                GetCode(),
                RecoveryPasswordBox.Password,
                RecoveryPasswordBox.Password))
        {
            DialogResult = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private string GetCode() => OtpCodeBox.Text;

    private void OtpCodeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Keeps only digits, then the first six; for example "12a-34 5678" becomes "123456".
        var digits = new string(OtpCodeBox.Text.Where(char.IsDigit).Take(6).ToArray());
        // Setting Text raises TextChanged again, and this equality check ends that second pass.
        if (string.Equals(OtpCodeBox.Text, digits, StringComparison.Ordinal))
        {
            return;
        }

        OtpCodeBox.Text = digits;
        // Replacing Text resets the caret, so it is moved back to the end.
        OtpCodeBox.CaretIndex = digits.Length;
    }

    private void RecoveryPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        var password = RecoveryPasswordBox.Password;
        var evaluation = PasswordPolicy.Evaluate(password);
        // Counts how many of the four character classes are present, giving 0 to 4.
        var score = new[]
        {
            evaluation.HasUppercase,
            evaluation.HasLowercase,
            evaluation.HasDigit,
            evaluation.HasSymbol
        }.Count(item => item);

        // Worked example: 8 characters with 3 classes gives 56 + 30 = 86, which shows as strong. 5
        // characters with 1 class gives 35 + 10 = 45, which shows as medium. An empty password
        // gives 0 and the neutral label.
        var strength = password.Length == 0
            ? 0
            : Math.Min(100, password.Length * 7 + score * 10);
        PasswordStrengthBar.Value = strength;
        PasswordStrengthText.Text = strength switch
        {
            >= 75 => _viewModel.Language["AccountPasswordStrong"],
            >= 45 => _viewModel.Language["AccountPasswordMedium"],
            > 0 => _viewModel.Language["AccountPasswordWeak"],
            _ => _viewModel.Language["AccountPasswordStrength"]
        };
    }
}
