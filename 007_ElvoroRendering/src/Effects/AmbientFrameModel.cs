/*
 * Drives one ambient-effect canvas layer, either standalone with its own settings and effect, or
 * attached to an AmbientEffectSession shared by several windows. In attached mode Handle offers
 * each message to the session first. Size, anchor and suspend messages fall through because the
 * session does not recognise them, so they stay local. Render clips to the layer's size and shifts
 * by the layer's offset, so the effect is laid out in window coordinates and neighbouring layers
 * join seamlessly. The shared-session constructor registers a viewport that Dispose releases.
 */
using System;
using Elvoro.VisualCore.Effects;
using Elvoro.Rendering.Canvas.Composition.Messages;
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

/// <summary>
/// The MVU foundation for one ambient-effect canvas layer.
/// It owns the settings state and exactly one active effect implementation.
/// </summary>
public sealed class AmbientFrameModel : IDisposable
{
    /// <summary>
    /// Builds the standalone effect in SwapEffect; it is not used for drawing when a shared session
    /// is attached.
    /// </summary>
    private readonly Func<AmbientEffectType, IAmbientEffect> _factory;
    private readonly EffectLayer _layer;
    /// <summary>
    /// Null in standalone mode; most getters and Render branch on it.
    /// </summary>
    private readonly AmbientEffectSession _sharedSession;

    private IAmbientEffect _effect;
    private AmbientEffectType _type;
    private float _intensity;
    private bool _isDark;
    private float _cursorX = 0.5f;
    private float _cursorY = 0.5f;
    private long _lastInteractionTicks;
    private bool _suspended;
    /// <summary>
    /// The layer's own size, set by ResizeMsg; Render draws nothing until both values are positive.
    /// </summary>
    private double _width;
    private double _height;
    /// <summary>
    /// The layer's position inside its window, from AmbientAnchorMsg; Render translates by its
    /// negation.
    /// </summary>
    private double _offsetX;
    private double _offsetY;
    /// <summary>
    /// The full window size that the effect is laid out across; zero means no anchor has arrived,
    /// and the layer size is used instead.
    /// </summary>
    private double _windowWidth;
    private double _windowHeight;
    private bool _disposed;

    public AmbientFrameModel(EffectLayer layer, long nowTicks = 0)
        : this(layer, AmbientEffectCatalog.Create, nowTicks)
    {
    }

    internal AmbientFrameModel(EffectLayer layer,
        Func<AmbientEffectType, IAmbientEffect> factory, long nowTicks = 0)
    {
        _layer = layer;
        _factory = factory;
        // Idle time is counted from construction until the first cursor or interaction message.
        _lastInteractionTicks = nowTicks;
    }

    /// <summary>A window-local layer backed by the app's shared effect session.</summary>
    public AmbientFrameModel(EffectLayer layer, AmbientEffectSession sharedSession)
        : this(layer, AmbientEffectCatalog.Create)
    {
        _sharedSession = sharedSession ?? throw new ArgumentNullException(nameof(sharedSession));
        // AddViewport throws if the session is already disposed, so a model is never attached to a
        // dead session.
        _sharedSession.AddViewport();
    }

    public AmbientEffectType EffectType => _sharedSession?.EffectType ?? _type;

    /// <summary>
    /// Attached mode reports whether a type other than None is selected, because the session
    /// creates its effect lazily; standalone mode checks for a built instance.
    /// </summary>
    public bool HasEffect => _sharedSession?.HasEffect ?? _effect is not null;

    public bool Suspended => _suspended;

    public float Intensity => _sharedSession?.Intensity ?? _intensity;

    public bool IsDark => _sharedSession?.IsDark ?? _isDark;

    public float CursorX => _sharedSession?.CursorX ?? _cursorX;

    public float CursorY => _sharedSession?.CursorY ?? _cursorY;

    public bool ShouldAnimate => HasEffect && !_suspended;

