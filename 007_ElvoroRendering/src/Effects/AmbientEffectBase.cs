/*
 * Gives shader-based ambient effects a shared drawing path. A derived effect compiles SkSL once
 * with CompileShader. For each frame it fills the common uniforms with BuildBaseUniforms, adds
 * AddDark and its own values, then calls DrawShader to paint the bounds. The uniforms object and
 * the paint are cached on the instance and reused frame after frame, so each call overwrites the
 * previous frame's values.
 */
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace Elvoro.Rendering.Effects;

internal abstract class AmbientEffectBase : IAmbientEffect
{
    private readonly float[] _resolution = new float[2];
    private SKPaint _paint;
    private SKRuntimeEffect _uniformsShader;
    private SKRuntimeEffectUniforms _uniforms;

    public abstract void Render(SKCanvas canvas, SKRect bounds, float elapsed,
        float intensity, bool isDark, float cursorX, float cursorY, float idleSeconds,
        EffectLayer layer);

    public virtual void Dispose()
    {
        _paint?.Dispose();
        _paint = null;
    }

    protected static SKRuntimeEffect CompileShader(string sksl, string tag)
        => SKRuntimeEffect.CreateShader(sksl, out _);

    protected SKRuntimeEffectUniforms BuildBaseUniforms(SKRuntimeEffect shader,
        SKRect bounds, float elapsed, float intensity)
    {
        // The uniforms object is bound to one shader, so it is rebuilt only when a different
        // shader instance is passed in; otherwise the same object is refilled.
        if (_uniforms is null || !ReferenceEquals(_uniformsShader, shader))
        {
            _uniforms = new SKRuntimeEffectUniforms(shader);
            _uniformsShader = shader;
        }

        // The same two-element array is refilled on each call rather than a new one being
        // allocated per frame.
        _resolution[0] = bounds.Width;
        _resolution[1] = bounds.Height;
        _uniforms.Add("iResolution", _resolution);
        _uniforms.Add("iTime", elapsed);
        _uniforms.Add("iIntensity", intensity);

        return _uniforms;
    }

    protected void DrawShader(SKCanvas canvas, SKRect bounds, SKRuntimeEffect shader,
        SKRuntimeEffectUniforms uniforms)
    {
        _paint ??= new SKPaint { BlendMode = SKBlendMode.SrcOver };
        using var skShader = shader.ToShader(uniforms);
        _paint.Shader = skShader;
        canvas.DrawRect(bounds, _paint);
        // The shader is disposed when the using scope ends, so the cached paint is cleared and
        // never keeps a reference to it.
        _paint.Shader = null;
    }

    protected static void AddDark(SKRuntimeEffectUniforms u, bool isDark)
        => u.Add("iDark", isDark ? 1f : 0f);
}
