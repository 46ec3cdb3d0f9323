using System;
using System.Linq;
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>Base for the analytics compositor models: the shared camera/suspend/size preamble, the <c>ChartEffectsMsg</c> arm and the <c>ChartPaletteMsg</c> arm feeding every palette token to subclasses;
/// <c>WorldToScreen</c>/<c>ScreenToWorld</c>/<c>IsVisible</c>; <c>DrawLabel</c> the scaled/screen-space text drawer; the
/// <c>SkiaFontCache</c>/<c>FallbackTextDrawer.RunCache</c> primitives with their fallback close-over constructed once; <c>FitLabel</c>; <c>Dispose</c>.
/// <see cref="HandleCore"/>/<see cref="RenderContent"/>/<see cref="DisposeLeafResources"/> are the contract.
/// </summary>
public abstract class ChartFrameModelBase : IDisposable
{
    // Constructed once so the fallback close-over below stays a matched pair.
    private readonly Func<SKTypeface, float, SKFont> _resolveFallbackFont;
    /// <summary>
    /// Guards Dispose so a second call is a no-op; the caches and effect stack are released only
    /// once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Shared by label, glyph and fallback fonts; 128 is its capacity argument.
    /// </summary>
    private readonly SkiaFontCache _fontCache = new SkiaFontCache(128);
    private readonly FallbackTextDrawer.RunCache _labelRuns = new FallbackTextDrawer.RunCache();
    private readonly FrameMessagePrelude _prelude = new FrameMessagePrelude();

    /// <summary>
    /// Default colours until the first ChartPaletteMsg arrives; each is overwritten there.
    /// </summary>
    private SKColor _axisColor = new SKColor(255, 255, 255, 150);
    private SKColor _gridColor = new SKColor(255, 255, 255, 40);
    private SKColor _labelColor = new SKColor(255, 255, 255, 220);
    private SKColor _graphNodeColor = new SKColor(122, 163, 204);
    private SKColor _graphEdgeColor = new SKColor(95, 181, 168);
    private SKColor _seriesPrimaryColor = new SKColor(122, 163, 204);
    private SKColor _seriesSecondaryColor = new SKColor(130, 190, 138);
    private SKColor _status1Color = new SKColor(240, 214, 160);
    private SKColor _status2Color = new SKColor(224, 174, 100);
    private SKColor _status3Color = new SKColor(201, 130, 62);
    private SKColor _status4Color = new SKColor(165, 94, 44);
    private SKColor _positiveColor = new SKColor(111, 191, 107);
    private SKColor _negativeColor = new SKColor(221, 92, 74);
    private SKColor _neutralColor = new SKColor(192, 186, 176);
    private SKColor _emptyCellColor = new SKColor(150, 150, 150, 28);
    private SKColor _selectionRingColor = new SKColor(255, 255, 255, 235);
    private SKColor _contentSurfaceColor = new SKColor(42, 42, 42);
    private SKColor _inverseLabelColor = new SKColor(28, 28, 28);
    private SKColor _accentColor = new SKColor(122, 163, 204);
    private SKColor _zeroLineColor = new SKColor(255, 255, 255, 110);

    protected ChartFrameModelBase()
    {
        _resolveFallbackFont = GetFallbackFont;
    }

    /// <summary>Command batches the model does not understand.</summary>
    protected abstract bool HandleCore(object message);

    /// <summary>The model's content draw. (<c>Render</c> runs the shared
    /// <c>Suspended</c> gate first, so implementations do not repeat it.)</summary>
    protected abstract void RenderContent(SKCanvas canvas);

    /// <summary>The camera the preamble maintains — read in the kind's frame sweeps and hit tests.</summary>
    protected CameraState Camera => _prelude.Camera;

    /// <summary>True between Stop and MachineInit.</summary>
    public bool Suspended => _prelude.Suspended;

    /// <summary>The control width in device-independent pixels.</summary>
    protected double Width => _prelude.Width;

    /// <summary>The control height in device-independent pixels.</summary>
    protected double Height => _prelude.Height;

    /// <summary>Device pixels per logical pixel; label/effect pixel sizes divide by it so their apparent size is display-independent.</summary>
    protected double RenderScaling => _prelude.RenderScaling > 0 ? _prelude.RenderScaling : 1.0;

    /// <summary>Number of effect channels currently held.</summary>
    public int EffectChannelCount => Effects.ChannelCount;

    /// <summary>Item count of the loaded scene; 0 unless a model overrides it.</summary>
    public virtual int ItemCount => 0;

