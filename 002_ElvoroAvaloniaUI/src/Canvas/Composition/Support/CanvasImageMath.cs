using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

/// <summary>Viewport geometry deciding which canvas images keep their decoded bytes.</summary>
internal static class CanvasImageMath
{
    /// <summary>
    /// True when <paramref name="bounds"/> lies wholly outside the protected ring: the viewport
    /// grown on every side by <paramref name="viewportFactor"/> times its own width and height. With
    /// factor 2, a 100x50 viewport at (0,0) protects (-200,-100)-(299,149).
    /// </summary>
    public static bool BeyondProtectedRing(Rect bounds, Rect viewport, double viewportFactor)
    {
        var growX = (int)Math.Ceiling(viewport.Width * viewportFactor);
        var growY = (int)Math.Ceiling(viewport.Height * viewportFactor);
        var ring = new Rect(
            viewport.Left - growX,
            viewport.Top - growY,
            viewport.Right + growX,
            viewport.Bottom + growY);
        return !bounds.Overlaps(ring);
    }
}
