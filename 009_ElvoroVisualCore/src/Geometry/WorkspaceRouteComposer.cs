/*
 * Builds one orthogonal polyline per connector. Each route leaves a source anchor, turns at an
 * elbow column, crosses its reason card along the card midline, and runs up or down a return
 * vertical to a shelf row. From there it takes a lane column to a port on the target. Compose
 * creates one mutable placement per connector and runs fixed-order phases over them: elbow
 * columns, lanes and ports, return verticals, shelf packing into bands, card-clearance passes,
 * then a corner-reducing loop. One reservation index, seeded with reason cards and optional
 * workspace obstacles, is shared by every phase, so earlier claims constrain later ones and the
 * phase order matters.
 */
namespace Elvoro.VisualCore.Geometry;

public static class WorkspaceRouteComposer
{
    /// <summary>
    /// Cap on full passes in SimplifyRoutes; if a placement still changes in the ninth pass,
    /// SimplifyRoutes throws instead of returning.
    /// </summary>
    private const int MaximumSimplifierRounds = 9;
    private const int MaximumRouteCorners = 8;

    public static IReadOnlyList<WorkspaceRoute> Compose(
        IReadOnlyList<RouteConnectorInput> connectors,
        IReadOnlyList<ShelfBand> shelfBands,
        ShelfPackingOptions options,
        IReadOnlyList<WorkspaceRouteObstacle>? workspaceObstacles = null)
    {
        ArgumentNullException.ThrowIfNull(connectors);
        ArgumentNullException.ThrowIfNull(shelfBands);
        // Pitch must be positive because BandTrackCapacity divides by it and PlaceOnLowestTrack
        // steps track rows by it.
        if (options.Pitch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Pitch must be positive.");
        }

        // An empty connector list returns before the band check, so callers with nothing to route
        // need not supply bands.
        if (connectors.Count == 0)
        {
            return [];
        }

        if (shelfBands.Count == 0)
        {
            throw new ArgumentException("At least one shelf band is required when connectors are present.", nameof(shelfBands));
        }

        // Bands are sorted by top, then bottom. Every band index used by PackShelfRuns refers to
        // this sorted array, and the plus or minus one step in ApproachBandSequence relies on this
        // order.
        var bands = shelfBands
            .OrderBy(static band => band.Top)
            .ThenBy(static band => band.Bottom)
            .ToArray();
        // Placement i wraps connector i; all later phases mutate these objects in place.
        var placements = new RoutePlacement[connectors.Count];
        for (var index = 0; index < connectors.Count; index++)
        {
            placements[index] = new RoutePlacement(index, connectors[index]);
        }

        // Reason cards are registered before any column is claimed, so every phase below sees them
        // as obstacles.
        var reservations = BuildReservationIndex(connectors, workspaceObstacles);
        AssignSourceElbowColumns(placements, reservations);
        // This sets EntryKind, LaneX and Port, which every later phase reads; the elbow pass above
        // reads only the connector and the card.
        AllocateLanesAndPorts(placements);
        // Lanes are settled before return verticals because ShelfEntryX derives each vertical's
        // preferred column from LaneX.
        ResolveTopEntryLaneColumns(placements, reservations);
        ResolveLeftEntryLaneColumns(placements, reservations);
        AssignReturnVerticalColumns(placements, reservations);
        // Packing needs ReturnVerticalX, because RunRight includes it. The clearance passes after
        // it need ShelfY, because LaneExtent and ReturnVerticalExtent are measured from it.
        PackShelfRuns(placements, bands, options);
        EnforceLaneCardClearance(placements, reservations);
        EnforceLeftEntryLaneCardClearance(placements, reservations);
        // Left-entry lanes are spread again because the clearance pass before it may have moved
        // them onto shared columns.
        ResolveLeftEntryLaneColumns(placements, reservations);
        EnforceReturnVerticalCardClearance(placements, reservations);
        // Every route's horizontal segments are registered here, so the row checks during
        // simplification see the rows other routes actually draw.
        RegisterDrawnRows(placements, reservations);
        SimplifyRoutes(
            placements,
            reservations,
            workspaceObstaclesSupplied: workspaceObstacles is { Count: > 0 });
        return BuildRoutes(placements);
    }

    private static WorkspaceRoute[] BuildRoutes(RoutePlacement[] placements)
    {
        // Output order depends only on target, lane column, shelf row and connector id, not on the
        // order of the input connectors.
        var ordered = placements
            .OrderBy(static placement => placement.Connector.TargetId)
            .ThenBy(static placement => placement.LaneX)
            .ThenBy(static placement => placement.ShelfY)
            .ThenBy(static placement => placement.Connector.ConnectorId)
            .ToArray();
        var routes = new WorkspaceRoute[ordered.Length];
        for (var index = 0; index < ordered.Length; index++)
        {
            var placement = ordered[index];
            var connector = placement.Connector;
            var points = BuildRoutePolyline(placement);
            routes[index] = new WorkspaceRoute(
                connector.ConnectorId,
                points,
                placement.Port,
                placement.EntryKind,
                placement.SourceElbowX,
                placement.ReturnVerticalX);
        }

        return routes;
    }

    /// <summary>
    /// The route visits, in this order: source, elbow pair, card left and right at the midline,
    /// return vertical pair, shelf entry, an optional left-entry drop, and the port. Duplicates and
    /// straight-through points are removed afterwards.
    /// </summary>
    private static IReadOnlyList<PointD> BuildRoutePolyline(RoutePlacement placement)
    {
        var connector = placement.Connector;
        var card = connector.ReasonCard;
        var cardMidY = placement.CardMidY;
        var source = connector.SourceAnchor.Point;
        var returnEntry = new PointD(card.Left, cardMidY);
        var returnExit = new PointD(card.Right, cardMidY);
        var shelfEntry = new PointD(placement.LaneX, placement.ShelfY);
        var returnX = placement.ReturnVerticalX;
        var points = new List<PointD> { source };

        // The elbow pair is added only when the source is off the midline row and off the card's
        // left x. For example, source (100,50), card left 200, midline 80 and elbow 180 give
        // (100,50), (180,50), (180,80), (200,80).
        if (source.Y != returnEntry.Y)
        {
            if (source.X != returnEntry.X)
            {
                points.Add(new PointD(placement.SourceElbowX, source.Y));
                points.Add(new PointD(placement.SourceElbowX, returnEntry.Y));
            }
        }

        points.Add(returnEntry);
        points.Add(returnExit);
        // When the shelf row equals the card midline row, the route stays on one row from the card
        // to the shelf entry, with no return vertical.
        if (returnExit.Y != shelfEntry.Y)
        {
            points.Add(new PointD(returnX, returnExit.Y));
            points.Add(new PointD(returnX, shelfEntry.Y));
        }

        points.Add(shelfEntry);
        // A left entry drops along the lane column from the shelf row to the port row before
        // turning to the port on the target's left edge. A top entry's port already shares the
        // lane x, so the shelf entry leads straight to it.
        if (placement.EntryKind == WorkspaceConnectorTargetEntry.Left)
        {
            points.Add(new PointD(placement.LaneX, placement.Port.Y));
        }

        points.Add(placement.Port);
        // Simplify makes the point count reflect real bends, which CornerCount relies on.
        return Simplify(points);
    }

