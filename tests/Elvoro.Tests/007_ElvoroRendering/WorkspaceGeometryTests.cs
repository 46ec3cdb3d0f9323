/*
 * Checks the reason-card and connector geometry of the workspace view. ReasonCardGeometry places
 * 152 by 88 reason cards, hit-tests a connector against its card and curve segments, and computes
 * its bounds. WorkspaceVisualBuilder numbers connector lanes with WithTargetFanPositions.
 * ComposeRoutes then turns the fanned specs into source and target curve paths that pass through
 * the card. The Compose helper feeds the fanned output straight into ComposeRoutes together with
 * the focus rects and one lane rect.
 */
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Workspace.Components;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Xunit;

namespace Elvoro.Tests.Rendering;

public class WorkspaceGeometryTests
{
    private static readonly RgbaColor Grey = new(255, 128, 128, 128);

    // A connector whose card sits at 100..251 × 200..287 and whose source leg is one straight
    // cubic from (0, 243.5) to the card's front edge.
    private static ConnectorSpec Connector(params ConnectorPathSegmentSpec[] extra)
    {
        var card = new Rect(100, 200, 251, 287);
        // Extra segments are appended after the straight source leg, so a test can add a curve
        // that reaches beyond the card and both end rects.
        var source = new[] { new ConnectorPathSegmentSpec(0, 243.5, 30, 243.5, 70, 243.5, 100, 243.5) }.Concat(extra).ToArray();
        var path = new ConnectorPathSpec(card, source, [], new PointD(400, 300), WorkspaceConnectorTargetEntry.Top);
        return new ConnectorSpec(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 400, 0, 1, Grey, Grey, "because", path);
    }

    [Theory]
    [InlineData(0, 1, 145)]
    [InlineData(0, 3, 43)]
    [InlineData(2, 3, 247)]
    [InlineData(1, 2, 196)]
    public void Reason_cards_centre_on_x_and_stack_by_index(int index, int count, int top)
    {
        // Scene-area centre of 0..299 is (80 + 299) / 2 = 189.5; cards sit 102 apart.
        var card = ReasonCardGeometry.SceneRect(new Rect(0, 0, 199, 299), new Rect(500, 0, 699, 299), index, count, 300);

        // Each card is 152 by 88 (376 - 225 + 1 and 87 + 1), and its left edge is 225 whatever the
        // index or count. Tops step by 102, so three cards sit at 43, 145 and 247. Index 1 of 2 at
        // 196 is half a step below the single card's 145, so every stack stays centred on the same
        // row.
        Assert.Equal(new Rect(225, top, 376, top + 87), card);
    }

    [Theory]
    [InlineData(90, 190, 10, true)]    // on the card, inside its padding
    [InlineData(50, 246, 3, true)]     // beside the source leg, within tolerance
    [InlineData(50, 260, 3, false)]    // below the source leg, out of tolerance
    [InlineData(600, 600, 10, false)]  // nowhere near
    public void Connector_hit_tests_the_card_and_its_curves(int x, int y, double tolerance, bool hit)
    {
        // The card spans 100..251 by 200..287, so (90, 190) is 10 left of and 10 above it and hits
        // with tolerance 10. The leg runs at y 243.5: (50, 246) is 2.5 away and hits with
        // tolerance 3, while (50, 260) is 16.5 away and misses.
        Assert.Equal(hit, ReasonCardGeometry.ConnectorHit(Connector(), default, default, x, y, tolerance));
    }

    [Fact]
    public void Connector_bounds_cover_control_points_rounded_outward()
    {
        var connector = Connector(new ConnectorPathSegmentSpec(100, 243.5, 120.2, -40.7, 430.2, 243.5, 400, 300.4));

        // The bounds cover both end rects and every segment's control points, rounded outward. The
        // control point at -40.7 gives a top of -41 and the one at 430.2 a right of 431. The left
        // of 0 comes from the source rect and the bottom of 330 from the target rect.
        var bounds = ReasonCardGeometry.ConnectorBounds(new Rect(0, 220, 20, 260), new Rect(380, 290, 420, 330), connector);

        Assert.Equal(new Rect(0, -41, 431, 330), bounds);
    }

