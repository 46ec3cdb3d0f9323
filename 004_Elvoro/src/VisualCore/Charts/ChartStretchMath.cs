/*
 * Solves for the horizontal stretch that makes chart content fill a viewport. The content has a
 * part that does not stretch and a part whose width grows linearly with stretch.
 */
namespace Elvoro.VisualCore.Charts;

public static class ChartStretchMath
{
    /// <summary>
    /// Returns the stretch at which the fixed world width plus the stretched flexible width
    /// fills the viewport at the given camera scale, clamped to the allowed stretch range.
    /// </summary>
    public static double FitWidthAtScale(
        double viewportWidth,
        double cameraScale,
        double fixedWorldWidth,
        double flexibleWorldWidthAtStretchOne,
        double minimumStretch,
        double maximumStretch)
    {
        if (!double.IsFinite(viewportWidth))
            throw new ArgumentOutOfRangeException(nameof(viewportWidth));
        if (!double.IsFinite(cameraScale))
            throw new ArgumentOutOfRangeException(nameof(cameraScale));
        if (!double.IsFinite(fixedWorldWidth))
            throw new ArgumentOutOfRangeException(nameof(fixedWorldWidth));
        if (!double.IsFinite(flexibleWorldWidthAtStretchOne))
            throw new ArgumentOutOfRangeException(nameof(flexibleWorldWidthAtStretchOne));
        if (!double.IsFinite(minimumStretch))
            throw new ArgumentOutOfRangeException(nameof(minimumStretch));
        if (!double.IsFinite(maximumStretch))
            throw new ArgumentOutOfRangeException(nameof(maximumStretch));

        // The finite checks run first, so NaN and infinity are rejected before these sign checks.
        // Positive scale and flexible width keep the divisions below defined, and maximumStretch
        // must not be below minimumStretch for Math.Clamp.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(cameraScale);
        ArgumentOutOfRangeException.ThrowIfNegative(fixedWorldWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(flexibleWorldWidthAtStretchOne);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(minimumStretch);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumStretch, minimumStretch);

        // For example, viewport 800, scale 2, fixed 100 and flexible 150 give a target of 400 and
        // a stretch of (400 - 100) / 150 = 2. When the fixed width exceeds the target, the stretch
        // is negative and clamps to minimumStretch.
        var targetWorldWidth = viewportWidth / cameraScale;
        var requiredStretch = (targetWorldWidth - fixedWorldWidth) / flexibleWorldWidthAtStretchOne;
        return Math.Clamp(requiredStretch, minimumStretch, maximumStretch);
    }
}