    /// <summary>
    /// Single pass: a repeat of the last kept point is skipped, and kept points that lie on one
    /// axis line with the new point are popped. For example, (0,0), (5,0), (10,0), (10,4) becomes
    /// (0,0), (10,0), (10,4).
    /// </summary>
    private static IReadOnlyList<PointD> Simplify(IReadOnlyList<PointD> points)
    {
        var simplified = new List<PointD>(points.Count);
        foreach (var point in points)
        {
            if (simplified.Count > 0 && simplified[^1] == point)
            {
                continue;
            }

            // The check ignores direction, so a path that doubles back on the same line is
            // shortened too: (0,0), (10,0), (4,0) becomes (0,0), (4,0).
            while (simplified.Count >= 2 && AreCollinear(simplified[^2], simplified[^1], point))
            {
                simplified.RemoveAt(simplified.Count - 1);
            }

            simplified.Add(point);
        }

        return simplified;
    }

    private static bool AreCollinear(PointD first, PointD second, PointD third)
    {
        // Only axis-aligned triples count as collinear; three points on one diagonal line are
        // kept.
        return (first.X == second.X && second.X == third.X) ||
               (first.Y == second.Y && second.Y == third.Y);
    }

    /// <summary>
    /// Phase 1: source elbow columns. Reasons emerging from the same source card cascade
    /// around one preferred elbow, then each claims a free column within the span between
    /// its two endpoints.
    /// </summary>
    private static void AssignSourceElbowColumns(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        // Each source's connectors form one cascade; connectors from different sources are spread
        // only by the reservation pass below.
        foreach (var group in placements.GroupBy(static placement => placement.Connector.SourceId))
        {
            // Sorting by card top makes the cascade offsets follow the vertical order of the
            // cards.
            var ordered = group
                .OrderBy(static placement => placement.Connector.ReasonCard.Top)
                .ThenBy(static placement => placement.Connector.ConnectorId)
                .ToArray();
            for (var index = 0; index < ordered.Length; index++)
            {
                var placement = ordered[index];
                var source = placement.Connector.SourceAnchor.Point;
                var cardLeft = (double)placement.Connector.ReasonCard.Left;
                var cardMidY = placement.CardMidY;
                // Within 24px of the card midline, the elbow hugs the card 12px off its edge;
                // otherwise it is centred in a corridor whose width is the arm width for this
                // group's size.
                var preferred = Math.Abs(source.Y - cardMidY) <= 24d
                    ? CardHuggingElbowX(source.X, cardLeft, clearance: 12d)
                    : CorridorCenteredX(source.X, cardLeft, WorkspaceGeometry.ReasonConnectorArmFor(ordered.Length));
                // Offsets are 8px apart and centred on zero: a group of three gets -8, 0, +8, and
                // a group of two gets -4, +4.
                var cascade = (index - (ordered.Length - 1) / 2d) * 8d;
                // The clamp keeps the elbow between the source x and the card's left edge; the
                // later claim narrows this to ElbowCascadeSpan.
                placement.SourceElbowX = Math.Clamp(preferred + cascade, Math.Min(source.X, cardLeft), Math.Max(source.X, cardLeft));
            }
        }

        // Groups cascade deterministic pitch-wide offsets around one centered elbow; this pass resolves
        // any remaining overlap with other reservations deterministically.
        foreach (var placement in InDeterministicOrder(placements))
        {
            // Claims run in card-midline order, so when two elbows compete for a column, the one
            // with the smaller midline asks first.
            var source = placement.Connector.SourceAnchor.Point;
            var cardLeft = (double)placement.Connector.ReasonCard.Left;
            var (minimum, maximum) = ElbowCascadeSpan(source.X, cardLeft);
            placement.SourceElbowX = reservations.ClaimColumn(
                placement.Ownership,
                RouteColumnRole.SourceElbow,
                placement.SourceElbowX,
                8d,
                minimum,
                maximum);
        }
    }

    /// <summary>
    /// The elbow stays within the span between source and reason card, at least 12px off
    /// the card's edge unless the span is narrower than that.
    /// </summary>
    private static (double Minimum, double Maximum) ElbowCascadeSpan(double sourceX, double cardLeftX)
    {
        var spanLeft = Math.Min(sourceX, cardLeftX);
        var spanRight = Math.Max(sourceX, cardLeftX);
        // For source 100 and card left 200 the span is (100, 188); for source 300 and card left
        // 200 it is (212, 300). For source 195 and card left 200, 188 falls below 195, so Max
        // collapses the span to (195, 195).
        return sourceX <= cardLeftX
            ? (spanLeft, Math.Max(spanLeft, spanRight - 12d))
            : (Math.Min(spanRight, spanLeft + 12d), spanRight);
    }

    /// <summary>
    /// Phase 2: shared top-entry lanes claim columns across the target width.
    /// </summary>
    private static void ResolveTopEntryLaneColumns(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        // Lanes claim in order of target top, then card midline, then id, so earlier lanes keep
        // their preferred columns when claims compete.
        foreach (var lane in placements
            .Where(static placement => placement.EntryKind == WorkspaceConnectorTargetEntry.Top)
            .OrderBy(static placement => placement.Connector.TargetBounds.Top)
            .ThenBy(static placement => placement.CardMidY)
            .ThenBy(static placement => placement.Connector.ConnectorId)
            .ToArray())
        {
            var bounds = lane.Connector.TargetBounds;
            var minimum = bounds.Left + 5;
            // Max keeps the range from inverting when the target is narrower than 10px; it then
            // collapses to left + 5.
            var maximum = Math.Max(minimum, bounds.Right - 5);
            var laneX = reservations.ClaimColumn(
                lane.Ownership,
                RouteColumnRole.Lane,
                lane.LaneX,
                24d,
                minimum,
                maximum);
            // LaneX is an integer, so the claimed column is rounded; the port is rebuilt at that x
            // on the target's top edge.
            lane.LaneX = (int)Math.Round(laneX);
            lane.Port = new PointD(lane.LaneX, bounds.Top);
            ReserveLaneColumn(lane, reservations);
        }
    }

    /// <summary>
    /// Left-entry lanes release their columns, then each claims a free column stepped left of
    /// its shared lane by the size of the group sharing that lane.
    /// </summary>
    private static void ResolveLeftEntryLaneColumns(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        var members = placements
            .Where(static placement => placement.EntryKind == WorkspaceConnectorTargetEntry.Left)
            .OrderBy(static placement => placement.CardMidY)
            .ThenBy(static placement => placement.Connector.ConnectorId)
            .ToArray();
        // Group sizes are keyed by each lane's x before any lane moves. Each lookup below uses the
        // member's own old x, read before it is overwritten.
        var groupSizeByLaneX = members
            .GroupBy(static placement => placement.LaneX)
            .ToDictionary(static group => group.Key, static group => group.Count());
        foreach (var member in members)
        {
            // Release this connector's buckets first, or its own old column counts as a conflict.
            reservations.ReleaseColumn(member.Connector.ConnectorId, RouteColumnRole.Lane);
        }

        foreach (var member in members)
        {
            // This value is the size of the member's group, not its position in it. Every member
            // of a three-lane group at x 400 asks for 376, and FindFreeColumn's result decides
            // where each one lands.
            var rank = groupSizeByLaneX[member.LaneX];
            var preferred = member.LaneX - rank * 8d;
            var column = reservations.FindFreeColumn(
                member.Ownership,
                member.LaneX,
                8d,
                preferred,
                member.LaneX);
            // The old lane x is passed as the upper argument, and the returned column replaces
            // LaneX after rounding.
            member.LaneX = (int)Math.Round(column);
            ReserveLaneColumn(member, reservations);
        }
    }

