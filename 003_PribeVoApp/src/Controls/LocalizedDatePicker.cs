using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using PribeVo.App.Services;

namespace PribeVo.App.Controls;

/// <summary>
/// Calendar-only WPF picker with an explicit localized placeholder.
///
/// WPF's watermark is an overlay attached to <c>PART_TextBox</c>.
/// MaterialDesign replaces the visual template at runtime, so the
/// placeholder is mirrored into both the watermark host (when present) and
/// the text box Tag after each application of its current template.
/// </summary>
public sealed class LocalizedDatePicker : DatePicker
{
    /// <summary>
    /// Popup root that already carries the scale bindings. Comparing against it makes repeated
    /// calls no-ops until the template supplies a new root.
    /// </summary>
    private FrameworkElement? _calendarPopupRoot;

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(
            nameof(Placeholder),
            typeof(string),
            typeof(LocalizedDatePicker),
            new PropertyMetadata(string.Empty, OnPlaceholderChanged));

    /// <summary>Localized text shown when <see cref="DatePicker.SelectedDate"/> is null.</summary>
    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public LocalizedDatePicker()
    {
        // Runs again on Loaded in case the text box did not exist yet when the template was
        // applied.
        Loaded += (_, _) => ApplyLocalizedPlaceholder();
        // The popup child may only exist once the calendar opens. Each open checks again, and the
        // reference check keeps setup to once per root.
        CalendarOpened += (_, _) => ApplyCalendarPopupScale();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ApplyLocalizedPlaceholder();
        ApplyCalendarPopupScale();

        // MaterialDesign may finish its template subtree after our own
        // OnApplyTemplate returns. The second pass is deliberately cheap and
        // idempotent.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                ApplyLocalizedPlaceholder();
                ApplyCalendarPopupScale();
            }));
    }

    private static void OnPlaceholderChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs e)
    {
        if (dependencyObject is LocalizedDatePicker picker)
        {
            picker.ApplyLocalizedPlaceholder();
        }
    }

    private void ApplyLocalizedPlaceholder()
    {
        // Before a template is applied there is no text box; a Placeholder set earlier is picked
        // up on the next template pass.
        if (GetTemplateChild("PART_TextBox") is not DatePickerTextBox textBox) return;

        // Apply the text box template first so its watermark part exists,
        // then mirror the same value into both the Tag and the watermark.
        textBox.ApplyTemplate();
        textBox.Tag = Placeholder;
        if (textBox.Template.FindName("PART_Watermark", textBox) is ContentControl watermark)
        {
            watermark.Content = Placeholder;
        }
    }

    private void ApplyCalendarPopupScale()
    {
        // The DatePicker PART_Popup is a WPF Popup, not a descendant of the
        // parent form's FrameworkElement tree, so it does not inherit the
        // form scale. Keep the popup root live-synchronized with the owning
        // field and compose with any transform already supplied by the active
        // style without replacing or accumulating a ScaleTransform per open.
        if (GetTemplateChild("PART_Popup") is not Popup popup ||
            popup.Child is not FrameworkElement popupRoot ||
            ReferenceEquals(_calendarPopupRoot, popupRoot))
        {
            return;
        }

        _calendarPopupRoot = popupRoot;
        // The attached scale is bound as well, so elements inside the popup that read
        // FormDisplayScale see the owning field's value.
        BindingOperations.SetBinding(
            popupRoot,
            FormDisplayScale.ScaleProperty,
            CreateFormScaleBinding());

        // Both axes follow the field's scale through bindings, so later scale changes need no
        // second call.
        var scaleTransform = new ScaleTransform();
        BindingOperations.SetBinding(
            scaleTransform,
            ScaleTransform.ScaleXProperty,
            CreateFormScaleBinding());
        BindingOperations.SetBinding(
            scaleTransform,
            ScaleTransform.ScaleYProperty,
            CreateFormScaleBinding());

        // The style's transform may be frozen or shared, so it is copied before joining the group.
        // An identity transform is simply replaced.
        if (popupRoot.LayoutTransform is { } currentTransform &&
            !currentTransform.Value.IsIdentity)
        {
            var composed = new TransformGroup();
            composed.Children.Add(currentTransform.CloneCurrentValue());
            composed.Children.Add(scaleTransform);
            popupRoot.LayoutTransform = composed;
        }
        else
        {
            popupRoot.LayoutTransform = scaleTransform;
        }
    }

    private Binding CreateFormScaleBinding()
    {
        // "(0)" refers to the first property passed to PropertyPath, the attached
        // FormDisplayScale.Scale of this picker.
        return new Binding
        {
            Source = this,
            Path = new PropertyPath("(0)", FormDisplayScale.ScaleProperty),
            Mode = BindingMode.OneWay
        };
    }
}
