using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.Controls;

/// <summary>
/// Header strip used on every form/management section (Students, Trainers,
/// Monitors, Examiners, Vehicles, Staff, ...). Layout: icon + bold title +
/// optional hint text on the left, optional badge pill (e.g. "N entrees") on
/// the right. Compact height (~38 px content) so it does not eat the form's
/// vertical space.
/// </summary>
public sealed class FormSectionHeader : Control
{
    /// <summary>
    /// Header, Hint and Badge default to empty strings rather than null, so template bindings never
    /// receive null.
    /// </summary>
    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(
            nameof(Header),
            typeof(string),
            typeof(FormSectionHeader),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(
            nameof(Hint),
            typeof(string),
            typeof(FormSectionHeader),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(
            nameof(Badge),
            typeof(string),
            typeof(FormSectionHeader),
            new FrameworkPropertyMetadata(string.Empty));

    /// <summary>
    /// Information is the icon shown until a section sets its own.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(PackIconKind),
            typeof(FormSectionHeader),
            new FrameworkPropertyMetadata(PackIconKind.Information));

    static FormSectionHeader()
    {
        // Points the default style key at this type. The icon, title, hint and badge layout comes
        // entirely from the matching theme style; without that style, the header draws nothing.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FormSectionHeader), new FrameworkPropertyMetadata(typeof(FormSectionHeader)));
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public string Badge
    {
        get => (string)GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    public PackIconKind Icon
    {
        get => (PackIconKind)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