    /// <summary>
    /// Phase 3: return-vertical columns claim a free column right of each reason card, in
    /// deterministic order.
    /// </summary>
    private static void AssignReturnVerticalColumns(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        foreach (var placement in InDeterministicOrder(placements))
        {
            var cardRight = (double)placement.Connector.ReasonCard.Right;
            // With card right 300 and lane 340, the preferred column is 320. With the lane at 250,
            // left of the card, it is 324, the centre of the 48px arm.
            var preferred = ShelfEntryX(cardRight, placement.LaneX);
            placement.ReturnVerticalX = reservations.ClaimColumn(
                placement.Ownership,
                RouteColumnRole.ReturnVertical,
                preferred,
                8d,
                cardRight,
                cardRight + 48d);
        }
    }

    /// <summary>
    /// Top-entry lanes must clear reason cards along their vertical extent while staying
    /// inside the target's entry span.
    /// </summary>
    private static void EnforceLaneCardClearance(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        // Lanes are handled per target, because each target's lanes must stay ordered within that
        // target's entry span.
        var topEntryGroups = placements
            .Where(static placement => placement.EntryKind == WorkspaceConnectorTargetEntry.Top)
            .GroupBy(static placement => placement.Connector.TargetId);
        // One zone list is created per call and handed to every target's pass.
        var zones = new List<(double Minimum, double Maximum)>();
        foreach (var group in topEntryGroups)
        {
            var bounds = group.First().Connector.TargetBounds;
            // Lanes are processed from right to left, so each lane's final x can cap the next one.
            var orderedTopLanes = group
                .OrderByDescending(static placement => placement.LaneX)
                .ToArray();
            EnforceLaneCardClearanceForOneTarget(orderedTopLanes, bounds, reservations, zones);
        }
    }

    /// <summary>
    /// The buffer is owned by the caller (the orchestration above allocates once per compose, not per group);
    /// CollectForbiddenColumns clears it on entry, so its prior content never leaks across calls.
    /// </summary>
    private static void EnforceLaneCardClearanceForOneTarget(
        IReadOnlyList<RoutePlacement> orderedTopLanes,
        Rect target,
        WorkspaceRouteReservationIndex reservations,
        List<(double Minimum, double Maximum)> reusableZoneBuffer)
    {
        var entryMinimum = target.Left + 5;
        var entryMaximum = Math.Max(entryMinimum, target.Right - 5);
        // Starting one past entryMaximum lets the first lane use the full entry span.
        var outsideNeighbor = entryMaximum + 1;
        foreach (var lane in orderedTopLanes)
        {
            var legalMinimum = entryMinimum;
            // Later lanes are capped one pixel left of the previous lane's final x. If the
            // previous lane ended at 250, the next may use at most 249, which keeps the
            // right-to-left order. Max keeps the range from inverting.
            var legalMaximum = Math.Max(legalMinimum, Math.Min(entryMaximum, outsideNeighbor - 1));
            var requested = Math.Clamp(lane.LaneX, legalMinimum, legalMaximum);
            // The lane's vertical run goes from the shelf row to the port row; reason cards within
            // that run, widened by 12px, become forbidden zones.
            var (minimum, maximum) = lane.LaneExtent;
            reservations.CollectForbiddenColumns(reusableZoneBuffer, RouteOwnership.EveryObstacle, RouteObstacleClass.ReasonCard, minimum, maximum, 12d);
            // A NaN result means no free column exists in the legal range outside the zones.
            var (result, below, above) = WorkspaceRouteReservationIndex.NearestFreeColumnOutsideZones(
                requested, legalMinimum, legalMaximum, reusableZoneBuffer);
            var preferredColumn = double.IsNaN(result) ? requested : result;
            // When nothing is free, the lane keeps its requested column and may claim across the
            // whole legal range.
            if (double.IsNaN(result))
            {
                below = legalMinimum;
                above = legalMaximum;
            }

            // The lane must also stay clear of its own return vertical: when the preferred column
            // falls within 8px of it, retry with that span excluded and keep the first choice if
            // nothing else is free.
            if (preferredColumn >= lane.ReturnVerticalX - 8 && preferredColumn <= lane.ReturnVerticalX + 8)
            {
                // The zones are copied, so the added exclusion never enters the shared buffer used
                // by the next lane.
                var verticalExcluded = new List<(double Minimum, double Maximum)>(reusableZoneBuffer)
                {
                    (lane.ReturnVerticalX - 8, lane.ReturnVerticalX + 8),
                };
                var (vResult, vBelow, vAbove) = WorkspaceRouteReservationIndex.NearestFreeColumnOutsideZones(
                    requested, legalMinimum, legalMaximum, verticalExcluded);
                if (!double.IsNaN(vResult))
                {
                    preferredColumn = vResult;
                    below = vBelow;
                    above = vAbove;
                }
            }

            // Claims the adjusted column within the free interval found around it, so the claim
            // cannot slide back into a card zone.
            var column = reservations.ClaimColumn(
                lane.Ownership,
                RouteColumnRole.Lane,
                preferredColumn,
                24d,
                below,
                above);
            lane.LaneX = (int)Math.Round(column);
            // Only the port's x changes; it stays on the target's top row.
            lane.Port = new PointD(lane.LaneX, lane.Port.Y);
            ReserveLaneColumn(lane, reservations);
            // This lane's final x becomes the right-hand cap for the next, smaller lane.
            outsideNeighbor = lane.LaneX;
        }
    }

    /// <summary>
    /// Left-entry lanes that cross reason cards move to the nearest free column left of the
    /// crossed cards.
    /// </summary>
    private static void EnforceLeftEntryLaneCardClearance(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        // One zone buffer serves every lane; CollectForbiddenColumns fills it for each lane in
        // turn.
        var zones = new List<(double Minimum, double Maximum)>();
        foreach (var lane in placements)
        {
            if (lane.EntryKind != WorkspaceConnectorTargetEntry.Left)
            {
                continue;
            }

            var (minimum, maximum) = lane.LaneExtent;
            reservations.CollectForbiddenColumns(zones, RouteOwnership.EveryObstacle, RouteObstacleClass.ReasonCard, minimum, maximum, 12d);
            // A lane whose vertical run crosses no reason card keeps its column.
            if (zones.Count == 0)
            {
                continue;
            }

            double requested = lane.LaneX;
            // The search reaches 12px past the leftmost crossed zone. For a lane at 400 crossing a
            // zone 380 to 460, the search range is 368 to 400.
            var legalLeft = Math.Min(requested, zones.Min(static zone => zone.Minimum)) - 12d;
            // The upper bound is the current column, so this pass can only move a lane left.
            var (column, below, above) = WorkspaceRouteReservationIndex.NearestFreeColumnOutsideZones(requested, legalLeft, requested, zones);
            if (double.IsNaN(column))
            {
                continue;
            }

            var claimed = reservations.ClaimColumn(
                lane.Ownership,
                RouteColumnRole.Lane,
                column,
                8d,
                below,
                above);
            lane.LaneX = (int)Math.Round(claimed);
            ReserveLaneColumn(lane, reservations);
        }
    }

