using System.Collections.Immutable;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Workspace.Core;

/// <summary>
/// Builds <see cref="WorkspaceItemVisual"/> values from authored/styled visual facts.
///
/// All palette selection flows through <see cref="WorkspacePaletteSnapshot"/>; the builder never
/// reads ambient theme state directly. Caller passes the snapshot.
/// </summary>
public static class WorkspaceVisualBuilder
{
    public static WorkspaceItemVisual Scene(
        Guid id,
        WorkspacePlacementGeometry geometry,
        string title,
        string summary,
        string metadata,
        string? authoredBodyColor,
        string? authoredHighlightColor,
        bool? onScreen,
        WorkspacePaletteSnapshot palette,
        bool recycled = false)
    {
        // The scene fill always comes from the palette. Authored colors only tint the border and
        // accent.
        var fill = palette.SceneFill;
        // A highlight color wins over a body color, and an empty string counts as missing. If the
        // chosen text fails to parse, the palette's scene border is used.
        var border = RgbaColor.ParseOr(FirstNonEmpty(authoredHighlightColor, authoredBodyColor), palette.SceneBorder);
        var content = geometry.Content;
        var width = content.Right - content.Left;
        var height = content.Bottom - content.Top;
        var contentSpec = ItemContentSpec.Scene(
            width: width,
            height: height,
            fill: fill,
            title: title,
            summary: summary,
            label: palette.LabelFor(fill),
            slices: null,
            outline: border,
            metadata: metadata,
            onScreen: onScreen,
            recycled: recycled);
        return new WorkspaceItemVisual(id, WorkspacePictureRole.Scene, geometry, contentSpec, border);
    }

    public static WorkspaceItemVisual Focus(
        Guid id,
        WorkspacePlacementGeometry geometry,
        string concept,
        bool isChoice,
        bool showTypeIcon,
        string? authoredBodyColor,
        WorkspacePaletteSnapshot palette)
    {
        var fill = RgbaColor.ParseOr(authoredBodyColor, palette.FocusFill);
        var content = geometry.Content;
        var contentSpec = ItemContentSpec.FocusHeader(
            width: content.Right - content.Left,
            height: content.Bottom - content.Top,
            fill: fill,
            concept: concept,
            label: palette.LabelFor(fill),
            isChoice: isChoice,
            showTypeIcon: showTypeIcon);
        return new WorkspaceItemVisual(id, WorkspacePictureRole.FocusHeader, geometry, contentSpec, Outline: null);
    }

    public static TimestampBand Timestamp(
        Guid id,
        Rect header,
        string text,
        string? authoredBodyColor,
        WorkspacePaletteSnapshot palette)
    {
        var fill = palette.TimestampHeaderFill;
        return new TimestampBand(
            id,
            header,
            text,
            Fill: fill,
            Border: RgbaColor.ParseOr(authoredBodyColor, palette.TimestampHeaderBorder),
            Label: palette.LabelFor(fill));
    }

    /// <summary>
    /// Builds a <see cref="ConnectorRouteSpec"/> between two focus endpoints. Endpoint colors come from
    /// the authored focus colors or fall back to the palette's focus fill. The target fan and route lane
    /// start as a single lane (see <see cref="WithTargetFanPositions"/>); <paramref name="reasonCardCenterWorldX"/>
    /// is the displayed reason card's horizontal center and <paramref name="targetEntry"/> the terminal
    /// entry kind, both supplied by the layout stage.
    /// </summary>
    public static ConnectorRouteSpec Connector(
        Guid connectionId,
        Guid fromId,
        Guid toId,
        int targetWorldX,
        int index,
        int count,
        string? fromFocusColor,
        string? toFocusColor,
        string? reason,
        WorkspacePaletteSnapshot palette,
        double reasonCardCenterWorldX,
        WorkspaceConnectorTargetEntry targetEntry = WorkspaceConnectorTargetEntry.Auto)
    {
        var fromColor = RgbaColor.ParseOr(fromFocusColor, palette.FocusFill);
        var toColor = RgbaColor.ParseOr(toFocusColor, palette.FocusFill);
        // The spec starts as a single fan lane and a single route lane (index 0 of 1), with a
        // target port half-span of 14. WithTargetFanPositions replaces the lane values.
        return new ConnectorRouteSpec(
            connectionId,
            fromId,
            toId,
            targetWorldX,
            index,
            count,
            fromColor,
            toColor,
            reason,
            reasonCardCenterWorldX,
            0,
            1,
            0,
            1,
            targetEntry,
            14.0);
    }

