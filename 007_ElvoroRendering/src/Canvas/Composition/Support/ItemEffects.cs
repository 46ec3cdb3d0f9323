using SkiaSharp;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// What one transient viewport effect does, per item: keyshape scaling about its own center, non-destructive
/// opacity, an additive glow, border/overlay chrome over its rect, and whether the item is promoted above the
/// other items (painted after them) for the effect's duration.
/// </summary>
public sealed record ItemEffectSpec(
    double ScaleFromCenter = 1.0,
    double ItemOpacity = 1.0,
    RgbaColor? Overlay = null,
    RgbaColor? BorderColor = null,
    RgbaColor? BorderFill = null,
    double BorderWidth = 0,
    double CornerRadius = 0,
    RgbaColor? GlowColor = null,
    double GlowBlur = 0,
    double GlowSpread = 0,
    int FadeInMs = 0,
    bool Promote = true);

/// <summary>
/// A channelled effect assignment: snap the named channel's effect onto the
/// given items (null Spec, or null Ids, clears the channel). Snap-and-replace per channel; the channel
/// prunes with the assignment instead of timing out.
/// </summary>
public sealed record ItemEffectsMsg(string Channel, ItemEffectSpec? Spec, IReadOnlyList<Guid>? Ids);

/// <summary>
/// The transient per-item effect machine: channels of specs, each holding member items with a fade-in start time,
/// combined (scale, opacity product, glow, chrome, promotion) at paint. Channels overwrite by name; over time a
/// channel's member resurrects through Set, fading in again. Disposable (blur-filter objects pool per sigma).
/// </summary>
internal sealed class ItemEffectStack<TKey> : IDisposable where TKey : notnull
{
    [AuditedCacheExemption("Channel table replaced per ItemEffectsMsg (snap-and-replace per channel); prunes with the assignment.")]
    private readonly Dictionary<string, Channel> _channels = new(StringComparer.Ordinal);
    private readonly List<string> _channelOrder = []; // insertion order -> later channels paint on top
    // Blur mask filters keyed by sigma; bounded by the handful of distinct glow radii in specs.
    [AuditedCacheExemption("Blur mask filters keyed by sigma; bounded by the handful of distinct glow radii in specs.")]
    private readonly Dictionary<float, SKMaskFilter> _blurFilters = [];
    private readonly SKPaint _glowPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKPaint _borderPaint = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };
    private readonly SKPaint _fillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly HashSet<TKey> _retained = [];
    private readonly List<TKey> _removeBuffer = [];

    public int ChannelCount => _channelOrder.Count;

    public void Clear()
    {
        _channels.Clear();
        _channelOrder.Clear();
        _retained.Clear();
        _removeBuffer.Clear();
    }

    public void Dispose()
    {
        Clear();
        // Cached blur filters are native objects and are released only here; Clear leaves the
        // cache intact.
        foreach (SKMaskFilter filter in _blurFilters.Values) { filter.Dispose(); }
        _blurFilters.Clear();
        _borderPaint.Dispose();
        _fillPaint.Dispose();
        _glowPaint.Dispose();
    }

    public bool HasTargets
    {
        get
        {
            foreach (Channel c in _channels.Values) { if (c.StartTicks.Count > 0) { return true; } }
            return false;
        }
    }

    public void Set(string channel, ItemEffectSpec? spec, IReadOnlyList<TKey>? ids, long nowTicks)
    {
        if (spec is null || ids is null)
        {
            // A null spec or null id list drops the whole channel, including its paint order. An
            // empty, non-null id list instead keeps the channel with no members, so it still holds
            // its place in _channelOrder.
            if (_channels.Remove(channel)) { _channelOrder.Remove(channel); }
            return;
        }

        if (!_channels.TryGetValue(channel, out Channel? ch))
        {
            _channels[channel] = ch = new Channel();
            // A channel that is only updated keeps its original position, so later sends never
            // move it above channels created after it.
            _channelOrder.Add(channel);
        }

        ch.Spec = spec;
        // _retained and _removeBuffer are shared scratch sets reused across calls to avoid
        // allocating per Set; they carry no state between calls.
        _retained.Clear();
        for (int i = 0; i < ids.Count; i++)
        {
            TKey id = ids[i];
            _retained.Add(id);
            // Ids already in the channel keep their original start tick, so re-sending a channel
            // does not restart their fade-in; only newly added ids start fading at nowTicks.
            // Duplicate ids in one message collapse to one entry.
            if (!ch.StartTicks.ContainsKey(id)) { ch.StartTicks[id] = nowTicks; }
        }

        _removeBuffer.Clear();
        // Ids are collected first and removed afterwards, because removing keys while enumerating
        // the dictionary would invalidate the enumerator.
        foreach (TKey id in ch.StartTicks.Keys) { if (!_retained.Contains(id)) { _removeBuffer.Add(id); } }
        foreach (TKey id in _removeBuffer) { ch.StartTicks.Remove(id); }
    }

    public ItemEffectSpec? SpecOf(string channel) =>
        _channels.TryGetValue(channel, out Channel? ch) ? ch.Spec : null;

    public void IdsOn(string channel, List<TKey> into)
    {
        into.Clear();
        if (_channels.TryGetValue(channel, out Channel? ch)) { into.AddRange(ch.StartTicks.Keys); }
    }

    public bool IsPromoted(TKey id)
    {
        foreach (Channel ch in _channels.Values)
        {
            if (ch.Spec.Promote && ch.StartTicks.ContainsKey(id)) { return true; }
        }
        return false;
    }

    /// <summary>The union of member ids across promoting channels, for the tail sweep of last-painted sets.</summary>
    public void GetPromoted(List<TKey> into)
    {
        into.Clear();
        foreach (string name in _channelOrder)
        {
            Channel ch = _channels[name];
            if (!ch.Spec.Promote) { continue; }
            // Linear Contains keeps first-seen order across channels (earlier channels first) and
            // removes duplicates; the cost is quadratic in the number of promoted ids.
            foreach (TKey id in ch.StartTicks.Keys) { if (!into.Contains(id)) { into.Add(id); } }
        }
    }

    public Rect AdjustRect(TKey id, Rect rect)
    {
        foreach (Channel ch in _channels.Values)
        {
            if (!ch.StartTicks.ContainsKey(id)) { continue; }
            // Scales compose multiplicatively across channels: two channels with 1.1 and 1.2 give
            // a rect 1.32 times the original about its center. Values within 1e-6 of 1 are
            // skipped.
            if (Math.Abs(ch.Spec.ScaleFromCenter - 1) > 1e-6)
            {
                rect = AnimMath.ScaleFromCenter(rect, ch.Spec.ScaleFromCenter);
            }
        }
        return rect;
    }

    public double OpacityOf(TKey id)
    {
        double opacity = 1;
        foreach (Channel ch in _channels.Values)
        {
            // Opacities multiply: 0.5 in one channel and 0.5 in another give 0.25. An item in no
            // channel stays at 1.
            if (ch.StartTicks.ContainsKey(id)) { opacity *= ch.Spec.ItemOpacity; }
        }
        return opacity;
    }

    public bool ShouldAnimate(long nowTicks)
    {
        foreach (Channel ch in _channels.Values)
        {
            if (ch.Spec.FadeInMs <= 0) { continue; }
            long fadeTicks = RenderClock.FromMilliseconds(ch.Spec.FadeInMs);
            // Keeps the frame loop running while any member is still inside its fade window, for
            // example 200 ms after it joined a channel with FadeInMs of 200.
            foreach (long start in ch.StartTicks.Values) { if (nowTicks - start < fadeTicks) { return true; } }
        }
        return false;
    }

    public void DrawBelow(SKCanvas canvas, TKey id, SKRect screenRect, long nowTicks)
    {
        foreach (string name in _channelOrder)
        {
            Channel ch = _channels[name];
            if (ch.StartTicks.TryGetValue(id, out long start))
            {
                DrawGlow(canvas, screenRect, ch.Spec, FadeAlpha(ch.Spec, start, nowTicks));
            }
        }
    }

    public void DrawAbove(SKCanvas canvas, TKey id, SKRect screenRect, long nowTicks)
    {
        foreach (string name in _channelOrder)
        {
            Channel ch = _channels[name];
            if (ch.StartTicks.TryGetValue(id, out long start))
            {
                DrawChrome(canvas, screenRect, ch.Spec, FadeAlpha(ch.Spec, start, nowTicks));
            }
        }
    }

    public void DrawGlow(SKCanvas canvas, SKRect screenRect, ItemEffectSpec spec, float alpha = 1f)
    {
        if (spec.GlowColor is not { A: > 0 } glow || alpha <= 0f) { return; }
        // Sigma is half the blur value, with a floor of 0.5; GlowBlur 0 gives sigma 0.5 and
        // GlowBlur 12 gives 6. The float sigma is the pool key, so each distinct value keeps one
        // filter until Dispose.
        float sigma = (float)Math.Max(0.5, spec.GlowBlur / 2);
        if (!_blurFilters.TryGetValue(sigma, out SKMaskFilter? filter))
        {
            _blurFilters[sigma] = filter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma);
        }
        float inflate = (float)spec.GlowSpread;
        SKRect glowRect = SKRect.Inflate(screenRect, inflate, inflate);
        // The corner radius grows by the spread so the glow's corners stay concentric with the
        // item's rounded rect.
        float radius = (float)(spec.CornerRadius + spec.GlowSpread);
        // The fade multiplies the color's own alpha: A of 200 at alpha 0.5 gives 100.
        _glowPaint.Color = new SKColor(glow.R, glow.G, glow.B, (byte)(glow.A * alpha));
        _glowPaint.MaskFilter = filter;
        canvas.DrawRoundRect(glowRect, radius, radius, _glowPaint);
        // The paint is shared, so the mask filter is detached after drawing so that no later use
        // of _glowPaint picks up the blur.
        _glowPaint.MaskFilter = null;
    }

    public void DrawChrome(SKCanvas canvas, SKRect screenRect, ItemEffectSpec spec, float alpha = 1f)
    {
        if (alpha <= 0f) { return; }
        float radius = (float)spec.CornerRadius;
        // Draw order is fill, then border stroke, then overlay, so the overlay tints both the fill
        // and the border. Fill and overlay share _fillPaint, which only works because each sets
        // its color right before drawing.
        if (spec.BorderFill is { A: > 0 } fill)
        {
            _fillPaint.Color = new SKColor(fill.R, fill.G, fill.B, (byte)(fill.A * alpha));
            canvas.DrawRoundRect(screenRect, radius, radius, _fillPaint);
        }
        if (spec.BorderColor is { A: > 0 } border && spec.BorderWidth > 0)
        {
            _borderPaint.Color = new SKColor(border.R, border.G, border.B, (byte)(border.A * alpha));
            _borderPaint.StrokeWidth = (float)spec.BorderWidth;
            canvas.DrawRoundRect(screenRect, radius, radius, _borderPaint);
        }
        if (spec.Overlay is { A: > 0 } overlay)
        {
            _fillPaint.Color = new SKColor(overlay.R, overlay.G, overlay.B, (byte)(overlay.A * alpha));
            canvas.DrawRoundRect(screenRect, radius, radius, _fillPaint);
        }
    }

    private static float FadeAlpha(ItemEffectSpec spec, long startTicks, long nowTicks)
    {
        if (spec.FadeInMs <= 0) { return 1f; }
        long fadeTicks = RenderClock.FromMilliseconds(spec.FadeInMs);
        if (fadeTicks <= 0) { return 1f; }
        // Linear ramp from 0 to 1 over the fade window, clamped; a start tick later than nowTicks
        // yields 0, which the draw methods skip.
        float t = (float)(nowTicks - startTicks) / fadeTicks;
        return Math.Clamp(t, 0f, 1f);
    }

    private sealed class Channel
    {
        public ItemEffectSpec Spec = null!;

        // Per-channel fade-start table, pruned to the latest assignment's id set on every Set (snap-and-replace).
        [AuditedCacheExemption("Per-channel fade-start table, pruned to the latest assignment's id set on every Set (snap-and-replace).")]
        public readonly Dictionary<TKey, long> StartTicks = [];
    }
}

internal static class ItemEffectStackGuidExtensions
{
    public static void Set(this ItemEffectStack<Guid> stack, ItemEffectsMsg message, long nowTicks) =>
        stack.Set(message.Channel, message.Spec, message.Ids, nowTicks);
}
