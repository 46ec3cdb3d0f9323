namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Zoom-aware uniform world-grid spacing. The grid stays a constant
/// ON-SCREEN size as you zoom: world spacing is 100 times a power of 5, chosen so the on-screen
/// spacing falls in [40, 320] px, and the minor (fifth) division is
/// hidden when it would fall below 32 px. Pure math — the renderer turns this into path geometry.
/// </summary>
public readonly record struct GridUniforms(double MinorSpacing, double MajorSpacing, bool ShowMinor)
{
    /// <summary>
    /// Example: scale 0.1 gives 100×0.1 = 10 px, below 40, so major becomes 500 (50 px). Minor is
    /// then 100 (10 px), below 32, so it is hidden.
    /// </summary>
    public static GridUniforms Compute(double scale)
    {
        // A non-positive scale would make the loops never end, so it returns fixed defaults
        // instead.
        if (scale <= 0) return new GridUniforms(20, 100, false);
        double major = CanvasGridConstants.GridBaseSpacing;
        while (major * scale < CanvasGridConstants.GridBandThresholdMedium) major *= CanvasGridConstants.GridSubdivisions;
        while (major * scale > CanvasGridConstants.GridBandThresholdCoarse) major /= CanvasGridConstants.GridSubdivisions;
        double minor = major / CanvasGridConstants.GridSubdivisions;
        return new GridUniforms(minor, major, minor * scale >= CanvasGridConstants.GridMinorDotMinScreenSpacing);
    }
}
