/*
 * Checks the integer geometry in VisualCore. Rect edges are inclusive cells, so width is right
 * minus left plus one, and overlap and containment count shared cells. The tests also cover centre
 * scaling, left-entry port rows, and route composition with automatic entry choice. The
 * screen-to-world viewport and quad-tree queries are covered as well.
 */
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using Xunit;

namespace Elvoro.Tests.VisualCore;

public class GeometryTests
{
    [Fact]
    public void RectEdgesAreInclusiveCells()
    {
        // A reason card is laid out as Rect(left, top, left + 151, top + 87): 152 by 88.
        var card = new Rect(100, 200, 100 + 152 - 1, 200 + 88 - 1);
        Assert.Equal(new Rect((100, 200), 152, 88), card);
        Assert.Equal((152, 88), (card.Width, card.Height));
        // The bottom-right cell (251, 287) is inside the card, while x 252 is one past its right
        // edge.
        Assert.True(card.Contains(251, 287));
        Assert.False(card.Contains(252, 287));
    }

    [Theory]
    [InlineData(0, 0, 9, 9, 9, 9, 20, 20, true)]    // sharing one corner cell overlaps
    [InlineData(0, 0, 9, 9, 10, 0, 20, 9, false)]   // side by side, no shared cell
    public void RectOverlapCountsSharedCells(int l1, int t1, int r1, int b1, int l2, int t2, int r2, int b2, bool overlaps)
    {
        var a = new Rect(l1, t1, r1, b1);
        var b = new Rect(l2, t2, r2, b2);
        Assert.Equal(overlaps, a.Overlaps(b));
        Assert.Equal(overlaps, b.Overlaps(a));
    }

    [Fact]
    public void RectUnionAndContainmentGroupSelections()
    {
        var frame = new Rect(0, 0, 99, 99);
        var union = new Rect(10, 10, 19, 19).Union(new Rect(50, 5, 99, 30));
        Assert.Equal(new Rect(10, 5, 99, 30), union);
        Assert.True(frame.Contains(union));
        // Extending the union to x 100 takes it one cell past the frame's right edge of 99.
        Assert.False(frame.Contains(union.Union(new Rect(100, 0, 100, 0))));
        // EqualSize compares width and height only; the two rects are in different places.
        Assert.True(new Rect((5, 5), 10, 4).EqualSize(new Rect((50, 0), 10, 4)));
    }

    [Fact]
    public void ScaleFromCenterKeepsTheCenterAndAtLeastOneCell()
    {
        var scaled = AnimMath.ScaleFromCenter(new Rect(0, 0, 10, 10), 0.5);
        // The 11-cell span 0..10 at half scale keeps its centre 5 and becomes 2..8, seven cells.
        Assert.Equal(new Rect(2, 2, 8, 8), scaled);
        var tiny = AnimMath.ScaleFromCenter(new Rect(0, 0, 9, 9), 0.01);
        // Even at scale 0.01 the result keeps at least one cell in each direction.
        Assert.True(tiny.Width >= 1 && tiny.Height >= 1);
    }

    [Fact]
    public void LeftEntryPortsCentreOnTheHeaderAndFanInsideIt()
    {
        var target = new Rect(0, 100, 399, 459);
        // A single port sits at 124, midway between the target top 100 and 148. Five ports stay in
        // that band less the entry inset on each side, in ascending order.
        Assert.Equal([124d], WorkspaceGeometry.LeftEntryPortYs(1, target));
        var fan = WorkspaceGeometry.LeftEntryPortYs(5, target);
        Assert.All(fan, y => Assert.InRange(y, 100 + WorkspaceTargetMetrics.EntryBoundaryInset, 148 - WorkspaceTargetMetrics.EntryBoundaryInset));
        Assert.Equal(fan.OrderBy(y => y), fan);
    }

