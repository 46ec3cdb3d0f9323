/*
 * Static drag-geometry helpers that turn pointer positions into grid indices, lane targets and
 * drop decisions, with no shared state. They clamp scene resizes inside a focus and map pointers
 * to timestamp columns and lane boundaries. They also push items clear of obstacles and decide how
 * a drop inside the same focus lands. ResolveSameFocusDrop chains SpaceFloor, ResolveHoveredSlot,
 * ResolveCommandProbeIndex and IsNoOpInsertion, and ResolveHoveredSlot relies on the private
 * snapping helpers.
 */
using Elvoro.Core.Geometry.Ranges;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Core.Geometry;

public static class WorkspaceDragGeometry
{
    /// <summary>
    /// NewStart is relative to the focus start; the two clamped values are absolute indices of the
    /// scene's edges after the resize.
    /// </summary>
    public readonly record struct SceneResizeBounds(int NewStart, int NewLength, int ClampedAbsoluteStart, int ClampedAbsoluteEnd);
    /// <summary>
    /// LaneIndex is set when the pointer is over an existing lane, with BoundaryY left at 0;
    /// NewLaneInsertIndex and BoundaryY are set when a new lane would be inserted at a boundary.
    /// </summary>
    public readonly record struct FocusVerticalTarget(int? LaneIndex, int? NewLaneInsertIndex, double BoundaryY);
    public readonly record struct HoveredSlot(int BoundaryIndex, bool SideIsRight);
    public enum SameFocusDropKind
    {
        Fill,
        Shift,
    }

    public enum HorizontalDragDirection
    {
        Left,
        Right,
    }

    /// <summary>
    /// Fill results carry no Slot and no ForcedShiftSpaceDrop; Shift results always carry a Slot.
    /// </summary>
    public readonly record struct SameFocusDropResolution(
        SameFocusDropKind Kind,
        int LandingStart,
        int CommandLocalDropIndex,
        HoveredSlot? Slot,
        int? ForcedShiftSpaceDrop,
        bool IsNoOpInsertion);

    /// <summary>
    /// Moves one edge to the pointer while keeping the other fixed and the length within
    /// minLength..maxLength. Example: focusStart 10, sceneStart 5, length 8 gives absolute 15..23;
    /// left edge with min 2, max 12 clamps to 11..21, so pointer 8 becomes start 11, NewStart 1,
    /// NewLength 12. Math.Clamp throws if a lower bound exceeds its upper bound, so callers must
    /// pass bounds that admit a valid length.
    /// </summary>
    public static SceneResizeBounds ResolveSceneResize(
        bool leftEdge,
        int focusStart,
        int focusEnd,
        int sceneStart,
        int sceneLength,
        int pointerIndex,
        int minLength,
        int maxLength)
    {
        int sceneAbsoluteStart = focusStart + sceneStart;
        int sceneAbsoluteEnd = sceneAbsoluteStart + sceneLength;

        if (leftEdge)
        {
            int lowerBound = Math.Max(focusStart, sceneAbsoluteEnd - maxLength);
            int upperBound = sceneAbsoluteEnd - minLength;
            int clampedAbsoluteStart = Math.Clamp(pointerIndex, lowerBound, upperBound);
            return new SceneResizeBounds(
                clampedAbsoluteStart - focusStart,
                sceneAbsoluteEnd - clampedAbsoluteStart,
                clampedAbsoluteStart,
                sceneAbsoluteEnd);
        }

        // The right edge may not pass focusEnd, and the start stays at sceneStart.
        int rightLowerBound = sceneAbsoluteStart + minLength;
        int rightUpperBound = Math.Min(focusEnd, sceneAbsoluteStart + maxLength);
        int clampedAbsoluteEnd = Math.Clamp(pointerIndex, rightLowerBound, rightUpperBound);
        return new SceneResizeBounds(
            sceneStart,
            clampedAbsoluteEnd - sceneAbsoluteStart,
            sceneAbsoluteStart,
            clampedAbsoluteEnd);
    }