    /// <summary>
    /// Re-seats return verticals that actually draw, meaning the shelf row is off the card midline.
    /// Verticals are grouped by the x of their card's right edge. Each first gets an anchor clear
    /// of reason cards along its own vertical run. The group then either re-claims at those anchors
    /// with the minimum pitch, or is spread evenly over the arm when the minimum pitch does not
    /// fit.
    /// </summary>
    private static void EnforceReturnVerticalCardClearance(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        // A vertical whose shelf row equals the card midline draws no segment, so it is left where
        // it is.
        var verticals = placements.Where(static placement => placement.ShelfY != placement.CardMidY).ToArray();
        var zones = new List<(double Minimum, double Maximum)>();
        foreach (var cardGroup in verticals.GroupBy(static placement => placement.Connector.ReasonCard.Right))
        {
            var ordered = cardGroup
                .OrderBy(static placement => placement.CardMidY)
                .ThenBy(static placement => placement.Connector.ConnectorId)
                .ToArray();
            var anchors = new (double Preferred, double Minimum, double Maximum)[ordered.Length];
            for (var index = 0; index < ordered.Length; index++)
            {
                var vertical = ordered[index];
                var connector = vertical.Connector;
                var card = connector.ReasonCard;
                var (preferredMinimum, preferredMaximum) = vertical.ReturnVerticalExtent;
                var minimum = (double)card.Right;
                // The allowed strip right of the card is the arm width for this group's size,
                // rather than the fixed 48px used in AssignReturnVerticalColumns.
                var maximum = (double)(card.Right + WorkspaceGeometry.ReasonConnectorArmFor(ordered.Length));
                reservations.CollectForbiddenColumns(zones, vertical.Ownership, RouteObstacleClass.ReasonCard, preferredMinimum, preferredMaximum, 12d);
                var requested = Math.Clamp(vertical.ReturnVerticalX, minimum, maximum);
                var (preferred, below, above) = WorkspaceRouteReservationIndex.NearestFreeColumnOutsideZones(
                    requested, minimum, maximum, zones);
                // When no free column exists, the anchor is pinned to the clamped request with a
                // zero-width range.
                anchors[index] = double.IsNaN(preferred)
                    ? (requested, requested, requested)
                    : (preferred, below, above);
            }

            // All of the group's columns are released before any re-claim, so a vertical's old
            // column does not block its neighbours.
            foreach (var vertical in ordered)
            {
                reservations.ReleaseColumn(vertical.Connector.ConnectorId, RouteColumnRole.ReturnVertical);
            }

            // The group keeps the minimum pitch when it fits the scaled arm width.
            if ((ordered.Length - 1) * 8d <= WorkspaceGeometry.ReasonConnectorArmFor(ordered.Length))
            {
                for (var index = 0; index < ordered.Length; index++)
                {
                    var anchor = anchors[index];
                    var vertical = ordered[index];
                    vertical.ReturnVerticalX = reservations.ClaimColumn(
                        vertical.Ownership,
                        RouteColumnRole.ReturnVertical,
                        anchor.Preferred,
                        8d,
                        anchor.Minimum,
                        anchor.Maximum);
                }

                continue;
            }

            // Otherwise the verticals are spread evenly over the scaled arm.
            var pitch = (double)WorkspaceGeometry.ReasonConnectorArmFor(ordered.Length) / (ordered.Length - 1);
            // Verticals are re-claimed in order of their anchor range, lowest minimum first,
            // rather than in midline order.
            var processed = Enumerable.Range(0, ordered.Length)
                .OrderBy(index => anchors[index].Minimum)
                .ThenBy(index => anchors[index].Maximum);
            var previousAssigned = double.NegativeInfinity;
            foreach (var index in processed)
            {
                var anchor = anchors[index];
                // Each request is at least the previous assigned column plus the pitch, kept
                // within the vertical's own anchor range.
                var requested = Math.Clamp(Math.Max(previousAssigned, anchor.Minimum), anchor.Minimum, anchor.Maximum);
                var assigned = reservations.ClaimColumn(
                    ordered[index].Ownership,
                    RouteColumnRole.ReturnVertical,
                    requested,
                    8d,
                    anchor.Minimum,
                    anchor.Maximum);
                ordered[index].ReturnVerticalX = assigned;
                previousAssigned = assigned + pitch;
            }
        }
    }

    private static void ReserveLaneColumn(RoutePlacement placement, WorkspaceRouteReservationIndex reservations)
    {
        reservations.ReserveColumn(placement.Ownership, RouteColumnRole.Lane, placement.LaneX);
    }

    /// <summary>
    /// Card midline, then connector id; used by the elbow pass, return-vertical assignment and
    /// simplification, so ties between equal midlines resolve the same way every run.
    /// </summary>
    private static RoutePlacement[] InDeterministicOrder(RoutePlacement[] placements)
    {
        return placements
            .OrderBy(static placement => placement.CardMidY)
            .ThenBy(static placement => placement.Connector.ConnectorId)
            .ToArray();
    }

    /// <summary>
    /// Elbow x for a source near card-midline height: <paramref name="clearance"/> off the
    /// card on the approach side, or less when the gap is narrower.
    /// </summary>
    private static double CardHuggingElbowX(double reach, double cardEdge, double clearance)
    {
        // With reach 100, card edge 200 and clearance 12, the elbow is at 188. With reach 195 the
        // gap is only 5, so the elbow is at 195.
        var span = Math.Abs(cardEdge - reach);
        var offset = Math.Min(clearance, span);
        return reach <= cardEdge ? cardEdge - offset : cardEdge + offset;
    }

    private static double CorridorCenteredX(double reach, double cardEdge, double armWidth)
    {
        // The offset from the card is half of the arm width or the gap, whichever is smaller.
        // Reach 100, card edge 200 and arm 40 give 180.
        var span = Math.Abs(cardEdge - reach);
        var clearance = Math.Min(armWidth, span) / 2d;
        return reach <= cardEdge ? cardEdge - clearance : cardEdge + clearance;
    }

    private static double ShelfEntryX(double cardRight, double laneX)
    {
        // Centers the return vertical between the card and a lane right of it, or within the
        // full arm when the lane lies left of the card.
        return CorridorCenteredX(laneX >= cardRight ? laneX : cardRight + 48d, cardRight, 48d);
    }

    /// <summary>
    /// Repeats deterministic improvement passes until no route changes; failing to settle
    /// within the round limit is an error.
    /// </summary>
    private static void SimplifyRoutes(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations,
        bool workspaceObstaclesSupplied)
    {
        // The order is fixed once, so each round visits placements identically and a placement
        // improved earlier in a round constrains later ones.
        var ordered = InDeterministicOrder(placements);
        // One zone buffer is reused by every snap check in every round.
        var reusableZoneBuffer = new List<(double Minimum, double Maximum)>();
        for (var round = 0; round < MaximumSimplifierRounds; round++)
        {
            var changed = false;
            foreach (var placement in ordered)
            {
                changed |= TryImproveRoute(placement, reservations, reusableZoneBuffer, workspaceObstaclesSupplied);
            }

            // A round with no change is a fixed point, and the method returns.
            if (!changed)
            {
                return;
            }
        }

        // Reaching the cap means every round up to the last still changed a route.
        throw new InvalidOperationException("Route simplification failed to reach a fixed point; every accepted proposal must remove a corner.");
    }