    /// <summary>The current effect spec for a channel (null when none) — for hover/selection overlays
    /// that draw from the same effect source as the main canvas and so can't drift from it.</summary>
    public ItemEffectSpec? EffectSpecOf(string channel) => Effects.SpecOf(channel);

    /// <summary>The per-item effect channels — the substrate behind every model's effect handling.</summary>
    [field: AuditedCacheExemption("Render-thread item-effect stack: its internal channel table is snap-and-replace per ChartEffectsMsg (see ItemEffectStack<TKey>.Set), the same shape already accepted for the workspace's Guid-keyed stack.")]
    private protected ItemEffectStack<ChartDatumKey> Effects { get; } = new();

    protected SKColor ThemedAxisColor => _axisColor;
    protected SKColor ThemedGridColor => _gridColor;
    protected SKColor ThemedZeroLineColor => _zeroLineColor;
    protected SKColor ThemedLabelColor => _labelColor;
    protected SKColor ThemedGraphNodeColor => _graphNodeColor;
    protected SKColor ThemedGraphEdgeColor => _graphEdgeColor;
    protected SKColor ThemedSeriesPrimaryColor => _seriesPrimaryColor;
    protected SKColor ThemedSeriesSecondaryColor => _seriesSecondaryColor;
    protected SKColor ThemedStatus1Color => _status1Color;
    protected SKColor ThemedStatus2Color => _status2Color;
    protected SKColor ThemedStatus3Color => _status3Color;
    protected SKColor ThemedStatus4Color => _status4Color;
    protected SKColor ThemedPositiveColor => _positiveColor;
    protected SKColor ThemedNegativeColor => _negativeColor;
    protected SKColor ThemedNeutralColor => _neutralColor;
    protected SKColor ThemedEmptyCellColor => _emptyCellColor;
    protected SKColor ThemedSelectionRingColor => _selectionRingColor;
    protected SKColor ThemedContentSurfaceColor => _contentSurfaceColor;
    protected SKColor ThemedInverseLabelColor => _inverseLabelColor;
    protected SKColor ThemedAccentColor => _accentColor;

    /// <summary>
    /// Picks whichever of the label and inverse-label colours suits the fill's luminance, keeping
    /// the caller's alpha. It ranks the two by their own luminance, so it still works when a theme
    /// makes the label colour the darker one.
    /// </summary>
    protected SKColor ThemedContrastingLabelColor(SKColor fill, byte alpha)
    {
        double fillLuminance = ColorContrastEngine.RelativeLuminance(fill.Red / 255d, fill.Green / 255d, fill.Blue / 255d);
        double lightLuminance = ColorContrastEngine.RelativeLuminance(ThemedLabelColor.Red / 255d, ThemedLabelColor.Green / 255d, ThemedLabelColor.Blue / 255d);
        double darkLuminance = ColorContrastEngine.RelativeLuminance(ThemedInverseLabelColor.Red / 255d, ThemedInverseLabelColor.Green / 255d, ThemedInverseLabelColor.Blue / 255d);
        // first is always the darker of the two theme colours and second the lighter, whichever
        // token holds which.
        SKColor first = lightLuminance <= darkLuminance ? ThemedLabelColor : ThemedInverseLabelColor;
        SKColor second = lightLuminance > darkLuminance ? ThemedLabelColor : ThemedInverseLabelColor;
        SKColor preferred = ColorContrastEngine.PrefersDarkText(fillLuminance) ? first : second;
        return new SKColor(preferred.Red, preferred.Green, preferred.Blue, alpha);
    }

    /// <summary>Shared command preamble, the effects arm, the palette arm, then <see cref="HandleCore"/> for the kind's own batches.</summary>
    public bool Handle(object message)
    {
        // The shared camera/suspend/size messages are consumed first and never reach the effects,
        // palette or subclass arms.
        if (_prelude.HandleCommon(message))
        {
            return true;
        }

        switch (message)
        {
            case ChartEffectsMsg effects:
                // A null spec passes through as null rather than being normalized; the current
                // render tick stamps the change so animation timing starts from now.
                Effects.Set(effects.Channel, effects.Spec is null ? null : NormalizeEffectSpec(effects.Spec), effects.Ids, RenderClock.NowTicks);
                return true;
            case ChartPaletteMsg palette:
                // Theme tokens — the one place the kinds' themed colours come from.
                _axisColor = ToSkColor(palette.Axis);
                _gridColor = ToSkColor(palette.Grid);
                _zeroLineColor = ToSkColor(palette.ZeroLine);
                _labelColor = ToSkColor(palette.Label);
                _graphNodeColor = ToSkColor(palette.GraphNode);
                _graphEdgeColor = ToSkColor(palette.GraphEdge);
                _seriesPrimaryColor = ToSkColor(palette.SeriesPrimary);
                _seriesSecondaryColor = ToSkColor(palette.SeriesSecondary);
                _status1Color = ToSkColor(palette.Status1);
                _status2Color = ToSkColor(palette.Status2);
                _status3Color = ToSkColor(palette.Status3);
                _status4Color = ToSkColor(palette.Status4);
                _positiveColor = ToSkColor(palette.Positive);
                _negativeColor = ToSkColor(palette.Negative);
                _neutralColor = ToSkColor(palette.Neutral);
                _emptyCellColor = ToSkColor(palette.EmptyCell);
                _selectionRingColor = ToSkColor(palette.SelectionRing);
                _contentSurfaceColor = ToSkColor(palette.ContentSurface);
                _inverseLabelColor = ToSkColor(palette.InverseLabel);
                _accentColor = ToSkColor(palette.Accent);
                // Runs after every token is assigned, so an override sees the complete new
                // palette.
                OnPaletteChanged();
                return true;
            default:
                return HandleCore(message);
        }
    }

