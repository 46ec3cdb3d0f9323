using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// One span-group bracket along the left rail: the vertical span [<see cref="TopY"/>,
/// <see cref="BottomY"/>] drawn at <see cref="BracketX"/>. Computed by
/// <see cref="DualAxisCrossingChartGeometry"/> when the batch carried
/// <see cref="DualAxisCrossingBatchMsg.ToldAxisGroups"/>; empty otherwise.
/// </summary>
public readonly record struct DualAxisCrossingGroupGeometry(
    string Label,
    double BracketX,
    double TopY,
    double BottomY,
    int Depth);

/// <summary>
/// The geometry of a dual-axis crossing-lines chart after layout: the world bounds, the
/// plot rectangle, the laid-out lines and group brackets, and the two axis labels.
/// </summary>
public sealed record DualAxisCrossingChartLayout(
    Rect WorldBounds,
    Rect WorldPlotRect,
    IReadOnlyList<DualAxisCrossingLineGeometry> Lines,
    IReadOnlyList<DualAxisCrossingGroupGeometry> NarrativeGroups,
    string ToldAxisLabel,
    string StoryTimeAxisLabel);

/// <summary>
/// Layout and hit testing for the dual-axis crossing-lines chart.
/// </summary>
public static class DualAxisCrossingChartGeometry
{
    /// <summary>
    /// Lays out a dual-axis crossing-lines batch. The geometry is a pure, deterministic
    /// function of the message.
    /// </summary>
    public static DualAxisCrossingChartLayout Compute(DualAxisCrossingBatchMsg batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // Vertical space per line; the plot is at least one step tall.
        const double axisSpacing = 30.0;

        // Vertical nudge the whole plot gets below the rail headers, so the topmost
        // header clears the plot instead of sitting flush against it.
        const int adjust = 54;

        // Despite the name, this is the plot height: 30 per line, at least 30. For example, 10
        // lines give 300, and 0 lines give 30.
        var plotW = Math.Max((int)axisSpacing, (int)(batch.Lines.Count * axisSpacing));
        // Distinct depths, deepest first, so the deepest depth gets row 0. With no groups this is
        // empty and no bracket columns are reserved.
        var toldAxisGroup = batch.ToldAxisGroups?.Select(static group => group.Depth).Distinct().OrderByDescending(static depth => depth).ToArray()
            ?? Array.Empty<int>();
        var depthToRow = toldAxisGroup
            .Select((depth, row) => (depth, row))
            .ToDictionary(static entry => entry.depth, static entry => entry.row);

        const double sidebarW = 250.0;
        // Reserves a 120-wide column per distinct depth beyond the 250 sidebar. For example, two
        // depths put the plot's left edge at 490.
        var plotX = (int)(sidebarW + toldAxisGroup.Length * 120.0);
        // The width never drops below 420. For example, 10 lines give 300 * 0.9 = 270, so 420 is
        // used.
        var plotWidth = (int)Math.Max(420.0, plotW * 0.9);

        // Left and right plot edges with headroom for the axis titles and the
        // narrative-group label tracks beyond each edge.
        var worldWidth = plotX + plotWidth;

        // Adds 250 to the right for the lead-out label track, and 34 below the plot under the 54
        // header nudge.
        var worldBounds = new Rect((0, 0), worldWidth + 250, adjust + plotW + 34);
        var worldPlot = new Rect((plotX, adjust), plotWidth, plotW);

        // Pure layout: both endpoint heights are a fraction of the plot height, mapped into
        // world space here, so every renderer maps them with the one projection.
        var lines = new DualAxisCrossingLineGeometry[batch.Lines.Count];
        for (var index = 0; index < batch.Lines.Count; index++)
        {
            var line = batch.Lines[index];

            lines[index] = new DualAxisCrossingLineGeometry(
                new ChartDatumKey(index, 0),
                line.SceneLabel,
                worldPlot.Left,
                worldPlot.Top + ((double)line.ToldPosition) * worldPlot.Height,
                worldPlot.Right,
                worldPlot.Top + ((double)line.StoryTimePosition) * worldPlot.Height);
        }

        // Pure layout: the narrative-group brackets ride the told rail as vertical spans,
        // so the brackets stay world space too.
        var groups = new List<DualAxisCrossingGroupGeometry>();
        // The lines.Length check is required: with no lines, the Clamp upper bound would be -1,
        // below its lower bound of 0, and Math.Clamp throws.
        if (batch.ToldAxisGroups is { Count: > 0 } toldAxisGroups
            && lines.Length > 0)
        {
            foreach (var group in toldAxisGroups)
            {
                // Floor and Ceiling round fractional group ends outward. Clamping pins
                // out-of-range indices to the first or last line.
                var leftIndex = Math.Clamp((int)Math.Floor(group.StartIndex), 0, lines.Length - 1);
                var rightIndex = Math.Clamp((int)Math.Ceiling(group.EndIndex), 0, lines.Length - 1);
                // Min and Max keep TopY <= BottomY even if the positions run upward or the start
                // and end are swapped.
                var topY = Math.Min(lines[leftIndex].LeftY, lines[rightIndex].LeftY);
                var bottomY = Math.Max(lines[leftIndex].LeftY, lines[rightIndex].LeftY);

                // The span is derived from the lines it touches, so a group over one
                // datum comes out as a flat span. Widen it so it stays visible.
                if (bottomY - topY < axisSpacing / 2.0)
                {
                    // Each side grows by 7.5, so a flat span becomes 15 tall.
                    topY -= axisSpacing / 4.0;
                    bottomY += axisSpacing / 4.0;
                }

                // Deeper groups sit nearest the plot; each shallower depth steps one
                // column further to the left.
                var row = depthToRow[group.Depth];
                // For example, row 0 gives a bracket at plot left - 255, and row 1 at plot left -
                // 375.
                var bracketX = worldPlot.Left - sidebarW - row * 120.0 - 5.0;

                groups.Add(new DualAxisCrossingGroupGeometry(group.Label, bracketX, topY, bottomY, group.Depth));
            }
        }

        return new DualAxisCrossingChartLayout(
            worldBounds,
            worldPlot,
            lines,
            groups,
            batch.ToldAxisLabel,
            batch.StoryTimeAxisLabel);
    }

