// Stand-in for MaterialDesignThemes.Wpf: PackIcon draws the icon's path data taken from the Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Material.Icons;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// Draws one Material Design icon, filled with <see cref="Control.Foreground"/> and scaled to fit its size (16×16 unless
/// set). A kind that Material.Icons has no icon for draws nothing.
/// </summary>
public class PackIcon : Control
{
    /// <summary>Identifies the <see cref="Kind"/> dependency property.</summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind),
        typeof(PackIconKind),
        typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender, OnKindChanged));

    private Geometry? _geometry;

    /// <summary>The icon to draw.</summary>
    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var kind = (PackIconKind)e.NewValue;
        ((PackIcon)d)._geometry = Enum.IsDefined(kind)
                                  && Enum.TryParse(kind.ToString(), out MaterialIconKind iconKind)
                                  && Enum.IsDefined(iconKind)
            ? Geometry.Parse(MaterialIconDataProvider.GetData(iconKind))
            : null;
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size constraint) => new(16, 16);

    /// <inheritdoc />
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty)
        {
            InvalidateVisual();
        }
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_geometry is null)
        {
            return;
        }

        // The path data is drawn on a 24×24 grid: scale it uniformly and centre it.
        var scale = Math.Min(RenderSize.Width, RenderSize.Height) / 24;
        drawingContext.PushTransform(new MatrixTransform(
            scale, 0, 0, scale, (RenderSize.Width - 24 * scale) / 2, (RenderSize.Height - 24 * scale) / 2));
        drawingContext.DrawGeometry(Foreground, null, _geometry);
        drawingContext.Pop();
    }
}
