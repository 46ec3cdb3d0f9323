/*
 * Converts a workspace layout input into pixel rectangles keyed by item id. BuildGapMap first
 * gives each boundary index a width and a kind and builds the RenderGapMap that turns indices into
 * horizontal pixels. Row heights come from connector counts. Foreground lanes stack below a
 * timestamp header, and any background lanes follow after a section gap. Everything is written
 * into shared dictionaries and returned with the map and the total height.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Workspace;

public static class WorkspaceLayoutRealization
{
    public static WorkspaceLayoutOutput Realize(WorkspaceLayoutInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var itemBounds = new Dictionary<Guid, Rect>();
        var sceneSpaceInsets = new Dictionary<Guid, int>();

        var anchorWidthByBoundary = new Dictionary<int, int>();
        var gapKindByBoundary = new Dictionary<int, GapKind>();
        // Must run before any LeftPx or RightInclusivePx call; it also fills the two boundary
        // dictionaries that CollectGapRegions reads at the end.
        var gapMap = BuildGapMap(input, anchorWidthByBoundary, gapKindByBoundary);

        var lanes = input.Lanes;
        var backgroundLanes = input.BackgroundLanes;

        // Summed up front because foreground timestamps need the last foreground row's bottom
        // before the rows are laid out.
        var foregroundBottom = WorkspaceGeometry.TimestampHeaderHeight;
        foreach (var lane in lanes)
            foregroundBottom += RowHeight(lane);

        var totalHeight = foregroundBottom;
        if (backgroundLanes.Count > 0)
        {
            totalHeight += WorkspaceGeometry.BackgroundSectionGap;
            foreach (var lane in backgroundLanes)
                totalHeight += RowHeight(lane);
        }

        // Full-height timestamps span all foreground rows.
        foreach (var timestamp in input.Timestamps)
        {
            var startBoundary = timestamp.StartIndex;
            var endBoundary = timestamp.StartIndex + timestamp.LengthIndex;
            // Spans from y = 0, above the header, to the last foreground pixel row, so it stops
            // short of the background section.
            itemBounds[timestamp.Id] = new Rect(
                gapMap.LeftPx(startBoundary),
                0,
                gapMap.RightInclusivePx(endBoundary),
                foregroundBottom - 1);
        }

        var y = WorkspaceGeometry.TimestampHeaderHeight;
        foreach (var lane in lanes)
            y = LayoutLaneRow(lane, y, gapMap, itemBounds, sceneSpaceInsets);

        int? backgroundSectionTopPx = null;
        if (backgroundLanes.Count > 0)
        {
            // Equals foregroundBottom, since each LayoutLaneRow call advances by the same
            // RowHeight summed earlier.
            backgroundSectionTopPx = y;
            y += WorkspaceGeometry.BackgroundSectionGap;

            // Background timestamps start one header height above the first background row and
            // reach the bottom of the whole workspace.
            var timestampTop = y - WorkspaceGeometry.TimestampHeaderHeight;
            foreach (var timestamp in input.BackgroundTimestamps)
            {
                var startBoundary = timestamp.StartIndex;
                var endBoundary = timestamp.StartIndex + timestamp.LengthIndex;
                itemBounds[timestamp.Id] = new Rect(
                    gapMap.LeftPx(startBoundary),
                    timestampTop,
                    gapMap.RightInclusivePx(endBoundary),
                    totalHeight - 1);
            }

            foreach (var lane in backgroundLanes)
                y = LayoutLaneRow(lane, y, gapMap, itemBounds, sceneSpaceInsets);
        }

        var gapRegions = CollectGapRegions(gapMap, gapKindByBoundary);

        return new WorkspaceLayoutOutput(itemBounds, sceneSpaceInsets, gapRegions, gapMap, backgroundSectionTopPx, totalHeight);
    }

    /// <summary>
    /// Lays out one row (foreground or background); returns the next row's
    /// top y coordinate.
    /// </summary>
    private static int LayoutLaneRow(
        WorkspaceLaneInput lane,
        int rowY,
        RenderGapMap map,
        Dictionary<Guid, Rect> itemBounds,
        Dictionary<Guid, int> sceneSpaceInsets)
    {
        var laneHeight = RowHeight(lane);
        var laneBottom = rowY + laneHeight - 1;
        const int focusHeight = 360;
        // RowHeight never returns less than 520, so the 360-high band always fits; for a 520 row
        // it spans rowY+80 to rowY+439.
        var focusTop = rowY + (laneHeight - focusHeight) / 2;
        var focusBottom = focusTop + focusHeight - 1;

        var rowRect = new Rect(map.LeftPx(0), rowY, map.RightInclusivePx(lane.Length), laneBottom);
        itemBounds[lane.Id] = rowRect;

        foreach (var focus in lane.Focuses)
        {
            var focusEnd = focus.Start + focus.Length;
            itemBounds[focus.Id] = new Rect(map.LeftPx(focus.Start), focusTop, map.RightInclusivePx(focusEnd), focusBottom);

            foreach (var scene in focus.Scenes)
            {
                // Scene starts are relative to their focus, so the focus start is added before the
                // occupied range is computed.
                var (sceneLeftGap, sceneRightGap, occupiedSpace) = WorkspaceGeometry.OccupiedSpaceRange(
                    focus.Start + scene.Start,
                    scene.Length,
                    16);
                sceneSpaceInsets[scene.Id] = occupiedSpace;
                itemBounds[scene.Id] = new Rect(
                    map.LeftPx(sceneLeftGap),
                    focusTop + WorkspaceGeometry.SceneTopPad,
                    map.RightInclusivePx(sceneRightGap),
                    focusBottom);
            }
        }

        return rowY + laneHeight;
    }

    private static int RowHeight(WorkspaceLaneInput lane)
    {
        // The busiest focus decides: the largest outgoing count sets the block height, the largest
        // incoming count sets the shelf.
        var maxOutgoingConnectors = 0;
        var maxIncomingConnectors = 0;
        foreach (var focus in lane.Focuses)
        {
            if (focus.OutgoingConnectorCount > maxOutgoingConnectors)
                maxOutgoingConnectors = focus.OutgoingConnectorCount;
            if (focus.IncomingConnectorCount > maxIncomingConnectors)
                maxIncomingConnectors = focus.IncomingConnectorCount;
        }

        var shelfPadding = ShelfPadding(maxIncomingConnectors);
        // ShelfPadding is at least 80, so the offset is never negative; a band of 100 adds 2 *
        // (100 - 80) = 40.
        var shelfOffset = 2 * (shelfPadding - 80);

        // With no focuses or at most one outgoing connector the base is 520; otherwise the fan
        // height plus 240 is used if larger.
        if (maxOutgoingConnectors <= 1)
            return 520 + shelfOffset;
        var blockBottom = WorkspaceGeometry.ReasonFanHeight(maxOutgoingConnectors) + 80;
        return Math.Max(520, blockBottom + 160) + shelfOffset;
    }

    private static int ShelfPadding(int maxIncomingConnectors) =>
        Math.Max(80, WorkspaceGeometry.ConnectorShelfBandHeight(maxIncomingConnectors));

    private static RenderGapMap BuildGapMap(
        WorkspaceLayoutInput input,
        Dictionary<int, int> anchorWidth,
        Dictionary<int, GapKind> anchorKind)
    {
        var maxIndex = MaxIndex(input);
        // Every 16th index up to maxIndex gets a 64-wide SpaceBreak; index 0 never does, and
        // maxIndex 40 yields anchors 16 and 32.
        for (var i = 16; i <= maxIndex; i += 16)
        {
            anchorWidth[i] = 64;
            anchorKind[i] = GapKind.SpaceBreak;
        }

        var sceneWidthByAnchor = new Dictionary<int, int>();
        // Negative minimums clamp to 0, and several requirements on one anchor keep the largest.
        foreach (var requirement in input.TargetEntryGapRequirements)
        {
            var widthBelowReasonCards = Math.Max(0, requirement.MinimumWidth);
            sceneWidthByAnchor[requirement.AnchorIndex] = Math.Max(widthBelowReasonCards, sceneWidthByAnchor.GetValueOrDefault(requirement.AnchorIndex));
        }

        var reasonWidthByAnchor = new Dictionary<int, int>();
        foreach (var requirement in input.ReasonCardGapAnchors)
        {
            var reasonCardsOnly = Math.Max(0, requirement.MinimumWidth);
            reasonWidthByAnchor[requirement.AnchorIndex] = Math.Max(reasonCardsOnly, reasonWidthByAnchor.GetValueOrDefault(requirement.AnchorIndex));
        }

        // An anchor with both kinds of requirement gets scene plus reason width, never below an
        // existing default; scene 100 and reason 50 at anchor 32 give max(150, 64) = 150.
        foreach (var (anchorIndex, sceneWidth) in sceneWidthByAnchor)
        {
            var reasonWidthOnlyCards = reasonWidthByAnchor.GetValueOrDefault(anchorIndex);
            var hasReasonCards = reasonWidthByAnchor.TryGetValue(anchorIndex, out _);
            var occupant = sceneWidth + (hasReasonCards ? reasonWidthOnlyCards : 0);
            anchorWidth[anchorIndex] = Math.Max(occupant, anchorWidth.GetValueOrDefault(anchorIndex));
            anchorKind[anchorIndex] = hasReasonCards ? GapKind.ReasonCard : GapKind.SceneBreak;
        }

        // Runs after the scene loop, so ReasonCard outranks SceneBreak, and anchors with only
        // reason cards are added here.
        foreach (var (anchorIndex, reasonWidthWithoutScene) in reasonWidthByAnchor)
        {
            var reasonTotal = reasonWidthWithoutScene + sceneWidthByAnchor.GetValueOrDefault(anchorIndex);
            anchorWidth[anchorIndex] = Math.Max(reasonTotal, anchorWidth.GetValueOrDefault(anchorIndex));
            anchorKind[anchorIndex] = GapKind.ReasonCard;
        }

        return RenderGapMap.Build(anchorWidth, 16);
    }

    private static List<GapRegion> CollectGapRegions(RenderGapMap map, Dictionary<int, GapKind> anchorKind)
    {
        var regions = new List<GapRegion>();
        foreach (var (anchorIndex, kind) in anchorKind)
            regions.Add(new GapRegion(
                map.RightExclusivePx(anchorIndex),
                map.LeftPx(anchorIndex),
                kind));
        // Dictionary order is unspecified, so sorting puts regions left to right.
        regions.Sort((left, right) => left.LeftPx.CompareTo(right.LeftPx));
        return regions;
    }

    private static int MaxIndex(WorkspaceLayoutInput input)
    {
        // Takes the furthest lane or timestamp end across both sections; with empty input it stays
        // 0 and no default anchors are made.
        var maxIndex = 0;
        foreach (var lane in input.Lanes)
            if (lane.Length > maxIndex) maxIndex = lane.Length;
        foreach (var lane in input.BackgroundLanes)
            if (lane.Length > maxIndex) maxIndex = lane.Length;
        foreach (var timestamp in input.Timestamps)
        {
            var endIndex = timestamp.StartIndex + timestamp.LengthIndex;
            if (endIndex > maxIndex) maxIndex = endIndex;
        }
        foreach (var timestamp in input.BackgroundTimestamps)
        {
            var endIndex = timestamp.StartIndex + timestamp.LengthIndex;
            if (endIndex > maxIndex) maxIndex = endIndex;
        }
        return maxIndex;
    }
}
