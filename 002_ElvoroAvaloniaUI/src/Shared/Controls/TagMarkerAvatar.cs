using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using Elvoro.Rendering.Media.Phosphor;
using PhosphorGlyphs = Elvoro.AvaloniaUI.Shared.Media.Phosphor.PhosphorGlyphs;

namespace Elvoro.AvaloniaUI.Shared.Controls;

/// <summary>
/// A tag's marker as a small avatar: a rounded square filled with <see cref="MarkerBrush"/>
/// showing the marker's picture when it has one, else its <see cref="Glyph"/>, else the tag's
/// <see cref="Initial"/>. Rounding follows <see cref="TemplatedControl.CornerRadius"/>.
/// </summary>
public class TagMarkerAvatar : TemplatedControl
{
    public static readonly StyledProperty<IBrush?> MarkerBrushProperty =
        AvaloniaProperty.Register<TagMarkerAvatar, IBrush?>(nameof(MarkerBrush));

    /// <summary>An <see cref="ImageAsset"/> or a ready <see cref="IImage"/>.</summary>
    public static readonly StyledProperty<object?> MarkerImageProperty =
        AvaloniaProperty.Register<TagMarkerAvatar, object?>(nameof(MarkerImage));

    public static readonly StyledProperty<string?> InitialProperty =
        AvaloniaProperty.Register<TagMarkerAvatar, string?>(nameof(Initial));

    public static readonly StyledProperty<string?> GlyphProperty =
        AvaloniaProperty.Register<TagMarkerAvatar, string?>(nameof(Glyph));

    public static readonly StyledProperty<PhosphorWeight> GlyphWeightProperty =
        AvaloniaProperty.Register<TagMarkerAvatar, PhosphorWeight>(nameof(GlyphWeight), PhosphorWeight.Fill);

    private static readonly IBrush MarkOnFill = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255));

    static TagMarkerAvatar()
    {
        AffectsRender<TagMarkerAvatar>(MarkerBrushProperty, MarkerImageProperty, InitialProperty, GlyphProperty,
            GlyphWeightProperty, CornerRadiusProperty);
    }

    public TagMarkerAvatar()
    {
        CornerRadius = new CornerRadius(4);
    }

    public IBrush? MarkerBrush
    {
        get => GetValue(MarkerBrushProperty);
        set => SetValue(MarkerBrushProperty, value);
    }

    public object? MarkerImage
    {
        get => GetValue(MarkerImageProperty);
        set => SetValue(MarkerImageProperty, value);
    }

    public string? Initial
    {
        get => GetValue(InitialProperty);
        set => SetValue(InitialProperty, value);
    }

    public string? Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public PhosphorWeight GlyphWeight
    {
        get => GetValue(GlyphWeightProperty);
        set => SetValue(GlyphWeightProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        var shape = new RoundedRect(bounds, CornerRadius);
        if (MarkerBrush is { } fill)
            context.DrawRectangle(fill, null, shape);

        var side = Math.Min(bounds.Width, bounds.Height);
        if (ResolveImage(side) is { } image)
        {
            using (context.PushClip(shape))
                context.DrawImage(image, new Rect(image.Size), bounds);
            return;
        }

        var mark = !string.IsNullOrWhiteSpace(Glyph)
            ? PhosphorGlyphs.Format(Glyph, GlyphWeight, side * 0.62, MarkOnFill)
            : null;
        if (mark is null && !string.IsNullOrWhiteSpace(Initial))
        {
            mark = new FormattedText(
                Initial.Trim()[..1].ToUpperInvariant(),
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle.Normal, FontWeight.SemiBold),
                side * 0.55,
                MarkOnFill);
        }

        if (mark is not null)
        {
            var origin = new Point(
                (bounds.Width - mark.WidthIncludingTrailingWhitespace) / 2,
                (bounds.Height - mark.Height) / 2);
            context.DrawText(mark, origin);
        }
    }

    private IImage? ResolveImage(double side) => MarkerImage switch
    {
        IImage image => image,
        ImageAsset asset => AssetImageSource.ForDisplay(asset, side, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d),
        _ => null
    };
}
