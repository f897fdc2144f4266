/*
 * Exposes a PasswordBox's Password as a bindable attached string. Binding changes are written into
 * the box and each edit flows back, with a per-box flag keeping the two paths from echoing each
 * other.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PribeVo.App.Controls;

/// <summary>
/// Attached property that exposes PasswordBox.Password as a settable
/// string so it can participate in MVVM bindings. The user-typed value
/// flows back to the bound property on every PasswordChanged event.
/// </summary>
public static class PasswordBoxBinder
{
    /// <summary>
    /// Its change callback also attaches the PasswordChanged handler, so edits flow back only after
    /// this property first changes.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword",
            typeof(string),
            typeof(PasswordBoxBinder),
            new FrameworkPropertyMetadata(
                default(string?),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnBoundPasswordChanged));

    public static string GetBoundPassword(DependencyObject obj)
        => (string?)obj.GetValue(BoundPasswordProperty) ?? string.Empty;

    public static void SetBoundPassword(DependencyObject obj, string value)
        => obj.SetValue(BoundPasswordProperty, value);

    /// <summary>
    /// Set while a value is being copied in either direction.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(PasswordBoxBinder));

    private static bool GetIsUpdating(DependencyObject obj)
        => (bool)obj.GetValue(IsUpdatingProperty);

    private static void SetIsUpdating(DependencyObject obj, bool value)
        => obj.SetValue(IsUpdatingProperty, value);

    private static void OnBoundPasswordChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox pb) return;
        // Removing before re-adding keeps one handler per box and stops the Password assignment
        // below from raising OnPasswordChanged.
        pb.PasswordChanged -= OnPasswordChanged;
        var newValue = e.NewValue?.ToString() ?? string.Empty;
        // Skipped for echoes from OnPasswordChanged and for equal text; a null value counts as
        // empty.
        if (!GetIsUpdating(pb) && !string.Equals(pb.Password, newValue, StringComparison.Ordinal))
        {
            SetIsUpdating(pb, true);
            pb.Password = newValue;
            SetIsUpdating(pb, false);
        }
        pb.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox pb) return;
        // Raised so OnBoundPasswordChanged does not write this same text back into the box.
        SetIsUpdating(pb, true);
        SetBoundPassword(pb, pb.Password);
        SetIsUpdating(pb, false);
    }
}