    protected static SKColor ToSkColor(RgbaColor color) => new SKColor(color.R, color.G, color.B, color.A);

    private ItemEffectSpec NormalizeEffectSpec(ItemEffectSpec spec)
    {
        // Built from the selection-ring colour as held at the moment the effect arrives; a later
        // palette change does not rewrite effects already set.
        RgbaColor selectionRing = RgbaColor.FromArgb(_selectionRingColor.Alpha, _selectionRingColor.Red, _selectionRingColor.Green, _selectionRingColor.Blue);
        return spec with
        {
            BorderColor = NormalizeWhite(spec.BorderColor, selectionRing),
            BorderFill = NormalizeWhite(spec.BorderFill, selectionRing),
            GlowColor = NormalizeWhite(spec.GlowColor, selectionRing),
            Overlay = NormalizeWhite(spec.Overlay, selectionRing),
        };
    }

    private static RgbaColor? NormalizeWhite(RgbaColor? color, RgbaColor replacement)
    {
        if (color is not RgbaColor value)
        {
            return null;
        }

        // Only pure white (R, G and B all 255) is swapped for the theme's selection-ring RGB, and
        // the original alpha is kept. For example, white at alpha 128 becomes the ring colour at
        // alpha 128.
        return value.R == 255 && value.G == 255 && value.B == 255 ? RgbaColor.FromArgb(value.A, replacement.R, replacement.G, replacement.B) : value;
    }

    protected virtual void OnPaletteChanged() { }

    /// <summary>Runs <see cref="RenderContent"/> unless the model is suspended; a suspended model draws nothing.</summary>
    public void Render(SKCanvas canvas)
    {
        if (_prelude.Suspended)
        {
            return;
        }

        RenderContent(canvas);
    }

    public virtual bool ShouldAnimate(long nowTicks)
    {
        if (Suspended)
        {
            return false;
        }

        // A suspended model never asks for frames, even while effects are mid-animation.
        return Effects.ShouldAnimate(nowTicks);
    }

    protected SKRect WorldToScreen(Rect world) => Camera.ScreenRect(world);

    protected SKPoint WorldToScreen(PointD world) => Camera.ScreenPoint(new PointD(world.X, world.Y));

    protected PointD ScreenToWorld(float screenX, float screenY)
    {
        // Inverse of the camera transform: world = (screen - offset) / scale. For example, with
        // offset 100 and scale 2, screen x 300 maps to world x 100.
        return new PointD((screenX - Camera.OffsetX) / Camera.Scale, (screenY - Camera.OffsetY) / Camera.Scale);
    }

    protected bool IsVisible(Rect world)
    {
        SKRect rect = WorldToScreen(world);
        // Inclusive edges, so a rect that only touches the control border still counts as visible.
        return rect.Right >= 0 && rect.Left <= Width && rect.Bottom >= 0 && rect.Top <= Height;
    }