    /// <summary>
    /// Returns new connector descriptors whose target port indexes are recomputed from every connector
    /// that actually terminates at the same focus endpoint. Multiple horizontal-scene reasons targeting
    /// one endpoint therefore preserve insertion order while fanning correctly across that edge.
    /// </summary>
    public static IReadOnlyList<ConnectorRouteSpec> WithTargetFanPositions(IReadOnlyList<ConnectorRouteSpec> connectors)
    {
        ArgumentNullException.ThrowIfNull(connectors);
        if (connectors.Count == 0) return Array.Empty<ConnectorRouteSpec>();

        // The spec values are copied into a fresh array and updated by index, so the caller's list
        // is never modified.
        var projected = connectors.ToArray();
        // Connectors are grouped by both target focus and target X, so two connectors into the
        // same focus at different X positions fan separately. Within a group, lanes follow the
        // incoming Index and then list position, so equal Index values keep insertion order.
        foreach (var group in Enumerable.Range(0, connectors.Count)
                     .GroupBy(index => (connectors[index].ToId, connectors[index].TargetWorldX)))
        {
            var indexes = group.OrderBy(index => connectors[index].Index).ThenBy(index => index).ToArray();
            for (var lane = 0; lane < indexes.Length; lane++)
            {
                var connectorIndex = indexes[lane];
                var updated = projected[connectorIndex];
                // Lane numbers are zero-based and TargetCount is the group size. For a group of
                // three connectors the lanes are 0, 1 and 2 with a count of 3, which satisfies the
                // TargetIndex < TargetCount check in ComposeRoutes.
                updated.TargetIndex = lane;
                updated.TargetCount = indexes.Length;
                projected[connectorIndex] = updated;
            }
        }
        // The second pass groups by target X alone, across every target focus. It reads
        // TargetIndex from the input list, not from the values just written to projected, so that
        // tie-break uses the caller's fan indexes.
        foreach (var group in Enumerable.Range(0, connectors.Count).GroupBy(index => connectors[index].TargetWorldX))
        {
            // Ordered by source index, then target fan index, then insertion order.
            var routeIndexes = group
                .OrderBy(index => connectors[index].Index)
                .ThenBy(index => connectors[index].TargetIndex)
                .ThenBy(index => index)
                .ToArray();
            for (var lane = 0; lane < routeIndexes.Length; lane++)
            {
                var connectorIndex = routeIndexes[lane];
                var updated = projected[connectorIndex];
                updated.RouteIndex = lane;
                updated.RouteCount = routeIndexes.Length;
                projected[connectorIndex] = updated;
            }
        }
        return projected;
    }

