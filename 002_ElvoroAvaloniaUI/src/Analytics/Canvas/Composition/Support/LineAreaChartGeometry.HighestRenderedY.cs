namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal static partial class LineAreaChartGeometry
{
    /// <summary>
    /// The world Y of the highest drawn datum at <paramref name="worldX"/> across every series
    /// (smallest Y, since world Y grows downward), or <paramref name="fallbackWorldY"/> when no
    /// series draws a valued point there. Points match within <see cref="WorldCoordinateTolerance"/>.
    /// </summary>
    private static double HighestRenderedWorldYAtX(
        IReadOnlyList<SeriesGeometry> series,
        double worldX,
        double fallbackWorldY)
    {
        double? highest = null;
        foreach (var geometry in series)
        {
            // A series that draws neither line nor markers renders nothing to clear.
            if (!geometry.ShowLine && !geometry.ShowMarkers)
            {
                continue;
            }

            foreach (var point in geometry.Points)
            {
                if (!point.HasValue || Math.Abs(point.WorldX - worldX) > WorldCoordinateTolerance)
                {
                    continue;
                }

                highest = highest is { } current ? Math.Min(current, point.WorldY) : point.WorldY;
            }
        }

        return highest ?? fallbackWorldY;
    }
}
