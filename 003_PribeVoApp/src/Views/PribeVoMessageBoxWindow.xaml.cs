/*
 * Shows a custom message box that replaces the standard one. The constructor picks the label
 * language and whether the caption marks a deletion, then sets the icon, colours and the one or
 * two buttons. ConfigureButtons stores a default Result before the user acts. Closing by Escape or
 * the close button keeps that default, while the two click handlers overwrite it based on the
 * button set kept in _buttons. The card can be dragged from anywhere except a button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class PribeVoMessageBoxWindow : Window
{
    private readonly MessageBoxButton _buttons;
    /// <summary>
    /// True only when the application's main window flows right to left; with no application or
    /// main window it is false and labels fall back to French.
    /// </summary>
    private readonly bool _isArabic;
    /// <summary>
    /// Set when the trimmed caption equals one of the delete words, ignoring case; it changes the
    /// labels, style and focus only for OKCancel.
    /// </summary>
    private readonly bool _isDestructive;

    public MessageBoxResult Result { get; private set; }

    public PribeVoMessageBoxWindow(
        string message,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image)
    {
        InitializeComponent();
        _buttons = buttons;
        _isArabic = Application.Current?.MainWindow?.FlowDirection == FlowDirection.RightToLeft;
        _isDestructive = IsDestructiveCaption(caption);

        // An empty or blank caption shows the product name instead.
        CaptionText.Text = string.IsNullOrWhiteSpace(caption) ? "PribeVo" : caption;
        MessageText.Text = message;

        ConfigureIcon(image);
        ConfigureButtons(buttons);
    }

    private void ConfigureIcon(MessageBoxImage image)
    {
        // Any value other than Error, Warning or Question, including None, gets the information
        // icon.
        var (kind, foreground, background) = image switch
        {
            MessageBoxImage.Error => (MaterialDesignThemes.Wpf.PackIconKind.AlertCircleOutline, "#D14343", "#FFF0F0"),
            MessageBoxImage.Warning => (MaterialDesignThemes.Wpf.PackIconKind.AlertOutline, "#B7791F", "#FFF7E5"),
            MessageBoxImage.Question => (MaterialDesignThemes.Wpf.PackIconKind.HelpCircleOutline, "#234A76", "#EAF2F8"),
            _ => (MaterialDesignThemes.Wpf.PackIconKind.InformationOutline, "#24608F", "#EAF4FA")
        };

        StatusIcon.Kind = kind;
        StatusIcon.Foreground = Brush(foreground);
        IconSurface.Background = Brush(background);
        // The accent bar reuses the icon's foreground colour.
        AccentBar.Background = Brush(foreground);
    }

    private void ConfigureButtons(MessageBoxButton buttons)
    {
        // Only OK hides the second button; every other set shows two.
        SecondaryButton.Visibility = buttons == MessageBoxButton.OK
            ? Visibility.Collapsed
            : Visibility.Visible;

        switch (buttons)
        {
            case MessageBoxButton.YesNo:
            case MessageBoxButton.YesNoCancel:
                PrimaryButton.Content = _isArabic ? "نعم" : "Oui";
                SecondaryButton.Content = _isArabic ? "لا" : "Non";
                // Default No, so a dismissal counts as No; YesNoCancel shows no third button, and
                // its secondary button also yields No.
                Result = MessageBoxResult.No;
                break;

            case MessageBoxButton.OKCancel:
                PrimaryButton.Content = _isDestructive ? (_isArabic ? "حذف نهائي" : "Supprimer") : (_isArabic ? "تأكيد" : "Confirmer");
                SecondaryButton.Content = _isArabic ? "إلغاء" : "Annuler";
                // Default Cancel, so a dismissal counts as Cancel.
                Result = MessageBoxResult.Cancel;
                break;

            // OK and any other value land here, with a single button and a default of OK.
            default:
                PrimaryButton.Content = _isArabic ? "حسنًا" : "D’accord";
                Result = MessageBoxResult.OK;
                break;
        }

        // A destructive confirmation moves Enter and focus to the cancel button; FindResource
        // throws if DangerButton is not found.
        if (_isDestructive && buttons == MessageBoxButton.OKCancel)
        {
            PrimaryButton.Style = (Style)FindResource("DangerButton");
            PrimaryButton.IsDefault = false;
            SecondaryButton.IsDefault = true;
            SecondaryButton.Focus();
        }
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        // With OKCancel the primary button returns OK; with YesNo or YesNoCancel it returns Yes.
        Result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.Yes
            : MessageBoxResult.OK;
        Close();
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? MessageBoxResult.No
            : MessageBoxResult.Cancel;
        Close();
    }

    /// <summary>
    /// Leaves the default Result from ConfigureButtons.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            // Marked handled so the key goes no further; like the close button, Escape keeps the
            // default Result.
            e.Handled = true;
            Close();
        }
    }

    private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a button or its content are left alone, so a button click does not
        // start a drag.
        if (e.LeftButton == MouseButtonState.Pressed && !IsInsideButton(e.OriginalSource as DependencyObject))
            DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, the element itself included, and returns
    /// true at the first Button; it returns false for null or on reaching the root.
    /// </summary>
    private static bool IsInsideButton(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is Button)
                return true;

            element = VisualTreeHelper.GetParent(element);
        }

        return false;
    }

    private static SolidColorBrush Brush(string color)
        => new((Color)ColorConverter.ConvertFromString(color));

    private static bool IsDestructiveCaption(string caption)
    {
        // A null caption becomes empty, matches nothing, and so is not destructive.
        var normalized = (caption ?? string.Empty).Trim();
        return normalized.Equals("حذف", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Supprimer", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Delete", StringComparison.OrdinalIgnoreCase);
    }
}
