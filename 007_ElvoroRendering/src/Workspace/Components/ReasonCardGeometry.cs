/*
 * Workspace-space geometry for the composed reason card that sits between a source rectangle and a
 * target rectangle. SceneRect places each card around the source's scene-area lane, stacked by
 * index. ComputeComposedConnectorAnchors derives the source port and the card's left and right
 * entry points. ConnectorHit and ConnectorBounds read a connector's stored card rectangle and its
 * source and target Bezier segments to hit-test the connector and to bound its whole drawn extent.
 */
using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;
using Elvoro.Rendering.Canvas.Composition.Messages;

namespace Elvoro.Rendering.Workspace.Components;

/// <summary>
/// Pure workspace-space geometry for the persisted composed reason card.
/// </summary>
public static class ReasonCardGeometry
{
    /// <summary>
    /// Passed as the sample count to CubicBezier.DistanceToPoint for every segment that
    /// SegmentDistance measures.
    /// </summary>
    private const int ConnectorHitSamples = 22;

    internal readonly record struct ComposedConnectorAnchors(PointD Source, PointD SceneIn, PointD SceneOut);

    internal static ComposedConnectorAnchors ComputeComposedConnectorAnchors(
        Rect from,
        int index,
        int count,
        Rect reasonCardWorld)
    {
        // Both card anchors share the card's vertical midpoint, so the incoming curve ends on the
        // left edge and the outgoing curve starts on the right edge at the same height.
        var sceneY = SceneCenterY(reasonCardWorld);
        var portOffset = WorkspaceGeometry.ConnectorPortOffset(index, count);
        return new ComposedConnectorAnchors(
            WorkspaceConnectorAnchors.Source(from, portOffset).Point,
            new PointD(reasonCardWorld.Left, sceneY),
            new PointD(reasonCardWorld.Right, sceneY));
    }

    /// <summary>
    /// Hit-tests the persisted reason-card box and both Bezier paths using
    /// workspace coordinates.
    /// </summary>
    public static bool ConnectorHit(
        ConnectorSpec connector,
        Rect from,
        Rect to,
        int x,
        int y,
        double tolerance,
        double? reasonCardTolerance = null)
    {
        _ = from;
        _ = to;
        var path = connector.Path;
        // The box test uses the separate card tolerance when one is given, rounded up to a whole
        // unit. For example, 2.3 widens the box by 3 on every side. The curve test below always
        // uses the plain tolerance.
        var boxTolerance = (int)Math.Ceiling(reasonCardTolerance ?? tolerance);
        var box = path.ReasonCardWorld;
        if (x >= box.Left - boxTolerance &&
            x <= box.Right + boxTolerance &&
            y >= box.Top - boxTolerance &&
            y <= box.Bottom + boxTolerance)
        {
            return true;
        }

        var point = new PointD(x, y);
        // With no segments on either side, SegmentDistance returns double.MaxValue, so only the
        // card box can register a hit.
        return SegmentDistance(path.SourceSegments, point) <= tolerance ||
               SegmentDistance(path.TargetSegments, point) <= tolerance;
    }

    /// <summary>
    /// Returns the smallest distance from the point to any segment in the list, or double.MaxValue
    /// when the list is empty.
    /// </summary>
    private static double SegmentDistance(IReadOnlyList<ConnectorPathSegmentSpec> segments, PointD point)
    {
        var minimum = double.MaxValue;
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var bezier = Bezier(
                new PointD(segment.StartX, segment.StartY),
                new PointD(segment.Control1X, segment.Control1Y),
                new PointD(segment.Control2X, segment.Control2Y),
                new PointD(segment.EndX, segment.EndY));
            minimum = Math.Min(minimum, bezier.DistanceToPoint(point, ConnectorHitSamples));
        }

        return minimum;
    }

    private static CubicBezier Bezier(PointD p0, PointD p1, PointD p2, PointD p3)
        => new(
            new PointD(p0.X, p0.Y),
            new PointD(p1.X, p1.Y),
            new PointD(p2.X, p2.Y),
            new PointD(p3.X, p3.Y));

    internal static Rect ConnectorBounds(Rect from, Rect to, ConnectorSpec connector)
    {
        var path = connector.Path;
        // Starts from the union of the card and both endpoint rectangles.
        double left = Math.Min(path.ReasonCardWorld.Left, Math.Min(from.Left, to.Left));
        double top = Math.Min(path.ReasonCardWorld.Top, Math.Min(from.Top, to.Top));
        double right = Math.Max(path.ReasonCardWorld.Right, Math.Max(from.Right, to.Right));
        double bottom = Math.Max(path.ReasonCardWorld.Bottom, Math.Max(from.Bottom, to.Bottom));
        // A cubic Bezier stays inside the convex hull of its four control points, so widening the
        // box by every control point covers each curve without evaluating it.
        IncludeSegments(path.SourceSegments, ref left, ref top, ref right, ref bottom);
        IncludeSegments(path.TargetSegments, ref left, ref top, ref right, ref bottom);
        // Floor and ceiling keep the integer bounds from clipping any fractional extent.
        return new Rect((int)Math.Floor(left), (int)Math.Floor(top), (int)Math.Ceiling(right), (int)Math.Ceiling(bottom));
    }

    private static void IncludeSegments(
        IReadOnlyList<ConnectorPathSegmentSpec> segments,
        ref double left,
        ref double top,
        ref double right,
        ref double bottom)
    {
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            Include(segment.StartX, segment.StartY, ref left, ref top, ref right, ref bottom);
            Include(segment.Control1X, segment.Control1Y, ref left, ref top, ref right, ref bottom);
            Include(segment.Control2X, segment.Control2Y, ref left, ref top, ref right, ref bottom);
            Include(segment.EndX, segment.EndY, ref left, ref top, ref right, ref bottom);
        }
    }

    private static void Include(double x, double y, ref double left, ref double top, ref double right, ref double bottom)
    {
        left = Math.Min(left, x);
        top = Math.Min(top, y);
        right = Math.Max(right, x);
        bottom = Math.Max(bottom, y);
    }

    internal static double SceneAreaCenterY(Rect bounds)
        => ((bounds.Top + WorkspaceGeometry.SceneTopPad) + bounds.Bottom) / 2.0;

    internal static double SceneCenterY(Rect scene) => (scene.Top + scene.Bottom) / 2.0;

    /// <summary>
    /// Pure placement rule: center the composed reason card on the given X and
    /// stack it by index around the source scene-area lane.
    /// </summary>
    public static Rect SceneRect(
        Rect from,
        Rect to,
        int index,
        int count,
        double reasonCardCenterWorldX)
    {
        if (!double.IsFinite(reasonCardCenterWorldX))
            throw new ArgumentOutOfRangeException(nameof(reasonCardCenterWorldX));

        var centerX = reasonCardCenterWorldX;
        // Cards are spaced 102 apart and centred on the lane as a group. With count 3, index 0
        // sits 102 above the centre, index 1 on it, and index 2 102 below it.
        var centerY = SceneAreaCenterY(from) + ((index - ((count - 1) / 2.0)) * 102);
        // The card is 152 wide, and right is inclusive, so left plus 151. For a centre X of 200,
        // 124.5 rounds away from zero to 125, giving a right edge of 276.
        var left = (int)Math.Round(centerX - 75.5, MidpointRounding.AwayFromZero);
        // The cast truncates toward zero. For a centre Y of 300, top is 256 and the inclusive
        // bottom is 343, making the card 88 tall.
        var top = (int)(centerY - 44.0);
        return new Rect(left, top, left + 152 - 1, top + 88 - 1);
    }
}
