using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Shared.Controls;

/// <summary>
/// A square colour chip: <see cref="ColorHex"/> ("#RRGGBB" or "#AARRGGBB") filled into a
/// <see cref="Size"/> × <see cref="Size"/> square rounded by <see cref="TemplatedControl.CornerRadius"/>.
/// With <see cref="Outlined"/> (the default) a hairline stroke keeps light colours visible on
/// light chrome. A hex that does not parse draws nothing.
/// </summary>
public class ColorSwatch : TemplatedControl
{
    public static readonly StyledProperty<string?> ColorHexProperty =
        AvaloniaProperty.Register<ColorSwatch, string?>(nameof(ColorHex));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<ColorSwatch, double>(nameof(Size), 16);

    public static readonly StyledProperty<bool> OutlinedProperty =
        AvaloniaProperty.Register<ColorSwatch, bool>(nameof(Outlined), true);

    private IBrush? _stroke;

    static ColorSwatch()
    {
        AffectsMeasure<ColorSwatch>(SizeProperty);
        AffectsRender<ColorSwatch>(ColorHexProperty, OutlinedProperty, CornerRadiusProperty);
    }

    public ColorSwatch()
    {
        CornerRadius = new CornerRadius(4);
        this.GetResourceObservable("ControlStrokeColorDefaultBrush").Subscribe(new StrokeObserver(this));
    }

    public string? ColorHex
    {
        get => GetValue(ColorHexProperty);
        set => SetValue(ColorHexProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public bool Outlined
    {
        get => GetValue(OutlinedProperty);
        set => SetValue(OutlinedProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(0, 0, Size, Size);
        var radius = CornerRadius;
        var shape = new RoundedRect(bounds, radius);
        if (!string.IsNullOrWhiteSpace(ColorHex))
        {
            var fill = TagBrush.FromHex(ColorHex, Brushes.Transparent);
            context.DrawRectangle(fill, null, shape);
        }

        if (Outlined && _stroke is { } stroke)
        {
            context.DrawRectangle(null, new Pen(stroke, 1), new RoundedRect(bounds.Deflate(0.5), radius));
        }
    }

    private sealed class StrokeObserver(ColorSwatch owner) : IObserver<object?>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(object? value)
        {
            owner._stroke = value as IBrush;
            owner.InvalidateVisual();
        }
    }
}
