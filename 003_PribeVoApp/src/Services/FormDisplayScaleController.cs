using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PribeVo.App.Services;

/// <summary>
/// Applies a form's display scale to an entry window: the window carries the value in
/// FormDisplayScale.Scale and its content is laid out through a ScaleTransform bound to it, so a
/// later change of the value rescales the open window.
/// </summary>
public static class FormDisplayScaleController
{
    public static void Attach(Window window, double scale = 1.0)
    {
        FormDisplayScale.SetScale(window, scale);
        if (window.Content is FrameworkElement)
        {
            BindContentScale(window);
        }
        else
        {
            // Content set after InitializeComponent is picked up once the window loads.
            window.Loaded += (_, _) => BindContentScale(window);
        }
    }

    private static void BindContentScale(Window window)
    {
        // A second Attach (a dialog attaches itself, then its opener applies the saved scale) only
        // changes the value; the transform bound the first time follows it.
        if (window.Content is not FrameworkElement root ||
            root.LayoutTransform is ScaleTransform current && BindingOperations.IsDataBound(current, ScaleTransform.ScaleXProperty))
        {
            return;
        }

        var transform = new ScaleTransform();
        var binding = new Binding { Source = window, Path = new PropertyPath(FormDisplayScale.ScaleProperty), Mode = BindingMode.OneWay };
        BindingOperations.SetBinding(transform, ScaleTransform.ScaleXProperty, binding);
        BindingOperations.SetBinding(transform, ScaleTransform.ScaleYProperty, binding);
        root.LayoutTransform = transform;
    }
}
