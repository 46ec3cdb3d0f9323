using SkiaSharp;

namespace Elvoro.Rendering.Effects;

// ---------------------------------------------------------------
// Dual-layer base
// ---------------------------------------------------------------

/// <summary>
/// Base class for effects that have both a background shader and a
/// foreground blend-layer shader.
/// Override <see cref="BgShader"/> and <see cref="FgShader"/> to supply shaders.
/// </summary>
internal abstract class DualLayerEffectBase : AmbientEffectBase
{
    protected abstract SKRuntimeEffect BgShader { get; }
    protected abstract SKRuntimeEffect FgShader { get; }

    protected virtual void AddUniforms(
        SKRuntimeEffectUniforms u, bool isDark, EffectLayer layer) { }

    /// <summary>
    /// Sealed, so subclasses customize only through shaders and AddUniforms. Cursor and idle inputs
    /// are not passed on.
    /// </summary>
    public sealed override void Render(
        SKCanvas canvas, SKRect bounds, float elapsed, float intensity,
        bool isDark, float cursorX, float cursorY, float idleSeconds,
        EffectLayer layer)
    {
        // Any layer other than Background gets the foreground shader. A null shader skips that
        // layer without drawing.
        var shader = layer == EffectLayer.Background ? BgShader : FgShader;
        if (shader is null) return;

        var u = BuildBaseUniforms(shader, bounds, elapsed, intensity);
        // Runs after the base uniforms are built, so an override can add to or replace them before
        // the draw.
        AddUniforms(u, isDark, layer);
        DrawShader(canvas, bounds, shader, u);
    }
}

// ---------------------------------------------------------------
// Background-only base
// ---------------------------------------------------------------

/// <summary>
/// Base class for effects that exist only as a background atmosphere layer.
/// Foreground frames are silently skipped.
/// </summary>
internal abstract class BackgroundOnlyEffectBase : AmbientEffectBase
{
    protected abstract SKRuntimeEffect EffectShader { get; }

    protected virtual void AddUniforms(SKRuntimeEffectUniforms u, bool isDark) { }

    public sealed override void Render(
        SKCanvas canvas, SKRect bounds, float elapsed, float intensity,
        bool isDark, float cursorX, float cursorY, float idleSeconds,
        EffectLayer layer)
    {
        // Foreground frames return without drawing, so this effect never paints over content. A
        // null shader also skips the frame.
        if (layer == EffectLayer.Foreground || EffectShader is null) return;

        var u = BuildBaseUniforms(EffectShader, bounds, elapsed, intensity);
        AddUniforms(u, isDark);
        DrawShader(canvas, bounds, EffectShader, u);
    }
}
