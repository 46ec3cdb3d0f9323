using SkiaSharp;

namespace Elvoro.Rendering.Effects;

/// <summary>
/// One ambient effect renderer, as built by <see cref="AmbientEffectCatalog"/>. It draws one frame
/// of one layer; the owner disposes it when the effect is switched or the last viewport leaves.
/// </summary>
internal interface IAmbientEffect : IDisposable
{
    /// <summary>
    /// Draws the frame at <paramref name="elapsed"/> seconds into <paramref name="bounds"/>.
    /// The cursor is normalised to 0..1 of the bounds; <paramref name="idleSeconds"/> is the time
    /// since the last interaction.
    /// </summary>
    void Render(SKCanvas canvas, SKRect bounds, float elapsed,
        float intensity, bool isDark, float cursorX, float cursorY, float idleSeconds,
        EffectLayer layer);
}
