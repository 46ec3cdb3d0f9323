/*
 * Fixed tuning values for a dot grid. They cover world spacing and subdivisions, major and minor
 * dot radii, a minimum screen spacing for minor dots, two band thresholds, and fallback colours
 * for major and minor dots.
 */
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Support;

public static class CanvasGridConstants
{
    public const double GridBaseSpacing = 100.0;
    public const int GridSubdivisions = 5;
    public const double GridMajorDotRadius = 2.0;
    public const double GridMinorDotRadius = 1.1;
    public const double GridMinorDotMinScreenSpacing = 32.0;
    public const double GridBandThresholdMedium = 40.0;
    public const double GridBandThresholdCoarse = 320.0;
    public static readonly RgbaColor FallbackMajorDotColor = RgbaColor.FromArgb(52, 200, 170, 120);
    public static readonly RgbaColor FallbackMinorDotColor = RgbaColor.FromArgb(28, 160, 130, 90);
}