    /// <summary>
    /// Hit test for the extended crossing lines: each line's clickable range covers its
    /// lead-in segment, from 250 units left of the plot to the left endpoint, and its
    /// lead-out segment, from the right endpoint to 250 units right of the plot. The labels
    /// sit on these segments, so this matches clicking on the label.
    /// </summary>
    public static ChartDatumKey? HitTestLabel(DualAxisCrossingChartLayout layout, double pointX, double pointY)
    {
        ArgumentNullException.ThrowIfNull(layout);

        const double hitRadius = 9.0;

        // Lead-in spans [plot left edge - 250, left endpoint]; lead-out spans
        // [right endpoint, plot right edge + 250].
        var leftExtentX = layout.WorldPlotRect.Left - 250.0;
        var rightExtentX = layout.WorldPlotRect.Right + 250.0;

        // Returns the first matching line in list order, not the nearest. Overlapping labels
        // resolve to the earlier line.
        foreach (var line in layout.Lines)
        {
            var overLeftSegment = pointX >= leftExtentX
                && pointX <= line.LeftX
                && Math.Abs(pointY - line.LeftY) <= hitRadius;
            var overRightSegment = pointX >= line.RightX
                && pointX <= rightExtentX
                && Math.Abs(pointY - line.RightY) <= hitRadius;

            if (overLeftSegment || overRightSegment)
            {
                return line.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Hit test against each line's segment between its two endpoints: returns the nearest
    /// line within <paramref name="hitRadius"/>, breaking ties in favour of the earlier key.
    /// </summary>
    public static ChartDatumKey? HitTest(DualAxisCrossingChartLayout layout, double pointX, double pointY, double hitRadius)
    {
        ArgumentNullException.ThrowIfNull(layout);

        ChartDatumKey? bestKey = null;
        // Starts at radius squared. Because the comparison is strict and a tie needs an existing
        // best, a point exactly at the radius never hits.
        var bestDistanceSquared = hitRadius * hitRadius;
        foreach (var line in layout.Lines)
        {
            var distanceSquared = DistanceSquaredToSegment(
                pointX,
                pointY,
                line.LeftX,
                line.LeftY,
                line.RightX,
                line.RightY);

            var isInside = distanceSquared < bestDistanceSquared;
            // An equal distance only replaces the current best when the candidate key comes
            // earlier, so the result does not depend on list order.
            var isTieAndPreceding = bestKey is not null
                && distanceSquared == bestDistanceSquared
                && Precedes(line.Key, bestKey.Value);

            if (isInside || isTieAndPreceding)
            {
                bestDistanceSquared = distanceSquared;
                bestKey = line.Key;
            }
        }

        return bestKey;
    }

    private static bool Precedes(ChartDatumKey candidate, ChartDatumKey current)
    {
        // Orders keys by Series first, then by Index.
        return candidate.Series < current.Series || (candidate.Series == current.Series && candidate.Index < current.Index);
    }

    private static double DistanceSquaredToSegment(double pointX, double pointY, double startX, double startY, double endX, double endY)
    {
        var deltaX = endX - startX;
        var deltaY = endY - startY;
        var lengthSquared = deltaX * deltaX + deltaY * deltaY;
        // A segment shorter than about 0.03 units is treated as its start point, which avoids
        // dividing by a near-zero length.
        var projection = lengthSquared <= 1e-3
            ? 0.0
            : Math.Clamp(((pointX - startX) * deltaX + (pointY - startY) * deltaY) / lengthSquared, 0.0, 1.0);
        var ox = pointX - (startX + projection * deltaX);
        var oy = pointY - (startY + projection * deltaY);
        return ox * ox + oy * oy;
    }
}