    [Theory]
    [InlineData(1500, WorkspaceConnectorTargetEntry.Left)]  // merge column on the target's left edge
    [InlineData(1800, WorkspaceConnectorTargetEntry.Top)]   // merge column inside the target
    public void ComposeResolvesAutoEntryAndRoutesOrthogonally(int mergeX, WorkspaceConnectorTargetEntry expected)
    {
        var source = new Rect(0, 220, 999, 579);
        var target = new Rect(1500, 220, 2499, 579);
        var lane = new Rect(0, 0, 3999, 799);
        // The card sits between the source's right edge at 999 and the target's left edge at 1500.
        var card = new Rect((1100, 230), 152, 88);
        var input = new RouteConnectorInput(
            Guid.NewGuid(), Guid.NewGuid(), WorkspaceConnectorAnchors.Source(source), card,
            Guid.NewGuid(), target, mergeX, WorkspaceConnectorTargetEntry.Auto);

        var route = Assert.Single(WorkspaceRouteComposer.Compose(
            [input], ShelfBands.FromLaneRects([lane]), ShelfPackingOptions.Default));

        // Auto resolves from the merge column: at the target's left edge, 1500, the route enters
        // from the Left, and inside the target, at 1800, it enters from the Top.
        Assert.Equal(expected, route.EntryKind);
        Assert.Equal(input.SourceAnchor.Point, route.Polyline[0]);
        Assert.Equal(route.Port, route.Polyline[^1]);
        if (expected == WorkspaceConnectorTargetEntry.Left) Assert.Equal(target.Left, route.Port.X);
        else Assert.Equal(target.Top, route.Port.Y);
        // Each consecutive pair of points shares an x or a y, so every polyline step is horizontal
        // or vertical.
        for (var i = 1; i < route.Polyline.Count; i++)
            Assert.True(route.Polyline[i].X == route.Polyline[i - 1].X || route.Polyline[i].Y == route.Polyline[i - 1].Y);
    }

    [Fact]
    public void ViewportCoversTheScreenInWholeWorldCells()
    {
        var visible = WorldViewport.FromScreen(800, 600, -100, -50, 2);
        // A screen offset of (-100, -50) at scale 2 puts the screen's top-left at world (50, 25).
        // Its far corner lands at ((100 + 800) / 2, (50 + 600) / 2) = (450, 325).
        Assert.Equal(new Rect(50, 25, 450, 325), visible);
        // The margin of 10 widens each side by 5 at scale 2, so the margin is measured in screen
        // pixels.
        Assert.Equal(new Rect(45, 20, 455, 330), WorldViewport.FromScreen(800, 600, -100, -50, 2, 10));
    }

    [Theory]
    [InlineData(40, 40, 49, 49)]   // inside one grid cell
    [InlineData(49, 49, 50, 50)]   // the corner where four squares meet
    [InlineData(-5, -5, -1, -1)]   // outside everything
    public void QuadTreeQueryRefillsTheBufferWithEachOverlappingItemOnce(int left, int top, int right, int bottom)
    {
        // A 10 by 10 grid of 10-cell squares, one rect over all of it and one straddling the middle
        // split, in a tree small enough per node that it must split.
        var items = Enumerable.Range(0, 100).Select(i => new Rect((i % 10 * 10, i / 10 * 10), 10, 10))
            .Append(new Rect(0, 0, 99, 99)).Append(new Rect(45, 45, 54, 54)).ToList();
        var tree = QuadTree<Rect>.Build(items, r => r, 16, 2);
        var query = new Rect(left, top, right, bottom);
        // This stale entry must be gone after Query, so Query clears the buffer before filling it.
        var buffer = new List<Rect> { new(-100, -100, -100, -100) };

        tree.Query(query, buffer);

        // The lists are compared after sorting because Query's order is not fixed. The comparison
        // also catches duplicates from items stored in more than one node.
        Assert.Equal(items.Where(r => r.Overlaps(query)).OrderBy(Key), buffer.OrderBy(Key));
        static (int, int, int, int) Key(Rect r) => (r.Left, r.Top, r.Right, r.Bottom);
    }
}
