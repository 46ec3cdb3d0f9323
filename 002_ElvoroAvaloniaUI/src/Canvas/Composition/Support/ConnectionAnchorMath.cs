using Avalonia;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

/// <summary>
/// World-space geometry of a connector between two boxes: where it leaves and enters each box
/// (the middle of the edge facing the other box) and the cubic Bezier controls that bow it out
/// of those edges. Shared by the corkboard layer, its compositor model and the workspace's
/// connection preview, so every connector is shaped the same way.
/// </summary>
public static class ConnectionAnchorMath
{
    /// <summary>The shortest pull of a control point away from its anchor, in world units.</summary>
    private const double MinimumPull = 30.0;

    /// <summary>The share of the anchor-to-anchor distance a control point is pulled out by.</summary>
    private const double PullFraction = 0.5;

    /// <summary>The centre of an inclusive-edge world rect: (0,0)-(9,9) has centre (5, 5).</summary>
    public static Point Center(Rect bounds) =>
        new(bounds.Left + (bounds.Width / 2.0), bounds.Top + (bounds.Height / 2.0));

    /// <summary>
    /// The middle of the edge of <paramref name="bounds"/> that faces <paramref name="target"/>:
    /// the left or right edge when the target lies more to the side than above or below (relative
    /// to the box's shape), else the top or bottom edge.
    /// </summary>
    public static Point AnchorToward(Rect bounds, Point target)
    {
        var center = Center(bounds);
        var halfWidth = Math.Max(bounds.Width / 2.0, double.Epsilon);
        var halfHeight = Math.Max(bounds.Height / 2.0, double.Epsilon);
        var dx = target.X - center.X;
        var dy = target.Y - center.Y;
        if (Math.Abs(dx) / halfWidth >= Math.Abs(dy) / halfHeight)
            return new Point(dx >= 0 ? center.X + halfWidth : center.X - halfWidth, center.Y);
        return new Point(center.X, dy >= 0 ? center.Y + halfHeight : center.Y - halfHeight);
    }

    /// <summary>Where a connector from <paramref name="from"/> to <paramref name="to"/> leaves and enters.</summary>
    public static (Point From, Point To) ConnectionAnchors(Rect from, Rect to) =>
        (AnchorToward(from, Center(to)), AnchorToward(to, Center(from)));

    /// <summary>The Bezier controls of the connector between two boxes.</summary>
    public static (Point C1, Point C2) ConnectionControls(Rect from, Rect to)
    {
        var (fromAnchor, toAnchor) = ConnectionAnchors(from, to);
        return BezierControls(from, to, Center(from), Center(to), fromAnchor, toAnchor);
    }

    /// <summary>
    /// Controls that pull each end straight out of its box (along the line from the box centre
    /// through the anchor) by half the anchor distance, at least <see cref="MinimumPull"/>.
    /// </summary>
    public static (Point C1, Point C2) BezierControls(
        Rect fromBounds,
        Rect toBounds,
        Point fromCenter,
        Point toCenter,
        Point from,
        Point to)
    {
        var pull = Math.Max(MinimumPull, Distance(from, to) * PullFraction);
        var fromDirection = OutwardDirection(fromCenter, from, fromBounds);
        var toDirection = OutwardDirection(toCenter, to, toBounds);
        return (from + (fromDirection * pull), to + (toDirection * pull));
    }

    /// <summary>
    /// Controls of a connector still being drawn (its far end follows the pointer): a horizontal
    /// S-curve, each control pulled sideways toward the other end.
    /// </summary>
    public static (Point C1, Point C2) PreviewBezierControls(Point from, Point to)
    {
        var pull = Math.Max(MinimumPull, Math.Abs(to.X - from.X) * PullFraction);
        var sign = to.X >= from.X ? 1.0 : -1.0;
        return (new Point(from.X + (sign * pull), from.Y), new Point(to.X - (sign * pull), to.Y));
    }

    private static Vector OutwardDirection(Point center, Point anchor, Rect bounds)
    {
        var direction = new Vector(anchor.X - center.X, anchor.Y - center.Y);
        var length = Math.Sqrt((direction.X * direction.X) + (direction.Y * direction.Y));
        if (length > 0)
            return direction / length;
        // A box with no size has no facing edge; its connector leaves to the right.
        return bounds.Width >= bounds.Height ? new Vector(1, 0) : new Vector(0, 1);
    }

    private static double Distance(Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
