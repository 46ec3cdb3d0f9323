using System;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

// Links the edge-paint opacity to the camera scale: edges fade out as the view zooms
// below a threshold, then are dropped entirely below a lower one.
internal static class GraphEdgeLod
{
    private const double EdgeLodFadeStart = 0.35;
    private const double EdgeLodHiddenThreshold = 0.12;

    public static double OpacityMultiplier(double cameraScale)
    {
        // Above the full-opacity threshold all edges are visible.
        if (cameraScale >= EdgeLodFadeStart) return 1.0;

        // Below the hidden threshold edges are dropped entirely.
        if (cameraScale <= EdgeLodHiddenThreshold) return 0.0;

        // Between the thresholds opacity rises linearly over 0.23; scale 0.235 gives 0.5.
        var span = EdgeLodFadeStart - EdgeLodHiddenThreshold;
        return Math.Clamp((cameraScale - EdgeLodHiddenThreshold) / span, 0.0, 1.0);
    }

    /// <summary>
    /// Uses the same inclusive bound as OpacityMultiplier, so hidden edges always have opacity 0.
    /// </summary>
    public static bool EdgesHidden(double cameraScale) => cameraScale <= EdgeLodHiddenThreshold;
}