    private static bool TryImproveRoute(
        RoutePlacement placement,
        WorkspaceRouteReservationIndex reservations,
        List<(double Minimum, double Maximum)> zoneBuffer,
        bool workspaceObstaclesSupplied)
    {
        // Both snaps are attempted; the compound or-assignment on a bool does not short-circuit,
        // so the shelf snap runs even after a vertical snap succeeds.
        var changed = TrySnapReturnVerticalOntoLane(placement, reservations, zoneBuffer);
        changed |= TrySnapShelfRunOntoPortRow(placement, reservations, zoneBuffer, workspaceObstaclesSupplied);
        if (!changed)
        {
            return false;
        }

        // A changed route re-registers its columns and rows at once, so placements later in the
        // same round check against its new geometry.
        RegisterDrawnGeometry(placement, reservations);
        return true;
    }

    /// <summary>
    /// Applies a proposal and keeps it only when the route then has strictly fewer corners;
    /// otherwise the proposal is restored.
    /// </summary>
    private static bool AcceptIfFewerCorners(
        RoutePlacement placement,
        Action<RoutePlacement> applyProposal,
        Action<RoutePlacement> restoreProposal)
    {
        var beforeCorners = CornerCount(placement);
        applyProposal(placement);
        // Ties count as failure: a proposal that leaves the corner count unchanged is undone.
        if (CornerCount(placement) < beforeCorners)
        {
            return true;
        }

        restoreProposal(placement);
        return false;
    }

    /// <summary>
    /// Moves the return vertical onto the lane column, so the return vertical and the lane share
    /// one column. The proposal must fit within the 48px strip right of the card, clear reason
    /// cards along the vertical run, find the column free, and remove a corner.
    /// </summary>
    private static bool TrySnapReturnVerticalOntoLane(
        RoutePlacement placement,
        WorkspaceRouteReservationIndex reservations,
        List<(double Minimum, double Maximum)> zoneBuffer)
    {
        double laneColumn = placement.LaneX;
        // The vertical already sits on the lane, so there is nothing to merge.
        if (laneColumn == placement.ReturnVerticalX)
        {
            return false;
        }

        var card = placement.Connector.ReasonCard;
        if (laneColumn < card.Right || laneColumn > card.Right + 48)
        {
            return false;
        }

        var (cardMinimum, cardMaximum) = placement.ReturnVerticalExtent;
        reservations.CollectForbiddenColumns(zoneBuffer, placement.Ownership, RouteObstacleClass.ReasonCard, cardMinimum, cardMaximum, 12d);
        if (FallsInsideAnyZone(laneColumn, zoneBuffer))
        {
            return false;
        }

        // The lane column must be free with 8px spacing for this owner, the same spacing the
        // return-vertical claims use.
        if (!reservations.ColumnIsFree(placement.Ownership, laneColumn, 8d))
        {
            return false;
        }

        // The previous column is captured for the restore action if the corner count does not
        // drop.
        var previousX = placement.ReturnVerticalX;
        return AcceptIfFewerCorners(
            placement,
            candidate => candidate.ReturnVerticalX = laneColumn,
            candidate => candidate.ReturnVerticalX = previousX);
    }

    /// <summary>
    /// For left-entry routes, moves the shelf row onto the port row. The lane's drop then
    /// disappears, and the return vertical runs directly from the card midline to the port row.
    /// </summary>
    private static bool TrySnapShelfRunOntoPortRow(
        RoutePlacement placement,
        WorkspaceRouteReservationIndex reservations,
        List<(double Minimum, double Maximum)> zoneBuffer,
        bool workspaceObstaclesSupplied)
    {
        if (placement.EntryKind != WorkspaceConnectorTargetEntry.Left)
        {
            return false;
        }

        var portY = placement.Port.Y;
        var slideDistance = portY - placement.ShelfY;
        // The shelf row is already the port row.
        if (slideDistance == 0)
        {
            return false;
        }

        // Without workspace obstacles the slide is capped at 36px.
        if (!workspaceObstaclesSupplied && Math.Abs(slideDistance) > 36d)
        {
            return false;
        }

        var cardMinimumY = placement.CardMidY;
        // A shelf on the card midline has no return vertical to stretch to the port row, so the
        // snap is skipped.
        if (cardMinimumY == placement.ShelfY)
        {
            return false;
        }

        var card = placement.Connector.ReasonCard;
        // This is the same 48px strip right of the card that AssignReturnVerticalColumns uses.
        if (placement.ReturnVerticalX < card.Right || placement.ReturnVerticalX > card.Right + 48)
        {
            return false;
        }

        // The return vertical then runs from the card midline to the port row, so it must
        // clear reason cards over that whole extent.
        reservations.CollectForbiddenColumns(zoneBuffer, placement.Ownership, RouteObstacleClass.ReasonCard, Math.Min(cardMinimumY, portY), Math.Max(cardMinimumY, portY), 12d);
        if (FallsInsideAnyZone(placement.ReturnVerticalX, zoneBuffer))
        {
            return false;
        }

        // The merged row must span the return vertical, the lane and the port, whichever lies
        // furthest left or right.
        var columnEnd = Math.Min(placement.ReturnVerticalX, Math.Min(placement.LaneX, placement.Port.X));
        var columnStart = Math.Max(placement.ReturnVerticalX, Math.Max(placement.LaneX, placement.Port.X));
        if (!reservations.RowIsFree(placement.Ownership, portY, columnEnd, columnStart))
        {
            return false;
        }

        // With workspace obstacles supplied, the merged row must also clear every obstacle by the margin.
        if (workspaceObstaclesSupplied && !reservations.RowClearsObstacles(placement.Ownership, RouteObstacleClass.All, portY, columnEnd, columnStart, 12d))
        {
            return false;
        }

        var previousShelfY = placement.ShelfY;
        return AcceptIfFewerCorners(
            placement,
            candidate => candidate.ShelfY = (int)Math.Round(portY),
            candidate => candidate.ShelfY = previousShelfY);
    }

    private static void RegisterDrawnRows(
        RoutePlacement[] placements,
        WorkspaceRouteReservationIndex reservations)
    {
        // This runs after all clearance passes and before simplification, so every route's final
        // pre-simplify geometry is registered.
        foreach (var placement in placements)
        {
            RegisterDrawnGeometry(placement, reservations);
        }
    }

    /// <summary>
    /// Reserves the owner's columns and replaces its registered rows with the horizontal
    /// segments of the polyline that will be drawn.
    /// </summary>
    private static void RegisterDrawnGeometry(RoutePlacement placement, WorkspaceRouteReservationIndex reservations)
    {
        // Columns are reserved again for the current x values, since simplification may have moved
        // them.
        ReserveLaneColumn(placement, reservations);
        reservations.ReserveColumn(placement.Ownership, RouteColumnRole.SourceElbow, placement.SourceElbowX);
        reservations.ReserveColumn(placement.Ownership, RouteColumnRole.ReturnVertical, placement.ReturnVerticalX);
        var polyline = BuildRoutePolyline(placement);
        var segments = new List<(double Y, double MinimumX, double MaximumX)>(polyline.Count);
        for (var index = 1; index < polyline.Count; index++)
        {
            var start = polyline[index - 1];
            var end = polyline[index];
            // Only segments that run horizontally with nonzero length are registered as rows;
            // vertical and zero-length steps are skipped.
            if (start.Y == end.Y && start.X != end.X)
            {
                segments.Add((start.Y, Math.Min(start.X, end.X), Math.Max(start.X, end.X)));
            }
        }

        reservations.SetOwnerRows(placement.Connector.ConnectorId, segments);
    }

