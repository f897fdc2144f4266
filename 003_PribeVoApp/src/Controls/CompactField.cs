using System.Windows;
using System.Windows.Controls;

namespace PribeVo.App.Controls;

/// <summary>
/// Unified labelled content slot for every form/screen.
/// Header = label, Content = input control (TextBox/ComboBox/DatePicker/...),
/// HelperText or ErrorText shown below the slot in a small, consistent style.
/// The look (height, gap, label color, border) is owned by CompactField.xaml
/// so all pages inherit a single field design.
/// </summary>
public sealed class CompactField : HeaderedContentControl
{
    /// <summary>
    /// A template-facing flag only; nothing in this class enforces it.
    /// </summary>
    public static readonly DependencyProperty IsRequiredProperty =
        DependencyProperty.Register(
            nameof(IsRequired),
            typeof(bool),
            typeof(CompactField),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Defaults to an empty string, not null, so the template only has to handle the empty case.
    /// </summary>
    public static readonly DependencyProperty HelperTextProperty =
        DependencyProperty.Register(
            nameof(HelperText),
            typeof(string),
            typeof(CompactField),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty ErrorTextProperty =
        DependencyProperty.Register(
            nameof(ErrorText),
            typeof(string),
            typeof(CompactField),
            new FrameworkPropertyMetadata(string.Empty));

    static CompactField()
    {
        // Points the default style key at this type so the theme style for CompactField supplies
        // the template. Without a matching style, the control draws nothing.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CompactField), new FrameworkPropertyMetadata(typeof(CompactField)));
    }

    public bool IsRequired
    {
        get => (bool)GetValue(IsRequiredProperty);
        set => SetValue(IsRequiredProperty, value);
    }

    public string HelperText
    {
        get => (string)GetValue(HelperTextProperty);
        set => SetValue(HelperTextProperty, value);
    }

    public string ErrorText
    {
        get => (string)GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }
}
