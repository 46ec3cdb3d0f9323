namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// A closed physical-pixel row range of canvas available for routed
/// horizontal passes.
/// </summary>
public readonly record struct ShelfBand(int Top, int Bottom)
{
    /// <summary>
    /// Both ends are inclusive, so a band with Top equal to Bottom is one pixel high.
    /// </summary>
    public int Height => Bottom - Top + 1;

    public bool ContainsY(double y) => y >= Top && y <= Bottom;
}

/// <summary>
/// Partitions the slack above and below the centred Focus height of each lane
/// into shelf bands, after removing any fan obstacle ranges.
/// </summary>
public static class ShelfBands
{
    /// <summary>
    /// Physical-pixel height of the centred Focus figure region.
    /// </summary>
    public static int FocusContentHeight => 15 * 24;

    /// <param name="fanObstacleRanges">
    /// Inclusive Y ranges (in physical pixels) where a fan footprint sits;
    /// they are removed from the shelves like the centred Focus gap.
    /// </param>
    public static IReadOnlyList<ShelfBand> FromLaneRects(
        IReadOnlyList<Rect> laneRects,
        IReadOnlyList<(int Top, int Bottom)>? fanObstacleRanges = null)
    {
        ArgumentNullException.ThrowIfNull(laneRects);
        if (laneRects.Count == 0)
        {
            return [];
        }

        var focusHeight = FocusContentHeight;
        var usableRanges = new List<(int Top, int Bottom)>(laneRects.Count * 2);
        foreach (var lane in laneRects)
        {
            var laneHeight = lane.Height;
            var gapHeight = focusHeight;
            // Integer halving puts any odd leftover pixel into the lower shelf; a lane no taller
            // than the Focus height plus one pixel yields no shelves at all.
            var halfSlackHeight = (laneHeight - gapHeight) / 2;
            if (halfSlackHeight <= 0)
            {
                continue;
            }

            var gapTop = lane.Top + halfSlackHeight;
            // Inclusive bottom row, so the gap covers exactly gapHeight rows.
            var gapBottom = gapTop + gapHeight - 1;

            if (gapTop - 1 >= lane.Top)
            {
                usableRanges.Add((lane.Top, gapTop - 1));
            }

            if (lane.Bottom >= gapBottom + 1)
            {
                usableRanges.Add((gapBottom + 1, lane.Bottom));
            }
        }

        if (fanObstacleRanges is not null)
        {
            foreach (var obstacle in fanObstacleRanges)
            {
                // Each obstacle may split a range into two, so the list is rebuilt on every pass.
                usableRanges = Subtract(usableRanges, obstacle);
            }
        }

        if (usableRanges.Count == 0)
        {
            return [];
        }

        // Sorting by Top, then Bottom, is required for the single-pass merge below.
        usableRanges.Sort((left, right) =>
            left.Top != right.Top ? left.Top.CompareTo(right.Top) : left.Bottom.CompareTo(right.Bottom));

        var merged = new List<ShelfBand>(usableRanges.Count);
        foreach (var range in usableRanges)
        {
            // Ranges that overlap or are directly adjacent, such as a range ending at 10 and one
            // starting at 11, merge into one band.
            if (merged.Count > 0 && range.Top <= merged[^1].Bottom + 1)
            {
                merged[^1] = new ShelfBand(
                    merged[^1].Top,
                    Math.Max(merged[^1].Bottom, range.Bottom));
                continue;
            }

            merged.Add(new ShelfBand(range.Top, range.Bottom));
        }

        return merged;
    }

    /// <summary>
    /// Cuts an inclusive obstacle range out of each range, keeping the pieces above and below it;
    /// ranges that do not touch the obstacle are kept unchanged.
    /// </summary>
    private static List<(int Top, int Bottom)> Subtract(
        List<(int Top, int Bottom)> ranges,
        (int Top, int Bottom) obstacle)
    {
        var result = new List<(int Top, int Bottom)>(ranges.Count);
        foreach (var range in ranges)
        {
            if (obstacle.Bottom < range.Top || obstacle.Top > range.Bottom)
            {
                result.Add(range);
                continue;
            }

            if (obstacle.Top > range.Top)
            {
                result.Add((range.Top, obstacle.Top - 1));
            }

            if (obstacle.Bottom < range.Bottom)
            {
                result.Add((obstacle.Bottom + 1, range.Bottom));
            }
        }

        return result;
    }
}