    private static int CornerCount(RoutePlacement placement)
    {
        // Every point between the two ends is a bend after Simplify, so a five-point route has
        // three corners.
        return Math.Max(0, BuildRoutePolyline(placement).Count - 2);
    }

    private static bool FallsInsideAnyZone(double x, IReadOnlyList<(double Minimum, double Maximum)> zones)
    {
        foreach (var zone in zones)
        {
            // Bounds are inclusive, so a column exactly on a zone edge counts as inside.
            if (x >= zone.Minimum && x <= zone.Maximum)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Places each non-local run on the first free track of its approach bands; local hops
    /// take their port row.
    /// </summary>
    private static void PackShelfRuns(RoutePlacement[] placements, ShelfBand[] bands, ShelfPackingOptions options)
    {
        // Each band maps a track row y to the horizontal runs already placed on that row.
        var occupancyByBand = new Dictionary<int, List<TrackRun>>[bands.Length];
        var capacitiesByBand = new int[bands.Length];
        for (var index = 0; index < bands.Length; index++)
        {
            occupancyByBand[index] = new();
            capacitiesByBand[index] = BandTrackCapacity(bands[index], options);
        }

        // Runs are packed by their left edge, ties broken by connector.
        var runOrder = placements
            .OrderBy(static placement => placement.RunLeft)
            .ThenBy(static placement => placement.Connector.ConnectorId)
            .ToArray();

        var localMembers = new List<RoutePlacement>();
        foreach (var placement in runOrder)
        {
            // Local hops never occupy band tracks; they are only collected here and placed
            // afterwards.
            if (IsLocalHop(placement.Connector))
            {
                placement.IsLocal = true;
                localMembers.Add(placement);
                continue;
            }

            var anchorY = placement.Port.Y;
            var sequence = ApproachBandSequence(placement, placement.EntryKind, anchorY, bands);
            // When the first band lies at a smaller y than the port, tracks are counted from that
            // band's bottom edge, which is the edge nearest the port.
            var anchorFromBandBottom = sequence.Length > 0 && bands[sequence[0]].Bottom < anchorY;
            PlaceMemberOnSequence(placement, sequence, bands, occupancyByBand, capacitiesByBand, options, anchorY, anchorFromBandBottom);
        }

        // Local hops sit on their port row, so their shelf entry is level with the port.
        foreach (var placement in localMembers)
        {
            placement.ShelfY = (int)Math.Round(placement.Port.Y);
        }
    }

    /// <summary>
    /// Ordered bands in which a member's shelf may live: home first, then the bands on the
    /// same side of the port, first in the approach direction and then back.
    /// </summary>
    private static int[] ApproachBandSequence(
        RoutePlacement member,
        WorkspaceConnectorTargetEntry entryKind,
        double portY,
        ShelfBand[] bands)
    {
        var cardCenterY = member.CardMidY;
        var leftEntry = entryKind == WorkspaceConnectorTargetEntry.Left;
        // A result of -1 means no band qualified, and the member gets no sequence.
        var homeBand = ChooseHomeBand(bands, cardCenterY, portY, leftEntry);
        if (homeBand < 0)
        {
            return [];
        }

        // The variable approachAbove is set when the home band's top lies at a greater y than the
        // port.
        var approachAbove = bands[homeBand].Top > portY;
        var candidates = new List<int>(bands.Length);
        for (var index = 0; index < bands.Length; index++)
        {
            // Candidates lie wholly on the home band's side of the port; a band that straddles the
            // port row is never a candidate.
            if ((bands[index].Top > portY) == approachAbove && (bands[index].Bottom < portY) != approachAbove)
            {
                candidates.Add(index);
            }
        }

        var homePosition = candidates.IndexOf(homeBand);
        // Bands are sorted by top, so when the home band lies at greater y the +1 step moves away
        // from the port, and otherwise the -1 step does. The first loop moves away from the port
        // and the second comes back toward it.
        var step = approachAbove ? 1 : -1;

        // The home band is always first in the sequence.
        var sequence = new List<int>(bands.Length) { homeBand };
        for (var distance = 1; distance < candidates.Count; distance++)
        {
            var position = homePosition + step * distance;
            if (position >= 0 && position < candidates.Count)
            {
                sequence.Add(candidates[position]);
            }
        }

        for (var distance = 1; distance < candidates.Count; distance++)
        {
            var position = homePosition - step * distance;
            if (position >= 0 && position < candidates.Count)
            {
                sequence.Add(candidates[position]);
            }
        }

        return sequence.ToArray();
    }

    private static int ChooseHomeBand(ShelfBand[] bands, double cardCenterY, double portY, bool leftEntry)
    {
        // Only a left entry whose card midline lies at a greater y than the port looks at bands on
        // that side; a top entry always looks at bands with smaller y.
        var approachAbove = leftEntry && cardCenterY > portY;
        var bestSameSideBelow = -1;
        var bestSameSideBelowDistance = long.MaxValue;
        var bestSameSide = -1;
        var bestSameSideEdgeDistance = long.MaxValue;
        var bestCardTouching = -1;
        var bestCardTouchingDistance = long.MaxValue;
        for (var index = 0; index < bands.Length; index++)
        {
            // A band with neither flag set straddles the port row and is handled in the else
            // branch.
            var isAbove = bands[index].Bottom < portY;
            var isBelow = bands[index].Top > portY;
            if (isAbove || isBelow)
            {
                // For top entry, bands at greater y than the port are not considered.
                if (!isBelow || leftEntry)
                {
                    // Bands on the side opposite approachAbove are skipped.
                    if (isBelow != approachAbove)
                    {
                        continue;
                    }

                    var edgeDistance = IntervalDistance(portY, bands[index].Top, bands[index].Bottom);
                    if (edgeDistance < bestSameSideEdgeDistance)
                    {
                        bestSameSide = index;
                        bestSameSideEdgeDistance = edgeDistance;
                    }

                    // A band also qualifies in the first tier when the card midline lies beyond
                    // it, away from the port: at or past its top for a band at smaller y, or at or
                    // past its bottom for a band at greater y.
                    if ((isAbove ? cardCenterY <= bands[index].Top : cardCenterY >= bands[index].Bottom) && edgeDistance < bestSameSideBelowDistance)
                    {
                        bestSameSideBelow = index;
                        bestSameSideBelowDistance = edgeDistance;
                    }
                }
            }
            else
            {
                // A band straddling the port is ranked by distance from the card midline, not from
                // the port.
                var cardDistance = IntervalDistance(cardCenterY, bands[index].Top, bands[index].Bottom);
                if (cardDistance < bestCardTouchingDistance)
                {
                    bestCardTouching = index;
                    bestCardTouchingDistance = cardDistance;
                }
            }
        }

        // The order is: a band with the card beyond it, then the nearest same-side band, then the
        // straddling band nearest the card, or -1 if none exists. Among equal distances, the first
        // band in sorted order wins.
        if (bestSameSideBelow >= 0)
        {
            return bestSameSideBelow;
        }

        return bestSameSide >= 0
            ? bestSameSide
            : bestCardTouching;
    }

    /// <summary>
    /// Tries the member's bands in candidate order; the first with a free track takes it.
    /// If every band is full, the member takes an extra track in its home band, clamped to
    /// that band.
    /// </summary>
    private static void PlaceMemberOnSequence(
        RoutePlacement member,
        IReadOnlyList<int> bandSequence,
        ShelfBand[] bands,
        Dictionary<int, List<TrackRun>>[] trackOccupancy,
        int[] capacities,
        ShelfPackingOptions options,
        double portY,
        bool anchorFromBandBottom)
    {
        // The run is read once, so every band is tried with the same left and right extent.
        var candidate = (Left: member.RunLeft, Right: member.RunRight);
        foreach (var bandIndex in bandSequence)
        {
            // The first band in the sequence with a free track wins, and the run is recorded on
            // that track.
            var shelfTop = PlaceOnLowestTrack(trackOccupancy[bandIndex], candidate, capacities[bandIndex], bands[bandIndex], options, anchorFromBandBottom);
            if (shelfTop is not null)
            {
                member.ShelfY = shelfTop.Value;
                return;
            }
        }

        // A member without bands keeps its port row as its shelf.
        if (bandSequence.Count == 0)
        {
            member.ShelfY = (int)Math.Round(portY);
            return;
        }

        var overflowBand = bandSequence[0];
        var occupancy = trackOccupancy[overflowBand];
        // Capacity becomes the number of rows already recorded in the home band plus one. Rows
        // already taken are therefore retried, and tracks can continue past the band's own
        // capacity.
        var overflowTop = PlaceOnLowestTrack(occupancy, candidate, occupancy.Count + 1, bands[overflowBand], options, anchorFromBandBottom)
            ?? bands[overflowBand].Top;
        // The overflow row is clamped into the home band. In a band from 100 to 160, a
        // bottom-anchored track computed at 92 becomes 100.
        member.ShelfY = anchorFromBandBottom ? Math.Max(overflowTop, bands[overflowBand].Top) : Math.Min(overflowTop, bands[overflowBand].Bottom);
    }

    private static int BandTrackCapacity(ShelfBand band, ShelfPackingOptions options)
    {
        // A band from 100 to 160 with inset 4 and pitch 8 has inner height 56, giving 56 / 8 + 1 =
        // 8 tracks. A negative inner height still allows one track.
        var innerHeight = band.Bottom - band.Top - options.BandInset;
        return innerHeight < 0 ? 1 : innerHeight / options.Pitch + 1;
    }

    /// <summary>
    /// Claims the first free track below capacity, counted inward from the band's bottom or
    /// top edge.
    /// </summary>
    private static int? PlaceOnLowestTrack(
        Dictionary<int, List<TrackRun>> occupancyByY,
        (int Left, int Right) candidate,
        int capacity,
        ShelfBand band,
        ShelfPackingOptions options,
        bool anchorFromBandBottom)
    {
        for (var track = 0; track < capacity; track++)
        {
            // In that band, bottom-anchored tracks fall at 156, 148, 140 and so on; top-anchored
            // tracks fall at 104, 112, 120 and so on.
            var y = anchorFromBandBottom
                ? band.Bottom - options.BandInset - track * options.Pitch
                : band.Top + options.BandInset + track * options.Pitch;
            if (TryClaimRow(occupancyByY, candidate, y))
            {
                return y;
            }
        }

        return null;
    }

    private static bool TryClaimRow(Dictionary<int, List<TrackRun>> occupancyByY, (int Left, int Right) candidate, int y)
    {
        // A row seen for the first time always accepts the run, so every stored row holds at least
        // one run.
        if (!occupancyByY.TryGetValue(y, out var intervals))
        {
            intervals = [];
            occupancyByY[y] = intervals;
        }

        if (OverlapsAny(intervals, candidate))
        {
            return false;
        }

        intervals.Add(new TrackRun(candidate.Left, candidate.Right));
        return true;
    }

    private static bool OverlapsAny(List<TrackRun> intervals, (int Left, int Right) candidate)
    {
        foreach (var interval in intervals)
        {
            // Bounds are inclusive, so runs that touch at one x, such as 10 to 20 and 20 to 30,
            // conflict.
            if (interval.Left <= candidate.Right && candidate.Left <= interval.Right)
            {
                return true;
            }
        }

        return false;
    }

    private static long IntervalDistance(double value, int low, int high)
    {
        if (value < low)
        {
            // Distances round up to whole pixels: 95.5 against a low of 100 gives 5. A value
            // inside the interval gives 0.
            return (long)Math.Ceiling(low - value);
        }

        if (value > high)
        {
            return (long)Math.Ceiling(value - high);
        }

        return 0L;
    }

    /// <summary>
    /// A hop is local when the reason card and its target overlap vertically, do not overlap
    /// horizontally, and sit less than 256px apart.
    /// </summary>
    private static bool IsLocalHop(RouteConnectorInput connector)
    {
        var card = connector.ReasonCard;
        var target = connector.TargetBounds;
        // A card that only touches the target at one row still counts as vertically overlapping.
        if (card.Bottom < target.Top || target.Bottom < card.Top)
        {
            return false;
        }

        // A card that overlaps the target horizontally is never local, even at zero gap.
        if (card.Right > target.Left && card.Left < target.Right)
        {
            return false;
        }

        return HorizontalGapToTarget(connector) < WorkspaceGeometry.ConnectorLocalEntryReach;
    }

    private static double HorizontalGapToTarget(RouteConnectorInput connector)
    {
        var card = connector.ReasonCard;
        var target = connector.TargetBounds;
        // A card right of the target measures from the target's right edge; an overlapping card
        // measures 0.
        if (card.Right <= target.Left)
        {
            return target.Left - card.Right;
        }

        return card.Left >= target.Right ? card.Left - target.Right : 0d;
    }

    private static WorkspaceRouteReservationIndex BuildReservationIndex(
        IReadOnlyList<RouteConnectorInput> connectors,
        IReadOnlyList<WorkspaceRouteObstacle>? workspaceObstacles)
    {
        var reservations = new WorkspaceRouteReservationIndex();
        foreach (var connector in connectors)
        {
            // Each reason card is owned by its connector's id, so ownership-based checks can tell
            // a connector's own card from others.
            reservations.AddObstacle(connector.ReasonCard, connector.ConnectorId, RouteObstacleClass.ReasonCard);
        }

        if (workspaceObstacles is null)
        {
            return reservations;
        }

        foreach (var obstacle in workspaceObstacles)
        {
            reservations.AddObstacle(obstacle.Bounds, obstacle.OwnerId, RouteObstacleClass.Workspace);
        }

        return reservations;
    }

    private static void AllocateLanesAndPorts(RoutePlacement[] placements)
    {
        // Connectors that share a target and a merge column form one group. Groups are visited by
        // merge column, then target id.
        foreach (var group in placements
            .GroupBy(static placement => new RouteGroupKey(placement.Connector.TargetId, placement.Connector.MergeX))
            .OrderBy(static group => group.Key.MergeX)
            .ThenBy(static group => group.Key.TargetId))
        {
            var members = group
                .OrderBy(static placement => placement.CardMidY)
                .ThenBy(static placement => placement.Connector.ConnectorId)
                .ToArray();
            // The first member, the one with the smallest card midline, decides the entry kind for
            // the whole group.
            var first = members[0].Connector;
            // An explicit entry kind wins; otherwise a merge column right of the target's
            // left edge enters from the top.
            var entryKind = ResolveEntryKind(first);
            var targetBounds = first.TargetBounds;
            if (entryKind == WorkspaceConnectorTargetEntry.Left)
            {
                var laneX = AllocateLeftEntryLaneX(members, first.MergeX, targetBounds.Left);
                // Each member gets its own port row on the target's left edge, in midline order.
                var lanePortYs = AllocateLeftEntryYs(members.Length, targetBounds);
                for (var index = 0; index < members.Length; index++)
                {
                    var member = members[index];
                    member.EntryKind = WorkspaceConnectorTargetEntry.Left;
                    member.LaneX = laneX;
                    member.Port = new PointD(targetBounds.Left, lanePortYs[index]);
                }
                continue;
            }

            // Top-entry groups only get their kind here; their lanes are laid out below, across
            // all top-entry groups of the same target together.
            foreach (var lane in members)
            {
                lane.EntryKind = WorkspaceConnectorTargetEntry.Top;
            }
        }

        foreach (var group in placements
            .Where(static placement => placement.EntryKind == WorkspaceConnectorTargetEntry.Top)
            .GroupBy(static placement => placement.Connector.TargetId))
        {
            // Sorting by merge column descending puts the rightmost preferred lane first, matching
            // the right-to-left layout in AllocateTopEntryLaneXs.
            var orderedLanes = group
                .OrderByDescending(static placement => placement.Connector.MergeX)
                .ThenBy(static placement => placement.CardMidY)
                .ThenBy(static placement => placement.Connector.ConnectorId)
                .ToArray();

            var targetBounds = orderedLanes[0].Connector.TargetBounds;
            var preferredXs = orderedLanes.Select(static lane => lane.Connector.MergeX).ToArray();
            var xs = AllocateTopEntryLaneXs(preferredXs, targetBounds);
            for (var index = 0; index < orderedLanes.Length; index++)
            {
                var lane = orderedLanes[index];
                lane.LaneX = xs[index];
                lane.Port = new PointD(xs[index], targetBounds.Top);
            }
        }
    }

    private static double[] AllocateLeftEntryYs(int count, Rect target)
    {
        return WorkspaceGeometry.LeftEntryPortYs(count, target);
    }

    private static int[] AllocateTopEntryLaneXs(IReadOnlyList<int> preferredXs, Rect target)
    {
        var count = preferredXs.Count;
        var leftEdge = target.Left + 5;
        var rightEdge = Math.Max(leftEdge, target.Right - 5);
        var result = new int[count];
        if (count <= 1)
        {
            result[0] = Math.Clamp(preferredXs[0], leftEdge, rightEdge);
            return result;
        }

        // Large decorative ladders scale to the target card instead of
        // extending a drawn lane into neighboring geometry.
        var availableSpan = Math.Min(rightEdge - leftEdge, (count - 1) * 24);
        var decorativePitch = Math.Max(1d, availableSpan / (double)(count - 1));
        var firstX = Math.Min(rightEdge, leftEdge + (int)Math.Round(decorativePitch * (count - 1)));
        result[0] = Math.Clamp(preferredXs[0], firstX, rightEdge);
        for (var index = 1; index < count; index++)
        {
            result[index] = Math.Max(leftEdge, result[index - 1] - (int)Math.Round(decorativePitch));
        }

        return result;
    }

    private static int AllocateLeftEntryLaneX(
        IReadOnlyList<RoutePlacement> groupMembers,
        int mergeX,
        int targetLeft)
    {
        // The floor starts 56px left of the target. Any card wholly left of the target raises it
        // to 12px right of that card's right edge.
        var minimumX = targetLeft - 56;
        foreach (var member in groupMembers)
        {
            var sourceCardRight = member.Connector.ReasonCard.Right;
            if (sourceCardRight < targetLeft)
            {
                minimumX = Math.Max(minimumX, sourceCardRight + 12);
            }
        }

        // With target left 500, a card right edge of 470 and merge column 490, the floor rises to
        // 482 and the lane is 482.
        return Math.Min(mergeX, minimumX);
    }

    private static WorkspaceConnectorTargetEntry ResolveEntryKind(RouteConnectorInput connector)
    {
        if (connector.EntryKind != WorkspaceConnectorTargetEntry.Auto)
        {
            return connector.EntryKind;
        }

        return connector.MergeX > connector.TargetBounds.Left
            ? WorkspaceConnectorTargetEntry.Top
            : WorkspaceConnectorTargetEntry.Left;
    }

    /// <summary>
    /// Grouping key for AllocateLanesAndPorts; connectors share a lane group only when both target
    /// and merge column match.
    /// </summary>
    private readonly record struct RouteGroupKey(Guid TargetId, int MergeX);

    /// <summary>
    /// An inclusive x interval already placed on one track row.
    /// </summary>
    private readonly record struct TrackRun(int Left, int Right);

    /// <summary>
    /// Mutable per-connector state that every phase reads and rewrites. Derived extents are
    /// computed from the current values on each access, so they follow later changes to lane, shelf
    /// and vertical.
    /// </summary>
    private sealed class RoutePlacement
    {
        public RoutePlacement(int index, RouteConnectorInput connector)
        {
            Index = index;
            Connector = connector;
            // Ownership carries connector, source and target ids, which the reservation index
            // receives with every claim and check.
            Ownership = new RouteOwnership(connector.ConnectorId, connector.SourceId, connector.TargetId);
            CardMidY = (connector.ReasonCard.Top + connector.ReasonCard.Bottom) / 2d;
        }

        public int Index { get; }

        public RouteConnectorInput Connector { get; }

        public RouteOwnership Ownership { get; }

        public double CardMidY { get; }

        public bool IsLocal { get; set; }

        public int LaneX { get; set; }

        public PointD Port { get; set; }

        public WorkspaceConnectorTargetEntry EntryKind { get; set; }

        /// <summary>
        /// The shelf run covers the card's right edge, the lane and the return vertical. The
        /// vertical is rounded up, so a column at 312.4 extends the run to 313.
        /// </summary>
        public int RunLeft => Math.Min(Connector.ReasonCard.Right, LaneX);

        public int RunRight => Math.Max(Math.Max(Connector.ReasonCard.Right, LaneX), (int)Math.Ceiling(ReturnVerticalX));

        public int ShelfY { get; set; }

        public double ReturnVerticalX { get; set; }

        public double SourceElbowX { get; set; }

        /// <summary>
        /// The return vertical spans from the card midline to the shelf row, in either direction.
        /// </summary>
        public (double Minimum, double Maximum) ReturnVerticalExtent => (Math.Min(CardMidY, ShelfY), Math.Max(CardMidY, ShelfY));

        /// <summary>
        /// The lane spans from the shelf row to the port row; for a top entry that is down or up to
        /// the target's top edge.
        /// </summary>
        public (double Minimum, double Maximum) LaneExtent => (Math.Min(ShelfY, Port.Y), Math.Max(ShelfY, Port.Y));
    }
}
