/*
 * Holds the ambient settings that several viewports share, behind one lock, plus a single effect
 * instance that all of them draw through. Settings messages passed to Handle only record the
 * requested values. Render then builds or replaces the effect when the requested type differs from
 * the rendered one, skips dark-only effects in light mode, and draws with time snapped to a fixed
 * frame step. AddViewport and ReleaseViewport count attached viewports. When the last one leaves,
 * the effect is disposed but the settings stay, so the next Render rebuilds it.
 */
using System;
using Elvoro.VisualCore.Effects;
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

/// <summary>The latest ambient settings and one reader-agnostic effect state.</summary>
public sealed class AmbientEffectSession : IDisposable
{
    /// <summary>
    /// In 100 ns ticks this is about 16.67 ms. Render rounds the clock down to a multiple of it, so
    /// every viewport drawing within the same step sees the same elapsed time.
    /// </summary>
    private const long FrameQuantumTicks = 166666;
    private readonly object _sync = new();
    private readonly Func<AmbientEffectType, IAmbientEffect> _factory;

    private IAmbientEffect _effect;
    private AmbientEffectType _effectType;
    /// <summary>
    /// The type the current _effect was built for. Comparing it with _effectType is how
    /// EnsureEffect detects a pending change.
    /// </summary>
    private AmbientEffectType _renderedType;
    private float _intensity;
    private bool _isDark;
    private float _cursorX = 0.5f;
    private float _cursorY = 0.5f;
    private long _lastInteractionTicks;
    /// <summary>
    /// The number of attached viewports; the effect is kept alive only while this is above zero.
    /// </summary>
    private int _viewports;
    private bool _disposed;

    public AmbientEffectSession(long nowTicks = 0)
        : this(AmbientEffectCatalog.Create, nowTicks)
    {
    }

    internal AmbientEffectSession(
        Func<AmbientEffectType, IAmbientEffect> factory, long nowTicks = 0)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _lastInteractionTicks = nowTicks;
    }

    public AmbientEffectType EffectType
    {
        get
        {
            lock (_sync)
                return _effectType;
        }
    }

    public float Intensity
    {
        get
        {
            lock (_sync)
                return _intensity;
        }
    }

    public bool IsDark
    {
        get
        {
            lock (_sync)
                return _isDark;
        }
    }

    public float CursorX
    {
        get
        {
            lock (_sync)
                return _cursorX;
        }
    }

    public float CursorY
    {
        get
        {
            lock (_sync)
                return _cursorY;
        }
    }

    public bool HasEffect
    {
        get
        {
            lock (_sync)
                return _effectType != AmbientEffectType.None;
        }
    }

    internal void AddViewport()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _viewports++;
        }
    }

    internal void ReleaseViewport()
    {
        lock (_sync)
        {
            // Extra releases beyond the number of adds are ignored, so the count never goes
            // negative.
            if (_viewports <= 0) return;
            _viewports--;
            if (_viewports != 0) return;

            _effect?.Dispose();
            _effect = null;
            // Resetting the rendered type makes the next Render rebuild the effect for the
            // still-selected _effectType.
            _renderedType = AmbientEffectType.None;
        }
    }

    /// <summary>
    /// Returns false for any message it does not recognise, so a caller can handle it elsewhere;
    /// only settings are recorded here and no effect is created.
    /// </summary>
    public bool Handle(object message)
    {
        lock (_sync)
        {
            switch (message)
            {
                case AmbientEffectMsg effect:
                    _effectType = effect.Type;
                    return true;
                case AmbientIntensityMsg intensity:
                    _intensity = intensity.Intensity;
                    return true;
                case AmbientDarkMsg mode:
                    _isDark = mode.IsDark;
                    return true;
                case AmbientCursorMsg cursor:
                    _cursorX = cursor.X;
                    _cursorY = cursor.Y;
                    _lastInteractionTicks = cursor.Ticks;
                    return true;
                case AmbientInteractionMsg interaction:
                    _lastInteractionTicks = interaction.Ticks;
                    return true;
                default:
                    return false;
            }
        }
    }

    public bool IsIdleBeyond(long nowTicks, float thresholdSeconds)
    {
        // Ticks are 100 ns, so 10,000,000 equals one second; for example, 30,000,000 ticks since
        // the last interaction against a threshold of 3 gives true.
        lock (_sync)
            return (nowTicks - _lastInteractionTicks) / 10_000_000.0 >= thresholdSeconds;
    }

    public void Render(SKCanvas canvas, SKRect bounds, long nowTicks, EffectLayer layer)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            EnsureEffect();
            // The factory returns null for None, and a dark-only choice left over from dark mode
            // is kept but not drawn in light mode.
            if (_effect is null ||
                (!_isDark && AmbientEffectCatalog.IsDarkOnly(_effectType)))
                return;

            // For example, nowTicks = 1,000,000 gives 1,000,000 % 166,666 = 4, so quantum =
            // 999,996 and elapsed ≈ 0.1 s.
            var quantum = nowTicks - nowTicks % FrameQuantumTicks;
            var elapsed = (float)(quantum / 10_000_000.0);
            // This is measured from the snapped time, so it can be slightly negative when the last
            // interaction falls after that point.
            var idleSeconds = (float)((quantum - _lastInteractionTicks) / 10_000_000.0);
            _effect.Render(canvas, bounds, elapsed, _intensity, _isDark,
                _cursorX, _cursorY, idleSeconds, layer);
        }
    }

    /// <summary>
    /// Called only under _sync from Render, so an effect is created lazily on the render path and
    /// never inside Handle.
    /// </summary>
    private void EnsureEffect()
    {
        if (_renderedType == _effectType)
            return;

        _effect?.Dispose();
        _effect = _factory(_effectType);
        _renderedType = _effectType;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _effect?.Dispose();
            _effect = null;
            // Clearing both types makes HasEffect report false after disposal.
            _effectType = AmbientEffectType.None;
            _renderedType = AmbientEffectType.None;
        }
    }
}