    /// <summary>
    /// Composes the shelf-occupying routes and bakes them for drawing. Every connector is validated and
    /// gets its reason card rectangle and one <see cref="WorkspaceRoute"/> from
    /// <see cref="WorkspaceRouteComposer.Compose"/>, in connector order; each route is then baked into a
    /// source-side and a target-side segment list, split at the leg that crosses the reason card at the
    /// card's vertical center.
    /// </summary>
    public static IReadOnlyList<ConnectorSpec> ComposeRoutes(
        IReadOnlyList<ConnectorRouteSpec> connectors,
        IReadOnlyDictionary<Guid, Rect> focusBounds,
        IReadOnlyList<Rect> reasonCardObstacles,
        IReadOnlyList<Rect> laneRects)
    {
        ArgumentNullException.ThrowIfNull(connectors);
        ArgumentNullException.ThrowIfNull(focusBounds);
        ArgumentNullException.ThrowIfNull(reasonCardObstacles);
        ArgumentNullException.ThrowIfNull(laneRects);
        if (connectors.Count == 0) return Array.Empty<ConnectorSpec>();

        var reasonCards = new List<(ConnectorRouteSpec Connector, Rect Card)>(connectors.Count);
        var routeConnectors = new List<RouteConnectorInput>(connectors.Count);
        for (var index = 0; index < connectors.Count; index++)
        {
            var connector = connectors[index];
            // Both endpoints must appear in focusBounds with positive size. Otherwise the whole
            // batch fails with an exception instead of skipping the connector.
            if (!focusBounds.TryGetValue(connector.FromId, out var fromBounds))
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} is missing source endpoint {connector.FromId}.");
            if (!focusBounds.TryGetValue(connector.ToId, out var toBounds))
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} is missing target endpoint {connector.ToId}.");
            if (fromBounds.Width <= 0 || fromBounds.Height <= 0 || toBounds.Width <= 0 || toBounds.Height <= 0)
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} has a non-positive endpoint rectangle.");
            // Index, TargetIndex and RouteIndex must each lie in [0, Count). Index/Count is passed
            // to the reason-card and port-offset helpers below, so it is checked before they run.
            if (connector.Count <= 0 || connector.Index < 0 || connector.Index >= connector.Count)
                throw new InvalidOperationException($"Connector {connector.ConnectionId} has invalid Index/Count.");
            if (connector.TargetCount <= 0 || connector.TargetIndex < 0 || connector.TargetIndex >= connector.TargetCount)
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} has invalid TargetIndex/TargetCount.");
            if (connector.RouteCount <= 0 || connector.RouteIndex < 0 || connector.RouteIndex >= connector.RouteCount)
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} has invalid RouteIndex/RouteCount.");
            // TargetPortHalfSpan must be finite and non-negative, and ReasonCardCenterWorldX must
            // be finite, so that NaN never reaches the geometry helpers.
            if (!double.IsFinite(connector.TargetPortHalfSpan) || connector.TargetPortHalfSpan < 0)
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} has an invalid TargetPortHalfSpan.");
            if (!double.IsFinite(connector.ReasonCardCenterWorldX))
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} has a nonfinite ReasonCardCenterWorldX.");
            var card = Elvoro.Rendering.Workspace.Components.ReasonCardGeometry.SceneRect(
                fromBounds, toBounds, connector.Index, connector.Count, connector.ReasonCardCenterWorldX);
            // The target X must fall outside the card's horizontal span. A target inside the card
            // would leave no room for the route to pass the card, and this is reported as a layout
            // error rather than routed.
            if (connector.TargetWorldX >= card.Left && connector.TargetWorldX <= card.Right)
                throw new InvalidOperationException(
                    $"Connector {connector.ConnectionId} layout did not reserve connector lane capacity.");
            var exit = WorkspaceConnectorAnchors.Source(
                fromBounds,
                WorkspaceGeometry.ConnectorPortOffset(connector.Index, connector.Count));
            routeConnectors.Add(new RouteConnectorInput(
                connector.ConnectionId,
                connector.FromId,
                exit,
                card,
                connector.ToId,
                toBounds,
                connector.TargetWorldX,
                connector.TargetEntry));
            reasonCards.Add((connector, card));
        }

        // Each reason card blocks its shelf band with 12 pixels of padding above and below the
        // card (see ReasonCardObstacleRanges).
        var shelves = ShelfBands.FromLaneRects(laneRects, ReasonCardObstacleRanges(reasonCards.Select(r => (Rect?)r.Card).ToArray()));
        if (shelves.Count == 0)
            throw new InvalidOperationException("Layout did not reserve shelf capacity for connector routes.");
        // Every focus becomes an obstacle, including the connector's own endpoints. The focus id
        // is kept alongside each rectangle.
        var obstacles = BuildRouteObstacles(focusBounds);
        var routes = WorkspaceRouteComposer.Compose(routeConnectors, shelves, ShelfPackingOptions.Default, obstacles);
        // The count check comes before ToDictionary, and ToDictionary throws if two routes share a
        // ConnectorId. This enforces exactly one route per connector.
        if (routes.Count != connectors.Count)
            throw new InvalidOperationException("The route composer did not return one route per connector.");
        var routesById = routes.ToDictionary(route => route.ConnectorId);

        var composed = new List<ConnectorSpec>(connectors.Count);
        // The loop walks reasonCards, not routes, so the output keeps the order of the connector
        // list whatever order the composer returns routes in.
        foreach (var (connector, card) in reasonCards)
        {
            if (!routesById.TryGetValue(connector.ConnectionId, out var route))
                throw new InvalidOperationException(
                    $"The route composer returned no route for connector {connector.ConnectionId}.");

            var (sourceSegments, targetSegments) = BakeRouteSegments(route, card);

            composed.Add(connector.WithPath(new ConnectorPathSpec(
                card,
                sourceSegments,
                targetSegments,
                route.Port,
                route.EntryKind)));
        }
        return composed;
    }

    /// <summary>
    /// Converts focus geometry into composer obstacles, keeping each focus id with its rectangle.
    /// </summary>
    public static List<WorkspaceRouteObstacle> BuildRouteObstacles(IReadOnlyDictionary<Guid, Rect> focusBounds)
    {
        ArgumentNullException.ThrowIfNull(focusBounds);
        var obstacles = new List<WorkspaceRouteObstacle>(focusBounds.Count);
        foreach (var (focusId, bounds) in focusBounds)
            obstacles.Add(new WorkspaceRouteObstacle(bounds, focusId));
        return obstacles;
    }

    // Splits the composed polyline at the leg that crosses the card's pixel span at the card's
    // vertical center: the source half ends at the card's front edge, the target half starts at the
    // card's back edge.
    private static (ConnectorPathSegmentSpec[] SourceSegments, ConnectorPathSegmentSpec[] TargetSegments)
        BakeRouteSegments(WorkspaceRoute route, Rect card)
    {
        var cardMidY = (card.Top + card.Bottom) / 2.0;
        var front = new PointD(card.Left, cardMidY);
        var back = new PointD(card.Right, cardMidY);

        var polyline = route.Polyline;
        // This throws if no horizontal leg at the card's mid Y covers the whole card span. Every
        // route must pass straight through its card.
        var gapLeg = FindCardSpanningLegIndex(polyline, card, cardMidY);

        // Source-side pass-through: composer points up to the gap leg then the front edge point.
        var source = new List<PointD>(polyline.Take(gapLeg + 1));
        // Appending only distinct points prevents zero-length legs when a composer point already
        // lies on a card edge.
        AppendDistinctPoint(source, front);
        // Target-side pass-through: the back edge point then the composer points after the gap leg.
        var target = new List<PointD>();
        AppendDistinctPoint(target, back);
        foreach (var point in polyline.Skip(gapLeg + 1)) AppendDistinctPoint(target, point);

        // Bake each half through the shared rounded-orthogonal path builder (corner radius 24), then
        // record each baked segment's arc-length fraction range across the connector's combined span
        // (source line start → pass-through → target line end).
        var sourceSegments = ToSegmentSpecs(RoundedOrthogonalPath.Build(source, 24.0)).ToArray();
        var targetSegments = ToSegmentSpecs(RoundedOrthogonalPath.Build(target, 24.0)).ToArray();
        // The pass-through is the card width, for example 180 − 40 = 140 for a card from Left 40
        // to Right 180. It is never drawn, but it counts toward the arc-length fractions.
        var passthroughLength = back.X - front.X;
        ApplyArcLengthFractions(sourceSegments, targetSegments, passthroughLength);
        return (sourceSegments, targetSegments);
    }

    /// <summary>
    /// Assigns each baked segment its arc-length fraction range, measured from 0 at the source
    /// line's start through the pass-through to 1 at the target line's end. The total length is the
    /// sum of the baked segments' chord lengths plus the straight pass-through.
    /// </summary>
    private static void ApplyArcLengthFractions(
        ConnectorPathSegmentSpec[] sourceSegments,
        ConnectorPathSegmentSpec[] targetSegments,
        double passthroughLength)
    {
        var totalLength = passthroughLength;
        foreach (var segment in sourceSegments) totalLength += SegmentChordLength(segment);
        foreach (var segment in targetSegments) totalLength += SegmentChordLength(segment);
        // A total of zero would divide by zero. In that case the 0..1 fractions set by
        // ToSegmentSpecs are left in place.
        if (totalLength <= 0) return; // defaults (0..1) stand for a degenerate zero-length path

        var cursor = 0.0;
        for (var index = 0; index < sourceSegments.Length; index++)
        {
            var segment = sourceSegments[index];
            var startFraction = cursor / totalLength;
            cursor += SegmentChordLength(segment);
            sourceSegments[index] = segment with { StartFraction = startFraction, EndFraction = cursor / totalLength };
        }
        // The target half's fractions begin after the pass-through gap. For example, with a source
        // of 100, a gap of 140 and a target of 60 (total 300), the target begins at 240/300 = 0.8.
        cursor += passthroughLength; // the straight gap leg between the two rows
        for (var index = 0; index < targetSegments.Length; index++)
        {
            var segment = targetSegments[index];
            var startFraction = cursor / totalLength;
            cursor += SegmentChordLength(segment);
            targetSegments[index] = segment with { StartFraction = startFraction, EndFraction = cursor / totalLength };
        }
    }

    /// <summary>
    /// This is the straight distance from start to end, not the cubic curve length. Rounded corners
    /// therefore count as slightly shorter than their drawn arc.
    /// </summary>
    private static double SegmentChordLength(ConnectorPathSegmentSpec segment) =>
        Math.Sqrt(
            Math.Pow(segment.EndX - segment.StartX, 2) + Math.Pow(segment.EndY - segment.StartY, 2));

    private static int FindCardSpanningLegIndex(IReadOnlyList<PointD> polyline, Rect card, double cardMidY)
    {
        // The gap leg is the adjacent pair at the card's vertical center whose X range spans the
        // card's pixel span.
        for (var index = 0; index < polyline.Count - 1; index++)
        {
            var a = polyline[index];
            var b = polyline[index + 1];
            // This uses exact double equality with the card's mid Y. The composer must place the
            // gap leg exactly at (Top + Bottom) / 2.0, including the .5 when the card height is
            // odd.
            if (a.Y == cardMidY && b.Y == cardMidY
                && Math.Min(a.X, b.X) <= card.Left && Math.Max(a.X, b.X) >= card.Right)
                return index;
        }
        throw new InvalidOperationException("The composed connector route does not cross its reason card.");
    }

    private static void AppendDistinctPoint(List<PointD> points, PointD point)
    {
        // Points are only deduplicated against the last one, so a point that repeats
        // non-adjacently is kept.
        if (points.Count == 0 || points[^1] != point) points.Add(point);
    }

    private static IReadOnlyList<(int Top, int Bottom)> ReasonCardObstacleRanges(IReadOnlyList<Rect?> reasonCards)
    {
        var result = new List<(int Top, int Bottom)>(reasonCards.Count);
        for (var index = 0; index < reasonCards.Count; index++)
        {
            // Null entries are skipped, so the result can be shorter than the input.
            if (reasonCards[index] is not { } card) continue;
            result.Add((card.Top - 12, card.Bottom + 12));
        }
        return result;
    }

    private static IReadOnlyList<ConnectorPathSegmentSpec> ToSegmentSpecs(IReadOnlyList<CubicPathSegment> segments)
    {
        var specs = new ConnectorPathSegmentSpec[segments.Count];
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            specs[index] = new ConnectorPathSegmentSpec(
                segment.Start.X,
                segment.Start.Y,
                segment.Control1.X,
                segment.Control1.Y,
                segment.Control2.X,
                segment.Control2.Y,
                segment.End.X,
                segment.End.Y,
                0,
                1);
        }
        return specs;
    }

    public static WorkspaceSectionBand Section(Rect worldRect, string text, WorkspacePaletteSnapshot palette)
    {
        // Section labels reuse the timestamp label color, and the outline uses the empty-slot
        // outline color from the palette.
        var label = palette.TimestampLabel;
        return new WorkspaceSectionBand(
            worldRect,
            Divider: palette.EmptySlotOutline,
            Label: label,
            Text: text);
    }

    /// <summary>
    /// Only null or empty counts as missing. A whitespace-only string is preferred and then left to
    /// ParseOr.
    /// </summary>
    private static string? FirstNonEmpty(string? preferred, string? fallback) =>
        string.IsNullOrEmpty(preferred) ? fallback : preferred;
}
