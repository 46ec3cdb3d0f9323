using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI.Themes;

/// <summary>
/// SolidColorBrushes that ease to every theme change by driving their own color per
/// frame: every painter picks the interpolated color on its next frame.
/// </summary>
internal sealed class ThemedBrushSet(Action invalidate)
{
    /// <summary>
    /// At 16 ms per tick a fade takes about 16 ticks (16/250 = 0.064 progress per tick).
    /// </summary>
    const double DurationMs = 250;
    const int FrameIntervalMs = 16;
    // CubicBezier(0.4, 0, 0.2, 1) – the standard ease.
    const double CbX1 = 0.4, CbY1 = 0, CbX2 = 0.2, CbY2 = 1;

    public const byte PrimaryTextAlpha = 225;
    public const byte SecondaryTextAlpha = 175;
    public const byte TertiaryTextAlpha = 120;

    readonly Action _invalidate = invalidate;
    readonly List<Channel> _channels = [];
    bool _isAttached;

    DispatcherTimer? _timer;
    /// <summary>
    /// Progress runs from 0 to 1; 1 means no fade is in flight.
    /// </summary>
    double _progress = 1; // 1 between fades: settled, nothing in flight

    /// <summary>Fires when a theme change's fade has fully settled.</summary>
    public Action? FadeCompleted { get; set; }

    /// <summary>Registers a brush whose color tracks <paramref name="target"/> each theme
    /// switch. The brush is seeded with the current target and returned for immediate
    /// use and caching.</summary>
    public SolidColorBrush Register(Func<Color> target)
    {
        // Seeding with the current target means a brush is usable before any fade runs.
        var brush = new SolidColorBrush(target());
        _channels.Add(new Channel(brush, target));
        return brush;
    }

    /// <summary>
    /// Subscribes to <see cref="ThemeEvents.AppThemeChanged"/>, re-seeding every channel
    /// from the theme already in force.
    /// </summary>
    public void Attach()
    {
        // Repeated calls must not subscribe twice, which would double every fade step.
        if (_isAttached) return;
        _isAttached = true;
        ThemeEvents.AppThemeChanged += OnThemeChanged;
        foreach (var channel in _channels)
        {
            // Re-sampling covers a theme change that happened while detached, with no fade.
            channel.Target = channel.Sample();
            channel.Old = channel.Target;
            channel.Brush.Color = channel.Target;
        }
    }

    /// <summary>Unsubscribes and stops any in-flight fade.</summary>
    public void Detach()
    {
        if (!_isAttached) return;
        _isAttached = false;
        ThemeEvents.AppThemeChanged -= OnThemeChanged;
        _timer?.Stop();
    }

    /// <summary>
    /// The palette color named by <paramref name="resourceKey"/> (or the given RGB when
    /// absent) with <paramref name="alpha"/> applied.
    /// </summary>
    public static Color TextColor(byte alpha,
        string resourceKey = "TextPrimaryColor",
        byte r = 220, byte g = 220, byte b = 220)
        => ThemeResources.ResolveColor(resourceKey, Color.FromRgb(r, g, b)).WithAlpha(alpha);

    /// <summary>
    /// An individual theme color resource, or null when absent under the current theme.
    /// </summary>
    public static Color? Resource(string key) => ThemeResources.TryColor(key);

    void OnThemeChanged()
    {
        foreach (var channel in _channels)
        {
            // Fades start from the brush's shown color, so a switch mid-fade continues smoothly
            // instead of jumping.
            channel.Old = channel.Brush.Color;
            channel.Target = channel.Sample();
        }

        _progress = 0;
        // The timer is created once and reused across theme switches.
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FrameIntervalMs) };
        // Removing first keeps exactly one handler attached however many switches occur.
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    void OnTick(object? sender, EventArgs e)
    {
        _progress += FrameIntervalMs / DurationMs;
        // Progress is clamped to 1 so the final frame lands exactly on the target colors.
        var finished = _progress >= 1;
        if (finished)
        {
            _progress = 1;
            _timer!.Stop();
        }

        var eased = Elvoro.VisualCore.Geometry.AnimMath.CubicBezierY(_progress, CbX1, CbY1, CbX2, CbY2);
        foreach (var channel in _channels)
        {
            channel.Brush.Color = LerpColor(channel.Old, channel.Target, eased);
        }

        _invalidate();
        // Completion is reported only after the final colors are applied and repainted.
        if (finished) FadeCompleted?.Invoke();
    }

    static Color LerpColor(Color a, Color b, double t) => Color.FromArgb(
        Elvoro.VisualCore.Geometry.AnimMath.LerpByte(a.A, b.A, t),
        Elvoro.VisualCore.Geometry.AnimMath.LerpByte(a.R, b.R, t),
        Elvoro.VisualCore.Geometry.AnimMath.LerpByte(a.G, b.G, t),
        Elvoro.VisualCore.Geometry.AnimMath.LerpByte(a.B, b.B, t));

    sealed class Channel(SolidColorBrush brush, Func<Color> sample)
    {
        public SolidColorBrush Brush { get; } = brush;
        public Func<Color> Sample { get; } = sample;
        public Color Old { get; set; }
        public Color Target { get; set; }
    }
}
