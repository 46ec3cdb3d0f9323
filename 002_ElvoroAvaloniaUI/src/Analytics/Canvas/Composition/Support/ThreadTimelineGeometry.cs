/*
 * Builds the world-space layout of a thread timeline from lanes, markers, vertical rules, overlay
 * ghosts and optional x-axis spans. Compute sets the plot box from a fixed left gutter and
 * margins, taking its width from the viewport or from 48 units per scene gap. Local functions then
 * map scene indices to X and lane indices to Y, and every marker, rule and ghost is placed through
 * them. ComputeXAxisGroups receives the scene-to-X mapping as a delegate and reports its row
 * count, which Compute needs to size the world rect and the rule bottom.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Charts;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// World-space layout for the thread timeline — lanes are horizontal rows,
/// scenes advance to the right, and moment marks sit on the lane. Everything
/// is expressed in world coordinates; the composition node projects the
/// result into screen space.
/// </summary>
internal static class ThreadTimelineGeometry
{
    public static Layout Compute(
        IReadOnlyList<ThreadLaneSpec> lanes,
        int sceneCount,
        IReadOnlyList<ThreadMarkerSpec> markers,
        IReadOnlyList<LineVerticalMarker> rules,
        IReadOnlyList<ThreadOverlayGhostSpec> overlayGhosts,
        int overlaySceneCount,
        double viewportWidth = 0,
        double xStretch = 1.0,
        IReadOnlyList<LineXAxisSpanSpec>? xAxisGroups = null)
    {
        int laneCount = lanes.Count;
        // At least one scene is assumed, so with zero scenes the scale still spans 0 to 0.
        int drawableScenes = Math.Max(1, sceneCount);
        ContinuousScale xScale = new ContinuousScale(0, Math.Max(0, drawableScenes - 1));
        // The overlay scale exists only for more than one overlay scene; otherwise
        // SceneXForOverlayIndex centres every ghost.
        ContinuousScale? overlaySceneScale = overlaySceneCount > 1
            ? new ContinuousScale(0, overlaySceneCount - 1)
            : null;
        // plotLeft is the X-axis origin (gutter width for Y labels).
        double plotLeft = 164;
        // Fallback width is 48 per scene gap, e.g. 5 scenes give 4 * 48 = 192; it is used only
        // when the viewport is not wider than the gutter plus the 18-unit right margin.
        double plotWidth = Math.Max(1, drawableScenes - 1) * 48.0;
        // Example: viewport 800 gives 800 - 164 - 18 = 618.
        double baseWidth = viewportWidth > plotLeft + 18
            ? Math.Max(1, viewportWidth - plotLeft - 18)
            : plotWidth;
        // Stretch is floored at 0.5, so 618 with a stretch of 0.25 becomes 309.
        plotWidth = baseWidth * Math.Max(0.5, xStretch);
        double plotRight = plotLeft + plotWidth;
        double plotTop = 28;
        // Each lane is 74 units tall, and zero lanes still reserve one row.
        double plotBottom = plotTop + Math.Max(1, laneCount) * 74.0;

        double SceneXForSceneIndex(double sceneIndex)
        {
            // With one or no scene, every point sits at the horizontal centre of the plot.
            if (sceneCount <= 1)
            {
                return plotLeft + plotWidth / 2;
            }

            // Clamps to the real scene range rather than drawableScenes, and fractional indices
            // are kept.
            double clamped = Math.Clamp(sceneIndex, 0d, sceneCount - 1);
            return plotLeft + xScale.ToFraction(clamped) * plotWidth;
        }

        double SceneXForOverlayIndex(int sceneIndex)
        {
            if (overlaySceneCount <= 1 || overlaySceneScale is null)
            {
                return plotLeft + plotWidth / 2;
            }

            int clamped = Math.Clamp(sceneIndex, 0, overlaySceneCount - 1);
            return plotLeft + overlaySceneScale.ToFraction(clamped) * plotWidth;
        }

        // Places Y at the middle of the lane's 74-unit row, e.g. lane 2 gives 28 + 148 + 37 = 213.
        double LaneWorldY(int laneIndex) => plotTop + laneIndex * 74.0 + 37.0;

        var laneGeoms = new List<LaneGeometry>(laneCount);
        for (int lane = 0; lane < laneCount; lane++)
        {
            laneGeoms.Add(new LaneGeometry(
                lanes[lane].Label,
                lanes[lane].Color,
                LaneWorldY(lane)));
        }

        // Counts markers per lane in input order to give each its ordinal within the lane; markers
        // with an out-of-range lane all get ordinal 0 and advance no counter.
        int[] markerOrdinalPerLane = new int[Math.Max(1, laneCount)];
        var markerGeoms = new List<MarkerGeometry>(markers.Count);
        for (int i = 0; i < markers.Count; i++)
        {
            ThreadMarkerSpec marker = markers[i];
            int ordinal = marker.LaneIndex >= 0 && marker.LaneIndex < laneCount
                ? markerOrdinalPerLane[marker.LaneIndex]++
                : 0;
            var key = new ChartDatumKey(marker.LaneIndex, ordinal);
            double worldY = LaneWorldY(marker.LaneIndex);
            // Unlike the key's per-lane ordinal, this is the marker's position in the whole input
            // list.
            int markerOrdinal = i;
            double worldX = SceneXForSceneIndex(marker.SceneIndex);
            markerGeoms.Add(new MarkerGeometry(
                key,
                markerOrdinal,
                worldX,
                worldY,
                marker.ThreadColor,
                marker.Moments,
                marker.Label));
        }

        var ruleGeoms = new List<RuleGeometry>();
        if (rules is not null)
        {
            foreach (LineVerticalMarker rule in rules)
            {
                // Rules outside 0 to sceneCount - 1 are dropped, so with zero scenes no rule is
                // drawn.
                if (rule.Index < 0 || rule.Index >= sceneCount) continue;
                ruleGeoms.Add(new RuleGeometry(rule.Name, rule.Color, SceneXForSceneIndex(rule.Index)));
            }
        }

        var ghostGeoms = new List<GhostGeometry>();
        if (overlayGhosts is not null)
        {
            foreach (ThreadOverlayGhostSpec ghost in overlayGhosts)
            {
                // Ghosts on a nonexistent lane are dropped, while their scene index is clamped by
                // SceneXForOverlayIndex.
                if (ghost.LaneIndex < 0 || ghost.LaneIndex >= laneCount) continue;
                ghostGeoms.Add(new GhostGeometry(
                    SceneXForOverlayIndex(ghost.SceneIndex),
                    LaneWorldY(ghost.LaneIndex),
                    ghost.Color));
            }
        }

        IReadOnlyList<XAxisGroupGeometry> groupGeoms = ComputeXAxisGroups(
            xAxisGroups,
            plotBottom,
            SceneXForSceneIndex,
            out int groupRows);
        // The axis band is 38.2 units plus 28 per group row, e.g. two rows give 94.2.
        double xAxisHeight = groupRows == 0
            ? 0
            : 38.2 + groupRows * 28.0;

        // The world rect adds an 18-unit right and a 26-unit bottom margin, rounded up to whole
        // units.
        var world = new Rect(
            0,
            0,
            (int)Math.Ceiling(plotRight + 18),
            (int)Math.Ceiling(plotBottom + xAxisHeight + 26));
        // With group rows, rules stop where the first group row starts and do not cross its
        // labels; otherwise they run to the world bottom.
        double ruleBottomY = groupRows == 0
            ? world.Bottom
            : plotBottom + 38.2;

        return new Layout(
            world,
            laneGeoms,
            markerGeoms,
            ruleGeoms,
            ghostGeoms,
            groupGeoms,
            plotLeft,
            plotRight,
            plotTop,
            plotBottom,
            ruleBottomY);
    }

    /// <summary>
    /// Builds scene meta-group spans in world space, one row per span depth.
    /// </summary>
    private static IReadOnlyList<XAxisGroupGeometry> ComputeXAxisGroups(
        IReadOnlyList<LineXAxisSpanSpec>? spans,
        double plotBottom,
        Func<double, double> sceneWorldX,
        out int rowCount)
    {
        rowCount = 0;
        // With no spans the row count stays 0, so Compute reserves no axis band.
        if (spans is null || spans.Count == 0)
        {
            return Array.Empty<XAxisGroupGeometry>();
        }

        // Deeper spans sit closest to the axis (inner rows).
        var depths = new List<int>();
        // Collects distinct depths, which are then sorted in descending order so the deepest depth
        // gets row 0, e.g. depths 0, 1 and 2 map to rows 2, 1 and 0.
        for (int i = 0; i < spans.Count; i++)
        {
            if (!depths.Contains(spans[i].Depth))
            {
                depths.Add(spans[i].Depth);
            }
        }
        depths.Sort((left, right) => right.CompareTo(left));

        double rowTopBase = plotBottom + 38.2;
        var geoms = new List<XAxisGroupGeometry>(spans.Count);
        for (int i = 0; i < spans.Count; i++)
        {
            LineXAxisSpanSpec span = spans[i];
            // A blank-label span adds no geometry and does not raise rowCount, but its depth still
            // holds a row index, e.g. labels only at depth 0 beside blank depth 2 spans give
            // rowCount 3.
            if (string.IsNullOrWhiteSpace(span.Label))
            {
                continue;
            }

            int row = depths.IndexOf(span.Depth);
            rowCount = Math.Max(rowCount, row + 1);
            // Rows start 38.2 below the plot, the same offset Compute uses for the axis height and
            // the rule bottom.
            double rowTop = rowTopBase + row * 28.0;
            geoms.Add(new XAxisGroupGeometry(
                span.Label,
                sceneWorldX(span.StartIndex),
                sceneWorldX(span.EndIndex),
                rowTop));
        }

        return geoms;
    }

    /// <summary>
    /// Readable geometry for one lane's label, line, and markers.
    /// </summary>
    public readonly record struct LaneGeometry(string Label, RgbaColor Color, double WorldY);

    /// <summary>
    /// Readable geometry for one data-point marker.
    /// </summary>
    public readonly record struct MarkerGeometry(
        ChartDatumKey Key,
        int MarkerOrdinal,
        double WorldX,
        double WorldY,
        RgbaColor ThreadColor,
        IReadOnlyList<ThreadMomentMarkSpec> Moments,
        string Label);

    /// <summary>
    /// Readable geometry for one vertical rule.
    /// </summary>
    public readonly record struct RuleGeometry(string Name, RgbaColor Color, double WorldX);

    /// <summary>
    /// Readable geometry for one ghost marker (inactive lane timeline).
    /// </summary>
    public readonly record struct GhostGeometry(double WorldX, double WorldY, RgbaColor Color);

    /// <summary>
    /// World-space grouping band for meta scene labels along the x-axis.
    /// </summary>
    public readonly record struct XAxisGroupGeometry(
        string Label,
        double StartWorldX,
        double EndWorldX,
        double RowTop);

    /// <summary>
    /// Readable timeline geometry before it is projected into screen space.
    /// </summary>
    public readonly record struct Layout(
        Rect WorldPlotRect,
        IReadOnlyList<LaneGeometry> Lanes,
        IReadOnlyList<MarkerGeometry> Markers,
        IReadOnlyList<RuleGeometry> Rules,
        IReadOnlyList<GhostGeometry> OverlayGhosts,
        IReadOnlyList<XAxisGroupGeometry> XAxisGroups,
        double PlotLeft,
        double PlotRight,
        double PlotTop,
        double PlotBottom,
        double RuleBottomY);
}
