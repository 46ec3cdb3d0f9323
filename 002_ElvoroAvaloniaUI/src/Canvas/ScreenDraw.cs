using VisualRect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// World-to-screen mapping of the integer world rects canvas layers draw. A world rect's inclusive
/// edges cover <c>Width</c> x <c>Height</c> cells, so the screen rect spans that many scaled units
/// from the scaled top-left corner.
/// </summary>
public static class ScreenDraw
{
    /// <summary>
    /// The screen rect of <paramref name="world"/> under the camera offset and scale: a 10x4 rect at
    /// (5, 2) with offset (100, 50) and scale 2 lands at (110, 54) sized 20x8.
    /// </summary>
    public static Avalonia.Rect ToScreen(this VisualRect world, double offsetX, double offsetY, double scale) =>
        new(
            (world.Left * scale) + offsetX,
            (world.Top * scale) + offsetY,
            world.Width * scale,
            world.Height * scale);
}