    /// <summary>Draws text. Scene-space (<paramref name="screenSpace"/> false): the point is
    /// transformed and the font size scaled by the camera. Screen-space: point and font size are taken as-is.
    /// <paramref name="bold"/> draws with the bold face of the same family.</summary>
    protected void DrawLabel(SKCanvas canvas, string text, float x, float baseline, float fontSize, SKPaint paint, SKTextAlign align = SKTextAlign.Left, bool screenSpace = false, bool bold = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        SKPoint screen = screenSpace ? new SKPoint(x, baseline) : WorldToScreen(new PointD(x, baseline));
        float size = screenSpace ? fontSize : fontSize * (float)Camera.Scale;
        // Text that shrinks to almost nothing when zoomed out is skipped instead of being drawn
        // with a degenerate font.
        if (size <= 0.01f)
        {
            return;
        }

        SKFont font = GetFont(size, bold);
        float drawX = screen.X;
        if (align != SKTextAlign.Left)
        {
            // The width is measured with the same run cache and family used for drawing, so centre
            // and right alignment match the drawn text.
            float width = _labelRuns.MeasureCached(text, _prelude.FontFamily, font);
            drawX = align == SKTextAlign.Center ? screen.X - width / 2 : screen.X - width;
        }

        _labelRuns.DrawText(canvas, text, drawX, screen.Y, font, paint, _prelude.FontFamily, _resolveFallbackFont);
    }

    /// <summary>Cached font at the model's font family. Size is quantized to whole units (floor 1)
    /// so nearby sizes share cache entries.</summary>
    protected SKFont GetFont(float size, bool bold = false) => _fontCache.GetFont(_prelude.FontFamily, QuantizeFontSize(size), bold);

    /// <summary>The cache quantizer behind <see cref="GetFont(float, bool)"/> — whole units, floor 1.</summary>
    public static float QuantizeFontSize(double size) => MathF.Max(1f, MathF.Round((float)size));

    /// <summary>Elides <paramref name="text"/> so it fits in <paramref name="maximumWidth"/> pixels at
    /// <paramref name="font"/>: returns <c>text</c> itself when it fits, a shortened candidate ending in "...",
    /// or "" when not even the ellipsis fits.</summary>
    protected static string FitLabel(SKFont font, string text, double maximumWidth)
    {
        ArgumentNullException.ThrowIfNull(font);
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        if (maximumWidth <= 0)
        {
            return string.Empty;
        }

        // Fits as-is: the original instance is returned, with no ellipsis added.
        if (font.MeasureText(text, null) <= maximumWidth)
        {
            return text;
        }

        // When even "..." alone overflows, returning "" avoids producing a label wider than the
        // limit.
        if (font.MeasureText("...", null) > maximumWidth)
        {
            return string.Empty;
        }

        string fitted = text;
        // Drops one trailing char at a time and remeasures with the ellipsis; the cost is linear
        // in the text length times a measure call.
        while (fitted.Length > 0 && font.MeasureText(fitted + "...", null) > maximumWidth)
        {
            fitted = fitted[..^1];
        }

        // This branch is reachable only because "..." was shown to fit above, so the result never
        // exceeds maximumWidth.
        return fitted.Length == 0 ? "..." : fitted + "...";
    }

    /// <summary>Typeface-explicit cached font for systems that derive a family variant from a base typeface rather than by name.</summary>
    protected SKFont GetFont(SKTypeface typeface, float size) => _fontCache.GetFont(typeface, size);

    /// <summary>Draws one Phosphor glyph centered on <paramref name="centerX"/>/<paramref name="centerY"/>, ink-centered via
    /// the measured glyph bounds, at <paramref name="diameterPx"/>. <paramref name="tint"/> is assigned to
    /// <paramref name="reusablePaint"/>'s <c>Color</c>.</summary>
    protected void DrawGlyphIcon(SKCanvas canvas, string glyph, PhosphorWeight weight, SKColor tint, float centerX, float centerY, float diameterPx, SKPaint reusablePaint)
    {
        // Non-positive or tiny diameters draw nothing.
        if (diameterPx <= 0.01f)
        {
            return;
        }

        SKFont font = GetFont(PhosphorGlyphs.SkiaTypeface(weight), diameterPx);
        reusablePaint.Color = tint;
        font.MeasureText(glyph, out SKRect bounds, null);
        // Offsets by the midpoint of the ink bounds rather than the advance/baseline, so the
        // visible glyph is centred on the point.
        canvas.DrawText(glyph, centerX - (bounds.Left + bounds.Right) / 2f, centerY - (bounds.Top + bounds.Bottom) / 2f, font, reusablePaint);
    }

    private SKFont GetFallbackFont(SKTypeface typeface, float size)
    {
        // Same quantization as QuantizeFontSize, so fallback fonts share cache entries with the
        // primary ones.
        float fallbackSize = MathF.Max(1f, MathF.Round(size));
        return GetFont(typeface, fallbackSize);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Subclass resources are released first, while the shared caches and effects are still
        // alive.
        DisposeLeafResources();
        _labelRuns.Clear();
        _fontCache.Dispose();
        Effects.Dispose();
    }

    protected virtual void DisposeLeafResources() { }
}
