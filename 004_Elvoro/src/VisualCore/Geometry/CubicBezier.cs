namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// A cubic Bézier curve in world space, for hit-testing and culling connector curves.
/// </summary>
public readonly record struct CubicBezier(PointD Start, PointD Control1, PointD Control2, PointD End)
{
    /// <summary>
    /// The point at parameter <paramref name="t"/> (0 is Start, 1 is End).
    /// </summary>
    public PointD PointAt(double t)
    {
        double u = 1 - t;
        double a = u * u * u;
        double b = 3 * u * u * t;
        double c = 3 * u * t * t;
        double d = t * t * t;
        return new PointD(
            a * Start.X + b * Control1.X + c * Control2.X + d * End.X,
            a * Start.Y + b * Control1.Y + c * Control2.Y + d * End.Y);
    }

    /// <summary>
    /// Distance from <paramref name="point"/> to the curve, measured against the polyline through
    /// <paramref name="samples"/> + 1 evenly spaced points of the curve (at least one segment).
    /// </summary>
    public double DistanceToPoint(PointD point, int samples)
    {
        int segments = Math.Max(1, samples);
        double minimum = double.MaxValue;
        PointD previous = Start;
        for (int i = 1; i <= segments; i++)
        {
            PointD current = PointAt(i / (double)segments);
            minimum = Math.Min(minimum, DistanceToSegment(point, previous, current));
            previous = current;
        }
        return minimum;
    }

    /// <summary>
    /// The cell rect holding all four control points. The curve never leaves the hull of its
    /// control points, so this rect always covers the curve.
    /// </summary>
    public Rect ControlBounds()
    {
        double minX = Math.Min(Math.Min(Start.X, Control1.X), Math.Min(Control2.X, End.X));
        double minY = Math.Min(Math.Min(Start.Y, Control1.Y), Math.Min(Control2.Y, End.Y));
        double maxX = Math.Max(Math.Max(Start.X, Control1.X), Math.Max(Control2.X, End.X));
        double maxY = Math.Max(Math.Max(Start.Y, Control1.Y), Math.Max(Control2.Y, End.Y));
        return new Rect(
            (int)Math.Floor(minX),
            (int)Math.Floor(minY),
            (int)Math.Ceiling(maxX),
            (int)Math.Ceiling(maxY));
    }

    private static double DistanceToSegment(PointD point, PointD a, PointD b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        // A zero-length segment is a point.
        double t = lengthSquared == 0
            ? 0
            : Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared, 0, 1);
        double nearestX = a.X + t * dx;
        double nearestY = a.Y + t * dy;
        double ex = point.X - nearestX;
        double ey = point.Y - nearestY;
        return Math.Sqrt(ex * ex + ey * ey);
    }
}