    [Fact]
    public void Fan_positions_number_lanes_per_target_and_per_column()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        ConnectorRouteSpec Spec(Guid to, int x, int index) =>
            new(Guid.NewGuid(), Guid.NewGuid(), to, x, index, 3, Grey, Grey, "r", 0);
        // Two connectors into A at x 300 (listed by descending source index), one into B at x 300,
        // and one into A at another column.
        var input = new[] { Spec(a, 300, 2), Spec(a, 300, 1), Spec(b, 300, 0), Spec(a, 500, 0) };

        // TargetIndex and TargetCount number connectors that share both a target and an x column,
        // ordered by source index, so the two into A at 300 get 1 of 2 and 0 of 2. RouteIndex and
        // RouteCount number every connector in one column. The three at 300 get a count of 3, and
        // the lone one at 500 gets 1 even though its input said 3.
        var fanned = WorkspaceVisualBuilder.WithTargetFanPositions(input);

        Assert.Equal(new[] { (1, 2), (0, 2), (0, 1), (0, 1) }, fanned.Select(c => (c.TargetIndex, c.TargetCount)));
        Assert.Equal(new[] { (2, 3), (1, 3), (0, 3), (0, 1) }, fanned.Select(c => (c.RouteIndex, c.RouteCount)));
        // The input array is left unchanged; the fanned values come back in new specs.
        Assert.Equal(0, input[0].TargetIndex);
    }

    private static IReadOnlyList<ConnectorSpec> Compose(int targetX, double cardCenterX = 700)
    {
        // One lane 600 tall: two Focuses in its middle 360 rows, shelves above and below.
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var focusA = new Rect(0, 120, 399, 479);
        var focusB = new Rect(1000, 120, 1399, 479);
        var spec = new ConnectorRouteSpec(Guid.NewGuid(), a, b, targetX, 0, 1, Grey, Grey, "r", cardCenterX);
        return WorkspaceVisualBuilder.ComposeRoutes(
            WorkspaceVisualBuilder.WithTargetFanPositions([spec]),
            new Dictionary<Guid, Rect> { [a] = focusA, [b] = focusB },
            [focusA, focusB],
            [new Rect(0, 0, 1999, 599)]);
    }

    [Theory]
    [InlineData(1000, WorkspaceConnectorTargetEntry.Left)]
    [InlineData(1100, WorkspaceConnectorTargetEntry.Top)]
    public void Composed_route_runs_from_its_source_through_its_card_to_the_target_port(
        int targetX, WorkspaceConnectorTargetEntry entry)
    {
        // Focus A ends at x 399 and focus B starts at 1000. A target x of 1000 lies on B's left
        // edge and enters from the Left, while 1100 lies inside B and enters from the Top.
        var path = Assert.Single(Compose(targetX)).Path;
        var card = path.ReasonCardWorld;
        var midY = (card.Top + card.Bottom) / 2.0;
        var source = path.SourceSegments;
        var target = path.TargetSegments;

        // The card is centred on cardCenterX 700, spanning 625..776 (152 wide) and 295..382 (88
        // tall) inside the lane. Both legs meet it at its middle row, 338.5.
        Assert.Equal(new Rect(625, 295, 776, 382), card);
        Assert.Equal(entry, path.EntryKind);
        // The source leg starts at fraction 0 on focus A's right edge, x 399. Further down, the
        // target leg ends at fraction 1 on the port, checked to nine digits.
        Assert.Equal((399.0, 0.0), (source[0].StartX, source[0].StartFraction));
        Assert.Equal((card.Left, midY), (source[^1].EndX, source[^1].EndY));
        Assert.Equal((card.Right, midY), (target[0].StartX, target[0].StartY));
        Assert.Equal(targetX, path.Port.X);
        Assert.Equal(path.Port.X, target[^1].EndX);
        Assert.Equal(1.0, target[^1].EndFraction, 9);
    }

    [Fact]
    public void Card_layouts_that_leave_no_room_are_rejected()
    {
        // Both a target column at 700, the card's own centre column, and a NaN card centre make
        // ComposeRoutes throw InvalidOperationException instead of returning a route.
        Assert.Throws<InvalidOperationException>(() => Compose(targetX: 700));
        Assert.Throws<InvalidOperationException>(() => Compose(targetX: 1000, cardCenterX: double.NaN));
    }
}
