/*
 * Makes a marker color stand out by raising its HSL saturation by 0.12 and its lightness by 0.06,
 * both kept within [0, 1].
 */
using System;

namespace Elvoro.VisualCore.Color;

public static class MarkerColorPop
{
    private const double SaturationBoost = 0.12;
    private const double LightnessBoost = 0.06;
    private const double MaxLightness = 0.62;

    public static RgbaColor Pop(RgbaColor color)
    {
        var hsl = HslColor.From(color);
        // Lightness is capped at 0.62, so a color already lighter than that comes out darker.
        var popped = hsl with
        {
            Saturation = Math.Clamp(hsl.Saturation + SaturationBoost, 0, 1),
            Lightness = Math.Clamp(Math.Min(hsl.Lightness + LightnessBoost, MaxLightness), 0, 1),
        };
        return popped.ToRgba();
    }
}
