/*
 * Builds an app-branded licensing activation window. It resolves a font, fills an options object
 * with branding, a sign-up link that carries the current culture, and callbacks into the language
 * service. It then constructs the window and attaches an owner if one is given. The callbacks read
 * language state when they are invoked, not once here, so later culture switches are visible
 * through them.
 */
using System.Windows;
using Wellalia.Licensing;
using Wellalia.Licensing.Wpf;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public static class PribeVoActivationWindowFactory
{
    public static WellaliaActivationWindow Create(
        WellaliaLocalLicenseService licenseService,
        ILanguageService languageService,
        Window? owner = null,
        bool startInSignUpMode = false)
    {
        // Uses the application's "App.Font" resource when present; falls back to a fixed font
        // stack if there is no current Application, the key is missing, or the resource is not a
        // FontFamily.
        var fontFamily = Application.Current?.TryFindResource("App.Font") as System.Windows.Media.FontFamily
            ?? new System.Windows.Media.FontFamily("pack://application:,,,/PribeVo.App;component/Assets/Fonts/#Inter, pack://application:,,,/PribeVo.App;component/Assets/Fonts/#Cairo, Aptos, Segoe UI Variable Text, Segoe UI");

        // FlowDirection is fixed at creation time, whereas CurrentFlowDirection and CurrentCulture
        // query the language service each time they are called.
        var options = new WellaliaActivationWindowOptions
        {
            AppName = languageService["AppName"],
            FlowDirection = languageService.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            FontFamily = fontFamily.Source,
            FontFamilyOverride = fontFamily,
            PrimaryColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E3A5F")!,
            AccentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#C28A2E")!,
            Logo = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/PribeVo.App;component/Assets/BrandLogo/pribevo-driving-school-logo-2048.png")),
            UseImmersiveAccountLayout = true,
            UseDarkAccountTheme = false,
            StartInSignUpMode = startInSignUpMode,
            AccountCreationUrl = new Uri($"https://wellalia.com/user/signup?lang={Uri.EscapeDataString(languageService.CurrentCulture)}"),
            Text = key => languageService[key],
            CurrentCulture = () => languageService.CurrentCulture,
            CurrentFlowDirection = () => languageService.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            SwitchCulture = languageService.SwitchTo
        };

        var window = new WellaliaActivationWindow(licenseService, options);
        // With no owner, Owner stays unset.
        if (owner is not null)
        {
            window.Owner = owner;
        }

        return window;
    }
}
