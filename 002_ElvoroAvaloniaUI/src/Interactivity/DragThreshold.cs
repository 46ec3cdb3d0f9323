using Avalonia;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Small press jitter stays a click; once the pointer travels past the threshold a press is a drag. This is the single source for the drag threshold.
///
/// The threshold is in screen pixels, so callers working in canvas coordinates multiply their
/// pre-threshold delta by the canvas scale before comparing; that keeps one click-to-drag feel at every zoom level.
/// </summary>
public static class DragThreshold
{
    /// <summary>Press jitter below this many screen pixels stays a click; once exceeded, a press becomes a drag.</summary>
    public const double ScreenRadiusPixels = 4;

    /// <summary>
    /// True once travel reaches the exact squared threshold radius.
    ///
    /// The deltas are <b>screen</b> pixels, already multiplied by the canvas scale by the caller, so the threshold is zoom-aware.
    /// </summary>
    public static bool Exceeded(double dx, double dy) =>
        (dx * dx) + (dy * dy) >= ScreenRadiusPixels * ScreenRadiusPixels;

    /// <summary>
    /// Argument order matters only for sign; the squared distance is the same either way.
    /// </summary>
    public static bool Exceeded(Point current, Point anchor) =>
        Exceeded(current.X - anchor.X, current.Y - anchor.Y);
}
