namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Level-of-detail helpers for fading detail in and out with zoom.
/// </summary>
public static class LodMath
{
    /// <summary>
    /// Opacity for a detail whose size (or zoom) is <paramref name="value"/>: 0 at or below
    /// <paramref name="fadeStart"/>, 1 at or above <paramref name="fadeEnd"/>, linear between.
    /// With fadeEnd not above fadeStart the fade is a step at fadeEnd.
    /// </summary>
    public static float FadeOpacity(float value, float fadeStart, float fadeEnd)
    {
        if (fadeEnd <= fadeStart)
            return value >= fadeEnd ? 1f : 0f;
        return Math.Clamp((value - fadeStart) / (fadeEnd - fadeStart), 0f, 1f);
    }
}