    public bool IsIdleBeyond(long nowTicks, float thresholdSeconds)
    {
        var shared = _sharedSession;
        return shared is not null
            ? shared.IsIdleBeyond(nowTicks, thresholdSeconds)
            : (nowTicks - _lastInteractionTicks) / 10_000_000.0 >= thresholdSeconds;
    }

    public bool Handle(object message)
    {
        // Session settings win; anything the session does not recognise falls through to the local
        // switch below.
        if (_sharedSession is not null && _sharedSession.Handle(message))
            return true;

        switch (message)
        {
            case AmbientEffectMsg effect:
                SwapEffect(effect.Type);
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

            case ResizeMsg size:
                _width = size.Width;
                _height = size.Height;
                return true;

            case AmbientAnchorMsg anchor:
                _offsetX = anchor.OffsetX;
                _offsetY = anchor.OffsetY;
                _windowWidth = anchor.WindowWidth;
                _windowHeight = anchor.WindowHeight;
                return true;

            // The generic and the ambient-specific suspend messages set the same flag, and Render
            // and ShouldAnimate both honour it.
            case SuspendMsg:
            case AmbientSuspendMsg:
                _suspended = true;
                return true;

            case ResumeMsg:
            case AmbientResumeMsg:
                _suspended = false;
                return true;

            default:
                return false;
        }
    }

    private void SwapEffect(AmbientEffectType type)
    {
        // Repeating the current type keeps the running instance and its animation state.
        if (type == _type)
            return;

        // The old effect is disposed before its replacement is built, so at most one instance is
        // live; for None the factory yields null.
        _effect?.Dispose();
        _type = type;
        _effect = _factory(type);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Guarded by _disposed, so a second Dispose cannot release the shared viewport twice.
        _sharedSession?.ReleaseViewport();
        _effect?.Dispose();
        _effect = null;
        _type = AmbientEffectType.None;
    }

    /// <summary>View effect: renders the active effect into any graphics target.</summary>
    public void Render(SKCanvas canvas, long nowTicks)
    {
        if (_suspended || !HasEffect || _width <= 0 || _height <= 0)
            return;

        // The dark-only Night Sky effect stays dormant when the theme
        // is light, regardless of any stale persisted preference.
        if (_sharedSession is null && !_isDark && AmbientEffectCatalog.IsDarkOnly(_type))
            return;

        // Unlike the shared session, standalone mode passes the raw unsnapped time.
        var elapsed = (float)(nowTicks / 10_000_000.0);
        var idleSeconds = (float)((nowTicks - _lastInteractionTicks) / 10_000_000.0);

        // Without an anchor the window size falls back to the layer size, so the bounds become the
        // layer itself.
        var windowWidth = _windowWidth > 0 ? _windowWidth : _width;
        var windowHeight = _windowHeight > 0 ? _windowHeight : _height;
        var bounds = new SKRect(0, 0, (float)windowWidth, (float)windowHeight);

        // Worked case: a 400×300 layer at offset (300,100) in a 1200×800 window clips to 0..400 by
        // 0..300 and shifts by (−300,−100). Bounds span the whole window, so window point
        // (300,100) lands at the layer's origin.
        canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, (float)_width, (float)_height));
        canvas.Translate((float)-_offsetX, (float)-_offsetY);
        if (_sharedSession is not null)
            _sharedSession.Render(canvas, bounds, nowTicks, _layer);
        else
            _effect.Render(canvas, bounds, elapsed,
                _intensity, _isDark, _cursorX, _cursorY, idleSeconds, _layer);
        // Pairs with Save above, so the clip and translation do not leak into later drawing on
        // this canvas.
        canvas.Restore();
    }
}

// ── Messages: one app view's ambient configuration, and nothing else ──

/// <summary>The user chose a (different) ambient effect.</summary>
public sealed record AmbientEffectMsg(AmbientEffectType Type);

/// <summary>The user adjusted the effect's intensity (0..1).</summary>
public sealed record AmbientIntensityMsg(float Intensity);

/// <summary>The app switched between dark and light mode.</summary>
public sealed record AmbientDarkMsg(bool IsDark);