    /// <summary>
    /// Returns the first column that contains spaceIndex. A miss after the first column's start
    /// maps to the last column, and a miss before it maps to 0; with columns [0,4) and [4,8), index
    /// 10 gives 1 and index -2 gives 0.
    /// </summary>
    public static int ResolveTimestampDropIndex(
        IReadOnlyList<HalfOpenRange> columns,
        int spaceIndex)
    {
        if (columns.Count == 0)
            throw new ArgumentException("At least one timestamp column is required.", nameof(columns));

        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Contains(spaceIndex))
                return i;
        }

        return spaceIndex >= columns[0].Start
            ? columns.Count - 1
            : 0;
    }

    /// <summary>
    /// Checks run in order: near the top edge inserts at 0, near the bottom inserts at Count, near
    /// a midpoint between adjacent lanes inserts between them, otherwise the lane containing worldY
    /// is returned. Example with lanes 0..10 and 20..30 and margin 2: 15 inserts at 1, 5 returns
    /// lane 0, and 12 matches nothing and falls through to the last lane.
    /// </summary>
    public static FocusVerticalTarget ResolveFocusVerticalTarget(
        IReadOnlyList<RectD> laneBounds,
        double worldY,
        double margin)
    {
        if (laneBounds.Count == 0)
            throw new ArgumentException("At least one lane band is required.", nameof(laneBounds));

        if (worldY <= laneBounds[0].Y + margin)
            return new FocusVerticalTarget(null, 0, laneBounds[0].Y);

        int lastLaneIndex = laneBounds.Count - 1;
        if (worldY >= laneBounds[lastLaneIndex].Bottom - margin)
            return new FocusVerticalTarget(null, laneBounds.Count, laneBounds[lastLaneIndex].Bottom);

        for (int boundaryIndex = 0; boundaryIndex < lastLaneIndex; boundaryIndex++)
        {
            double boundaryY = (laneBounds[boundaryIndex].Bottom + laneBounds[boundaryIndex + 1].Y) / 2d;
            if (Math.Abs(worldY - boundaryY) <= margin)
                return new FocusVerticalTarget(null, boundaryIndex + 1, boundaryY);
        }

        for (int laneIndex = 0; laneIndex < laneBounds.Count; laneIndex++)
        {
            if (worldY >= laneBounds[laneIndex].Y && worldY <= laneBounds[laneIndex].Bottom)
                return new FocusVerticalTarget(laneIndex, null, 0d);
        }

        return new FocusVerticalTarget(
            worldY < laneBounds[0].Y ? 0 : lastLaneIndex,
            null,
            0d);
    }

    /// <summary>
    /// Picks the nearest boundary among each lane's top and the last lane's bottom; strict
    /// comparisons keep the earlier index on ties.
    /// </summary>
    public static FocusVerticalTarget ResolveEmptyFocusLaneInsertion(
        IReadOnlyList<RectD> laneBounds,
        double worldY)
    {
        if (laneBounds.Count == 0)
            throw new ArgumentException("At least one lane band is required.", nameof(laneBounds));

        int insertionIndex = 0;
        double boundaryY = laneBounds[0].Y;
        double bestDistance = Math.Abs(worldY - boundaryY);
        for (int boundaryIndex = 1; boundaryIndex < laneBounds.Count; boundaryIndex++)
        {
            double candidateBoundaryY = laneBounds[boundaryIndex].Y;
            double distance = Math.Abs(worldY - candidateBoundaryY);
            if (distance >= bestDistance)
                continue;

            insertionIndex = boundaryIndex;
            boundaryY = candidateBoundaryY;
            bestDistance = distance;
        }

        double bottomBoundaryY = laneBounds[^1].Bottom;
        if (Math.Abs(worldY - bottomBoundaryY) < bestDistance)
        {
            insertionIndex = laneBounds.Count;
            boundaryY = bottomBoundaryY;
        }

        return new FocusVerticalTarget(null, insertionIndex, boundaryY);
    }

    /// <summary>
    /// Keeps an item inside the lane; with laneLength 10 and itemLength 4 the start ranges 0..6,
    /// and an item longer than the lane pins to 0.
    /// </summary>
    public static int ClampStartIndex(int laneLength, int globalIndex, int itemLength)
    {
        int maxStart = Math.Max(0, laneLength - itemLength);
        return Math.Clamp(globalIndex, 0, maxStart);
    }

    /// <summary>
    /// Integer division truncates toward zero, so every negative index yields 0, while 9 with
    /// spaceLength 4 gives 8; a spaceLength of 0 throws DivideByZeroException.
    /// </summary>
    public static int SpaceFloor(int index, int spaceLength)
    {
        return Math.Max(0, (index / spaceLength) * spaceLength);
    }

    /// <summary>
    /// Clamps the start, then walks the obstacles in the movement direction and pushes the item
    /// past each one it overlaps. It returns null once a push leaves the lane. Example: lane 20,
    /// item 4, start 5 moving right past [6,9) and [9,12) goes to 9, then 12.
    /// </summary>
    public static int? ResolveNonOverlappingStart(
        int laneLength,
        int proposedStart,
        int itemLength,
        bool movingRight,
        IReadOnlyList<HalfOpenRange> obstacles)
    {
        if (laneLength < 0)
            throw new ArgumentOutOfRangeException(nameof(laneLength));
        if (itemLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(itemLength));
        ArgumentNullException.ThrowIfNull(obstacles);

        int maxStart = Math.Max(0, laneLength - itemLength);
        int adjusted = Math.Clamp(proposedStart, 0, maxStart);
        IEnumerable<HalfOpenRange> orderedObstacles = movingRight
            ? obstacles.OrderBy(static obstacle => obstacle.Start)
            : obstacles.OrderByDescending(static obstacle => obstacle.Start);

        foreach (HalfOpenRange obstacle in orderedObstacles)
        {
            int otherEnd = adjusted + itemLength;
            // Intervals that only touch at an end do not count as overlapping.
            if (!(adjusted < obstacle.End && otherEnd > obstacle.Start))
                continue;

            adjusted = movingRight ? obstacle.End : obstacle.Start - itemLength;
            if (adjusted < 0 || adjusted > maxStart)
                return null;
        }

        return adjusted;
    }

    /// <summary>
    /// With outgoing connectors the length is kept. Otherwise the item extends to the nearest
    /// obstacle start at or after the new start, or to trackExtent. Example: start 5, extent 30,
    /// starts 3, 12, 20 gives length 7.
    /// </summary>
    public static int ResolveMoveCommittedLength(
        int newFocusStart,
        int focusLength,
        bool hasOutgoingConnectors,
        int trackExtent,
        IReadOnlyList<int> destinationObstacleStarts)
    {
        if (hasOutgoingConnectors)
            return focusLength;

        int committedLength = trackExtent;
        foreach (int start in destinationObstacleStarts)
        {
            if (start >= newFocusStart && start < committedLength)
                committedLength = start;
        }

        return Math.Max(0, committedLength - newFocusStart);
    }

    /// <summary>
    /// Places the boundary after the pointed space. If it falls strictly inside an occupied span,
    /// it moves to that span's end, capped at maximumIndex; only the first such span in list order
    /// counts.
    /// </summary>
    public static int ResolveBranchDivergenceBoundary(
        int pointedSpaceStart,
        int spaceLength,
        int minimumIndex,
        int maximumIndex,
        IReadOnlyList<HalfOpenRange> occupiedSpans)
    {
        int boundary = Math.Clamp(pointedSpaceStart + spaceLength, minimumIndex, maximumIndex);
        foreach (HalfOpenRange span in occupiedSpans)
        {
            if (boundary <= span.Start || boundary >= span.End)
                continue;

            return Math.Min(maximumIndex, span.End);
        }

        return boundary;
    }

    /// <summary>
    /// An unchanged pointer keeps the previous direction, which may be null.
    /// </summary>
    public static HorizontalDragDirection? ResolveHorizontalDirection(
        double pointerWorldX,
        double previousPointerWorldX,
        HorizontalDragDirection? previousDirection)
    {
        if (pointerWorldX > previousPointerWorldX)
            return HorizontalDragDirection.Right;
        if (pointerWorldX < previousPointerWorldX)
            return HorizontalDragDirection.Left;
        return previousDirection;
    }

    /// <summary>
    /// Starts at the hovered range's grid-snapped edge on the chosen side and steps one space
    /// outward until the boundary is not strictly inside an occupied space. Leaving
    /// minIndex..maxIndexExclusive returns that limit. Example: spaceLength 4, hovered [8,12) on
    /// the right, occupied [8,16): 12 is inside, so the slot is 16.
    /// </summary>
    public static HoveredSlot ResolveHoveredSlot(
        int pointerIndex,
        bool sideIsRight,
        HalfOpenRange? hoveredBounds,
        IReadOnlyList<HalfOpenRange> occupiedSpaces,
        int minIndex,
        int maxIndexExclusive,
        int spaceLength)
    {
        // Without hovered bounds, the grid cell containing the pointer is used.
        HalfOpenRange hovered = hoveredBounds ?? new HalfOpenRange(SpaceFloor(pointerIndex, spaceLength), spaceLength);
        int current = sideIsRight
            ? SnapUpToGrid(hovered.End, spaceLength)
            : SnapDownToGrid(hovered.Start, spaceLength);
        int step = sideIsRight ? spaceLength : -spaceLength;
        // Caps the walk at the number of grid steps in the range plus two, and at least four,
        // before clamping the last position.
        int guard = Math.Max(4, ((maxIndexExclusive - minIndex) / Math.Max(1, spaceLength)) + 2);

        while (guard-- > 0)
        {
            if (current < minIndex)
                return new HoveredSlot(minIndex, sideIsRight);
            if (current > maxIndexExclusive)
                return new HoveredSlot(maxIndexExclusive, sideIsRight);

            bool insideOccupiedSpace = false;
            for (int i = 0; i < occupiedSpaces.Count; i++)
            {
                HalfOpenRange span = occupiedSpaces[i];
                if (span.Start < current && current < span.End)
                {
                    insideOccupiedSpace = true;
                    break;
                }
            }

            if (!insideOccupiedSpace)
                return new HoveredSlot(current, sideIsRight);

            current += step;
        }

        return new HoveredSlot(Math.Clamp(current, minIndex, maxIndexExclusive), sideIsRight);
    }

    /// <summary>
    /// A right-side boundary refers to the cell before it, a left-side boundary to the cell at it.
    /// </summary>
    public static int ResolveCommandProbeIndex(HoveredSlot slot)
    {
        return slot.SideIsRight
            ? slot.BoundaryIndex - 1
            : slot.BoundaryIndex;
    }

    /// <summary>
    /// Maps a cell to its index after movedCellRange is moved to landingCellIndex. Moving [4,6) to
    /// 1 sends cell 5 to 2 and cell 2 to 4; moving [2,4) to 6 sends cell 5 to 3.
    /// </summary>
    public static int ResolveShiftedCellIndex(
        int originalCellIndex,
        HalfOpenRange movedCellRange,
        int landingCellIndex)
    {
        if (movedCellRange.Contains(originalCellIndex))
            return landingCellIndex + originalCellIndex - movedCellRange.Start;

        if (landingCellIndex < movedCellRange.Start && originalCellIndex >= landingCellIndex && originalCellIndex < movedCellRange.Start)
            return originalCellIndex + movedCellRange.Length;

        int movedEnd = landingCellIndex + movedCellRange.Length;
        if (landingCellIndex > movedCellRange.Start && originalCellIndex >= movedCellRange.End && originalCellIndex < movedEnd)
            return originalCellIndex - movedCellRange.Length;

        return originalCellIndex;
    }

    /// <summary>
    /// Inserting at either edge of the dragged span leaves the order unchanged.
    /// </summary>
    public static bool IsNoOpInsertion(int resolvedBoundary, HalfOpenRange draggedSpan)
    {
        return resolvedBoundary == draggedSpan.Start || resolvedBoundary == draggedSpan.End;
    }

    public static SameFocusDropResolution ResolveSameFocusDrop(
        int pointerIndex,
        int focusLength,
        int blockLength,
        HalfOpenRange draggedSpan,
        IReadOnlyList<HalfOpenRange> occupiedSpaces,
        int spaceLength,
        HorizontalDragDirection? direction)
    {
        bool sideIsRight = direction == HorizontalDragDirection.Right;
        // A pointer past a focus edge counts as outside only while moving toward that edge.
        bool pointerIsOutsideFocus =
            (pointerIndex < 0 && direction == HorizontalDragDirection.Left)
            || (pointerIndex >= focusLength && direction == HorizontalDragDirection.Right);

        int probeIndex = Math.Clamp(pointerIndex, 0, Math.Max(0, focusLength - 1));
        int cellStart = SpaceFloor(probeIndex, spaceLength);
        HalfOpenRange? hoveredSpace = null;
        foreach (HalfOpenRange span in occupiedSpaces)
        {
            if (!span.Contains(probeIndex))
                continue;

            hoveredSpace = span;
            break;
        }

        // An empty cell where the whole block fits from the cell start without overlap is a Fill.
        // Example: focus 16, space 4, block 4, pointer 9 gives cell 8 and fillEnd 12.
        if (!hoveredSpace.HasValue && !pointerIsOutsideFocus)
        {
            int fillEnd = cellStart + blockLength;
            bool probeInterior = fillEnd <= focusLength && !occupiedSpaces.Any(s => s.Start < fillEnd && cellStart < s.End);
            if (probeInterior)
            {
                // Filling at the dragged span's own start changes nothing.
                bool noFillOp = cellStart == draggedSpan.Start;
                return new SameFocusDropResolution(SameFocusDropKind.Fill, cellStart, cellStart, null, null, noFillOp);
            }
        }

        HalfOpenRange hovered = hoveredSpace ?? new HalfOpenRange(cellStart, spaceLength);
        HoveredSlot slot = ResolveHoveredSlot(probeIndex, sideIsRight, hovered, occupiedSpaces, 0, focusLength, spaceLength);
        // The landing boundary is clamped so the block still fits inside the focus.
        int maxBoundary = Math.Max(0, focusLength - blockLength);
        int maxProbe = Math.Max(0, focusLength - 1);
        int landingBoundary = Math.Clamp(slot.BoundaryIndex, 0, maxBoundary);
        int commandLocalDropIndex = Math.Clamp(ResolveCommandProbeIndex(slot), 0, maxProbe);
        HoveredSlot? resolvedSlot = slot;
        // When the pointer is beyond the focus over an empty cell, the drop is forced to that
        // cell's index in spaces.
        int? forcedShiftSpaceDrop = !hoveredSpace.HasValue && pointerIsOutsideFocus
            ? cellStart / spaceLength
            : null;

        return new SameFocusDropResolution(
            SameFocusDropKind.Shift,
            landingBoundary,
            commandLocalDropIndex,
            resolvedSlot,
            forcedShiftSpaceDrop,
            IsNoOpInsertion(slot.BoundaryIndex, draggedSpan));
    }

    /// <summary>
    /// With a non-negative modulo, index 9 and spaceLength 4 snap up to 12; an index already on the
    /// grid is unchanged.
    /// </summary>
    private static int SnapUpToGrid(int index, int spaceLength)
    {
        int distance = WorkspaceGeometry.NonNegativeModulo(-index, spaceLength);
        return index + distance;
    }

    private static int SnapDownToGrid(int index, int spaceLength)
    {
        int distance = WorkspaceGeometry.NonNegativeModulo(index, spaceLength);
        return index - distance;
    }
}
