/*
 * Drives a WPF licence-activation dialog on top of an IWellaliaActivationService. The constructor
 * applies colours, fonts and localized text from WellaliaActivationWindowOptions and shows the
 * machine code. On load the window asks the service whether online activation is available and
 * switches the whole layout into online or offline mode. After that, only the matching activate
 * button is shown: offline installs a key or a licence file, online activates a key, and trial
 * signup creates an account and then activates online. Every async handler shares the
 * _isActivating flag, set through SetBusy, to refuse re-entry while a call is running, and reports
 * through SetStatus.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wellalia.Licensing.Wpf;

public partial class WellaliaActivationWindow : Window
{
    /// <summary>
    /// The service does all licence work; the window only collects input and shows results.
    /// </summary>
    private readonly IWellaliaActivationService _licenseService;
    private readonly WellaliaActivationWindowOptions _options;
    /// <summary>
    /// Set only by SetBusy. Every async click handler checks it first, so a second click during an
    /// await returns at once.
    /// </summary>
    private bool _isActivating;
    /// <summary>
    /// Guards Window_Loaded so the online check and the mode switch run only the first time Loaded
    /// fires.
    /// </summary>
    private bool _modeResolved;
    /// <summary>
    /// Chosen once by ApplyActivationMode. Activate_Click runs only when it is false and
    /// ActivateOnline_Click only when it is true, so each handler serves just its own mode.
    /// </summary>
    private bool _isOnlineMode;

    public WellaliaActivationWindow(
        IWellaliaActivationService licenseService,
        WellaliaActivationWindowOptions options)
    {
        _licenseService = licenseService;
        _options = options;
        // ApplyTheme and ApplyLanguage reach named elements such as RootContent and LogoImage,
        // which exist only after InitializeComponent, so this call must come first.
        InitializeComponent();
        ApplyTheme();
        ApplyLanguage();
        MachineCodeBox.Text = _licenseService.MachineCode;
    }

    private void ApplyTheme()
    {
        // A supplied FontFamilyOverride wins; otherwise a family is built from the FontFamily name
        // string.
        var fontFamily = _options.FontFamilyOverride
            ?? new System.Windows.Media.FontFamily(_options.FontFamily);
        FontFamily = fontFamily;
        // The font is set as the window property and as the inherited TextElement attached value
        // on the window and on RootContent, so text elements under either of them pick it up.
        SetValue(TextElement.FontFamilyProperty, fontFamily);
        RootContent.SetValue(TextElement.FontFamilyProperty, fontFamily);
        Resources["WellaliaPrimaryBrush"] = new SolidColorBrush(_options.PrimaryColor);
        // Darken multiplies each channel by 0.72, so a channel of 200 becomes 144.
        Resources["WellaliaPrimaryDarkBrush"] = new SolidColorBrush(Darken(_options.PrimaryColor, 0.72));
        // Lighten moves each channel 90% of the way to white: a channel of 100 becomes 100 + 155 ×
        // 0.90 = 239.5, stored as 239.
        Resources["WellaliaPrimarySubtleBrush"] = new SolidColorBrush(Lighten(_options.PrimaryColor, 0.90));
        Resources["WellaliaAccentBrush"] = new SolidColorBrush(_options.AccentColor);
        Resources["WellaliaAccentSubtleBrush"] = new SolidColorBrush(Lighten(_options.AccentColor, 0.88));

        // With no logo the fallback icon keeps its initial state; only a supplied image swaps
        // them.
        if (_options.Logo is not null)
        {
            LogoImage.Source = _options.Logo;
            LogoImage.Visibility = Visibility.Visible;
            FallbackLogoIcon.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyLanguage()
    {
        FlowDirection = _options.FlowDirection;
        // In right-to-left layouts the create-account button moves to the right edge.
        CreateAccountButton.HorizontalAlignment = _options.FlowDirection == FlowDirection.RightToLeft
            ? HorizontalAlignment.Right
            : HorizontalAlignment.Left;
        Title = _options.GetText("ActivationWindowTitle");
        TitleText.Text = _options.AppName;
        // A blank or whitespace subtitle falls back to the localized default text.
        SubtitleText.Text = string.IsNullOrWhiteSpace(_options.Subtitle)
            ? _options.GetText("ActivationWindowSubtitle")
            : _options.Subtitle;
        MethodTitleText.Text = _options.GetText("ActivationMethodTitle");
        // The hint texts set here are offline defaults. ApplyActivationMode replaces
        // MethodHintText, SerialKeyHintText and both footer hints once the mode is known.
        MethodHintText.Text = _options.GetText("ActivationOfflineHint");
        OfflineModeText.Text = _options.GetText("ActivationOfflineMode");
        OfflineHintText.Text = _options.GetText("ActivationSignedFileHint");
        OnlineModeText.Text = _options.GetText("ActivationOnlineMode");
        OnlineHintText.Text = _options.GetText("ActivationOnlineHint");
        FooterHintText.Text = _options.GetText("ActivationAutoRestartHint");
        BottomFooterHintText.Text = _options.GetText("ActivationReadyHint");
        MachineTitleText.Text = _options.GetText("MachineCode");
        MachineHintText.Text = _options.GetText("ActivationMachineHint");
        CopyButtonText.Text = _options.GetText("CopyMachineCode");
        ActivationTitleText.Text = _options.GetText("ActivationKey");
        SerialKeyHintText.Text = _options.GetText("ActivationOfflineKeyHint");
        OnlineProcedureTitleText.Text = _options.GetText("ActivationOnlineProcedureTitle");
        OnlineProcedureBodyText.Text = _options.GetText("ActivationOnlineProcedureBody");
        TrialFullNameLabelText.Text = _options.GetText("ActivationTrialFullName");
        TrialEmailLabelText.Text = _options.GetText("ActivationTrialEmail");
        TrialPasswordLabelText.Text = _options.GetText("ActivationTrialPassword");
        TrialConfirmPasswordLabelText.Text = _options.GetText("ActivationTrialConfirmPassword");
        TrialPhoneLabelText.Text = _options.GetText("ActivationTrialPhone");
        TrialCountryLabelText.Text = _options.GetText("ActivationTrialCountry");
        TrialVerificationHintText.Text = _options.GetText("ActivationTrialVerificationHint");
        CreateAccountButtonText.Text = _options.GetText("ActivationCreateAccount");
        // The create-account button is shown only when an account-creation URL is configured.
        CreateAccountButton.Visibility = _options.AccountCreationUrl is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        LicenseFileTitleText.Text = _options.GetText("ActivationLicenseFile");
        LicenseFileHintText.Text = _options.GetText("ActivationLicenseFileHint");
        ChooseFileText.Text = _options.GetText("ActivationChooseFile");
        ModeBadgeText.Text = _options.GetText("ActivationOffline");
        StatusText.Text = _options.GetText("ActivationOfflineAvailable");
        ExitButtonText.Text = _options.GetText("ActivationExit");
        ActivateOnlineButtonText.Text = _options.GetText("ActivationActivateOnline");
        ActivateButtonText.Text = _options.GetText("ActivationActivateOffline");
    }

    /// <summary>
    /// Runs the one-time mode choice. Both activate buttons are hidden until it finishes, so no
    /// activation can start before _isOnlineMode is settled.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_modeResolved)
        {
            return;
        }

        _modeResolved = true;
        ActivateButton.Visibility = Visibility.Collapsed;
        ActivateOnlineButton.Visibility = Visibility.Collapsed;

        try
        {
            SetBusy(true);
            SetStatus(_options.GetText("ActivationCheckingOnline"), true);
            // Any exception from the availability check is caught below and treated as "offline",
            // so the dialog still opens in a usable mode when the check fails.
            var onlineAvailable = await _licenseService.IsOnlineActivationAvailableAsync();
            ApplyActivationMode(onlineAvailable);
            SetStatus(_options.GetText(
                onlineAvailable ? "ActivationOnlineAvailable" : "ActivationOfflineAvailable"),
                true);
        }
        catch
        {
            ApplyActivationMode(false);
            SetStatus(_options.GetText("ActivationOfflineAvailable"), true);
        }
        finally
        {
            // The finally block re-enables the buttons whichever branch ran.
            SetBusy(false);
        }
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        // Focusing and selecting the text lets the user copy it by hand if the clipboard call
        // throws.
        MachineCodeBox.Focus();
        MachineCodeBox.SelectAll();

        try
        {
            Clipboard.SetText(MachineCodeBox.Text);
            SetStatus(_options.GetText("MachineCodeCopied"), true);
        }
        catch
        {
            SetStatus(_options.GetText("MachineCodeCopyFailed"), false);
        }
    }

    private void ChooseLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = _options.GetText("ActivationChooseFile"),
            Filter = _options.GetText("LicenseFileFilter")
        };

        // ShowDialog returns a nullable bool. Only an explicit true, the user confirming a file,
        // updates the path box; cancel leaves any earlier choice untouched.
        if (dialog.ShowDialog(this) == true)
        {
            LicensePathBox.Text = dialog.FileName;
            SetStatus(_options.GetText("ActivationLicenseFileSelected"), true);
        }
    }

    /// <summary>
    /// Creates a trial account through the service and, if a key comes back, activates it online
    /// straight away. Checks run in order: required fields, then password match, then length, so
    /// only the first failing rule is reported.
    /// </summary>
    private async void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_isActivating)
        {
            return;
        }

        var fullName = TrialFullNameBox.Text.Trim();
        var email = TrialEmailBox.Text.Trim();
        // Passwords are not trimmed, unlike the name and email, so leading or trailing spaces
        // count toward the match and length checks.
        var password = TrialPasswordBox.Password;
        var confirmPassword = TrialConfirmPasswordBox.Password;

        if (string.IsNullOrWhiteSpace(fullName)
            || string.IsNullOrWhiteSpace(email)
            || string.IsNullOrWhiteSpace(password))
        {
            SetStatus(_options.GetText("ActivationTrialRequired"), false);
            return;
        }

        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            SetStatus(_options.GetText("ActivationTrialPasswordMismatch"), false);
            return;
        }

        // Eight characters minimum: "abcdefg" (7) is rejected and "abcdefgh" (8) passes.
        if (password.Length < 8)
        {
            SetStatus(_options.GetText("ActivationTrialPasswordShort"), false);
            return;
        }

        try
        {
            SetBusy(true);
            SetStatus(_options.GetText("ActivationTrialCreating"), true);
            // The signup language is "ar" for right-to-left layouts and "fr" otherwise.
            var language = _options.FlowDirection == FlowDirection.RightToLeft ? "ar" : "fr";
            var response = await _licenseService.RequestTrialAccountAsync(
                fullName,
                email,
                password,
                TrialPhoneBox.Text,
                TrialCountryBox.Text,
                language);

            // A response counts as success only when it is marked created and carries a non-blank
            // key. Otherwise its Message is passed through GetText and shown as an error.
            if (!response.IsCreated || string.IsNullOrWhiteSpace(response.LicenseKey))
            {
                SetStatus(_options.GetText(response.Message), false);
                return;
            }

            // The new key is put in the key box first, so it stays visible for a later manual
            // attempt if the online activation below does not succeed.
            SerialKeyBox.Text = response.LicenseKey;
            SetStatus(_options.GetText("ActivationOnlineConnecting"), true);
            var activationResult = await _licenseService.ActivateOnlineAsync(response.LicenseKey);

            // Only a valid activation closes the dialog. An invalid result is not shown as an
            // error; the account-created message is shown instead, with the email-verification
            // wording when the response requires it.
            if (activationResult.IsValid)
            {
                SetStatus(_options.GetText("ActivationSuccess"), true);
                DialogResult = true;
                Close();
                return;
            }

            var statusMessage = response.RequiresEmailVerification
                ? _options.GetText("ActivationTrialCreatedVerifyEmail")
                : _options.GetText("ActivationTrialCreated");
            // When the response carries a verification code, it is appended to the status after a
            // localized label.
            if (!string.IsNullOrWhiteSpace(response.VerificationCodeForTesting))
            {
                statusMessage = $"{statusMessage} {_options.GetText("ActivationTrialTestingCode")}: {response.VerificationCodeForTesting}";
            }

            SetStatus(statusMessage, true);
        }
        catch
        {
            SetStatus(_options.GetText("ActivationTrialFailed"), false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Offline activation. When both a key and a file path are filled in, the key wins and the file
    /// path is ignored.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_isActivating)
        {
            return;
        }

        // Returns silently in online mode; the offline button is hidden there, so this covers only
        // stray invocations.
        if (_isOnlineMode)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SerialKeyBox.Text)
            && string.IsNullOrWhiteSpace(LicensePathBox.Text))
        {
            SetStatus(_options.GetText("ActivationKeyOrFileRequired"), false);
            return;
        }

        try
        {
            SetBusy(true);
            SetStatus(_options.GetText("ActivationOfflineActivating"), true);
            WellaliaLicenseValidationResult result;
            if (!string.IsNullOrWhiteSpace(SerialKeyBox.Text))
            {
                result = await _licenseService.InstallActivationKeyAsync(SerialKeyBox.Text);
            }
            else
            {
                result = await _licenseService.InstallLicenseFileAsync(LicensePathBox.Text);
            }

            // An invalid result keeps the dialog open and shows the service message through
            // GetText. Exceptions instead show the generic failure text followed by the exception
            // message.
            if (!result.IsValid)
            {
                SetStatus(_options.GetText(result.Message), false);
                return;
            }

            SetStatus(_options.GetText("ActivationSuccess"), true);
            // DialogResult true tells the code that opened the window with ShowDialog that
            // activation succeeded.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            SetStatus($"{_options.GetText("LicenseActivationFailed")}: {ex.Message}", false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Online activation with the serial key only. No licence file or machine code is used in this
    /// path.
    /// </summary>
    private async void ActivateOnline_Click(object sender, RoutedEventArgs e)
    {
        if (_isActivating)
        {
            return;
        }

        if (!_isOnlineMode)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SerialKeyBox.Text))
        {
            SetStatus(_options.GetText("ActivationOnlineKeyRequired"), false);
            return;
        }

        try
        {
            SetBusy(true);
            SetStatus(_options.GetText("ActivationOnlineConnecting"), true);
            var result = await _licenseService.ActivateOnlineAsync(SerialKeyBox.Text);

            if (!result.IsValid)
            {
                SetStatus(_options.GetText(result.Message), false);
                return;
            }

            SetStatus(_options.GetText("ActivationSuccess"), true);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            SetStatus($"{_options.GetText("ActivationOnlineFailed")}: {ex.Message}", false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // False tells the caller that the user left without activating.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Sets the shared busy flag and turns the activate and exit buttons on or off together with
    /// the wait cursor. The create-account button is not disabled here, so CreateAccount_Click
    /// relies on the _isActivating check alone.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _isActivating = isBusy;
        ActivateButton.IsEnabled = !isBusy;
        ActivateOnlineButton.IsEnabled = !isBusy;
        ExitButton.IsEnabled = !isBusy;
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Switches the whole layout between the two modes from one flag. Online shows the online card,
    /// the procedure panel and the online button; offline shows the offline card, the machine code,
    /// the licence-file picker and the offline button. It also removes the 18-unit spacing, which
    /// exists only in the offline layout.
    /// </summary>
    private void ApplyActivationMode(bool onlineAvailable)
    {
        _isOnlineMode = onlineAvailable;
        ModeBadgeText.Text = _options.GetText(
            onlineAvailable ? "ActivationOnline" : "ActivationOffline");
        ModeBadgeIcon.Kind = onlineAvailable
            ? MaterialDesignThemes.Wpf.PackIconKind.WifiCheck
            : MaterialDesignThemes.Wpf.PackIconKind.OfflineBolt;
        MethodHintText.Text = _options.GetText(
            onlineAvailable ? "ActivationOnlineHint" : "ActivationOfflineHint");
        SerialKeyHintText.Text = _options.GetText(
            onlineAvailable ? "ActivationOnlineKeyHint" : "ActivationOfflineKeyHint");
        FooterHintText.Text = _options.GetText(
            onlineAvailable ? "ActivationOnlineReadyHint" : "ActivationReadyHint");
        BottomFooterHintText.Text = _options.GetText(
            onlineAvailable ? "ActivationOnlineReadyHint" : "ActivationReadyHint");
        OnlineMethodCard.Visibility = onlineAvailable ? Visibility.Visible : Visibility.Collapsed;
        OfflineMethodCard.Visibility = onlineAvailable ? Visibility.Collapsed : Visibility.Visible;
        MachineCodeCard.Visibility = onlineAvailable ? Visibility.Collapsed : Visibility.Visible;
        LicenseFileHeader.Visibility = onlineAvailable ? Visibility.Collapsed : Visibility.Visible;
        LicenseFilePicker.Visibility = onlineAvailable ? Visibility.Collapsed : Visibility.Visible;
        OnlineProcedurePanel.Visibility = onlineAvailable ? Visibility.Visible : Visibility.Collapsed;
        LicenseFileHeaderGap.Height = onlineAvailable
            ? new GridLength(0)
            : new GridLength(18);
        ActivateOnlineButton.Visibility = onlineAvailable ? Visibility.Visible : Visibility.Collapsed;
        ActivateButton.Visibility = onlineAvailable ? Visibility.Collapsed : Visibility.Visible;
        StatusPanel.Margin = onlineAvailable
            ? new Thickness(0)
            : new Thickness(0, 18, 0, 0);
        // The selected card gets the subtle primary background and the primary border; the other
        // gets the plain card and border brushes.
        SetMethodCardStyle(OnlineMethodCard, onlineAvailable);
        SetMethodCardStyle(OfflineMethodCard, !onlineAvailable);
        OnlineMethodCheckIcon.Kind = onlineAvailable
            ? MaterialDesignThemes.Wpf.PackIconKind.CheckCircle
            : MaterialDesignThemes.Wpf.PackIconKind.CircleOutline;
        OfflineMethodCheckIcon.Kind = onlineAvailable
            ? MaterialDesignThemes.Wpf.PackIconKind.CircleOutline
            : MaterialDesignThemes.Wpf.PackIconKind.CheckCircle;
        // The muted, card, border, success and error brush keys are read from Resources but are
        // not set by ApplyTheme.
        OnlineMethodCheckIcon.Foreground = (System.Windows.Media.Brush)Resources[
            onlineAvailable ? "WellaliaPrimaryBrush" : "WellaliaMutedBrush"];
        OfflineMethodCheckIcon.Foreground = (System.Windows.Media.Brush)Resources[
            onlineAvailable ? "WellaliaMutedBrush" : "WellaliaPrimaryBrush"];
    }

    private void SetMethodCardStyle(FrameworkElement card, bool isSelected)
    {
        card.SetValue(
            System.Windows.Controls.Border.BackgroundProperty,
            Resources[isSelected ? "WellaliaPrimarySubtleBrush" : "WellaliaCardBrush"]);
        card.SetValue(
            System.Windows.Controls.Border.BorderBrushProperty,
            Resources[isSelected ? "WellaliaPrimaryBrush" : "WellaliaBorderBrush"]);
    }

    /// <summary>
    /// One status line serves every handler. isSuccess only picks the success or error brush,
    /// applied to both the text and its icon.
    /// </summary>
    private void SetStatus(string message, bool isSuccess)
    {
        StatusText.Text = message;
        var brush = isSuccess
            ? (System.Windows.Media.Brush)Resources["WellaliaSuccessBrush"]
            : (System.Windows.Media.Brush)Resources["WellaliaErrorBrush"];
        StatusText.Foreground = brush;
        StatusIcon.Foreground = brush;
    }

    /// <summary>
    /// Blends each channel toward 255 by amount, where 0 keeps the colour and 1 gives white. The
    /// clamp keeps amounts outside 0–1 within byte range, and the cast drops the fractional part.
    /// </summary>
    private static System.Windows.Media.Color Lighten(
        System.Windows.Media.Color color,
        double amount)
    {
        byte Mix(byte channel) =>
            (byte)Math.Clamp(channel + ((255 - channel) * amount), 0, 255);

        return System.Windows.Media.Color.FromRgb(Mix(color.R), Mix(color.G), Mix(color.B));
    }

    /// <summary>
    /// Scales each channel by amount, where 1 keeps the colour and 0 gives black. The clamp caps
    /// amounts above 1 at 255, so a channel of 200 with amount 1.5 becomes 255.
    /// </summary>
    private static System.Windows.Media.Color Darken(
        System.Windows.Media.Color color,
        double amount)
    {
        byte Mix(byte channel) =>
            (byte)Math.Clamp(channel * amount, 0, 255);

        return System.Windows.Media.Color.FromRgb(Mix(color.R), Mix(color.G), Mix(color.B));
    }
}
