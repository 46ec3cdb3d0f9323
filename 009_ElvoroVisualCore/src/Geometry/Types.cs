namespace Elvoro.VisualCore.Geometry;

/// <summary>Double-precision point in node space (top-left origin, Y-down), mirroring
/// the WPF-free subset of <c>System.Windows.Point</c>.</summary>
public readonly record struct PointD(double X, double Y)
{
    public PointD Add(PointD other) => new(X + other.X, Y + other.Y);
    /// <summary>
    /// t is not clamped, so values outside 0..1 extrapolate past either end; Midpoint passes a
    /// ratio in 0..1.
    /// </summary>
    public PointD Lerp(PointD other, double t) => new(X + (other.X - X) * t, Y + (other.Y - Y) * t);
    public double DistanceTo(PointD other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>Position in the authored node-space coordinate system.</summary>
public readonly record struct WorldPoint(double X, double Y);

/// <summary>Position on screen / at the render surface: world transformed by the
/// current view scale and offset.</summary>
public readonly record struct ScreenPoint(double X, double Y);

/// <summary>The double-precision rectangle geometry carried through edge-label
/// placement.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
    public PointD Center => new(CenterX, CenterY);

    public static RectD FromCenter(PointD center, double width, double height) =>
        new(center.X - width / 2, center.Y - height / 2, width, height);

    /// <summary>
    /// Strict comparisons, so rects that only share an edge or corner do not overlap.
    /// </summary>
    public bool Overlaps(RectD other) =>
        X < other.Right && Right > other.X && Y < other.Bottom && Bottom > other.Y;

    /// <summary>
    /// Negative when the rects are apart horizontally; callers treat values at or below zero as no
    /// overlap.
    /// </summary>
    public double OverlapX(RectD other) => Math.Min(Right, other.Right) - Math.Max(X, other.X);
    public double OverlapY(RectD other) => Math.Min(Bottom, other.Bottom) - Math.Max(Y, other.Y);
    public RectD WithCenter(PointD center) => FromCenter(center, Width, Height);

    public RectD Union(RectD other)
    {
        var x = Math.Min(X, other.X);
        var y = Math.Min(Y, other.Y);
        var right = Math.Max(Right, other.Right);
        var bottom = Math.Max(Bottom, other.Bottom);
        return new RectD(x, y, right - x, bottom - y);
    }

    /// <summary>
    /// A negative amount shrinks the rect and can give it negative size.
    /// </summary>
    public RectD Inflate(double amount) =>
        new(X - amount, Y - amount, Width + amount * 2, Height + amount * 2);

    /// <summary>The point where the ray from the rect's center toward
    /// <paramref name="target"/> exits the rect.</summary>
    public PointD RayExit(PointD target)
    {
        var center = Center;
        var vx = target.X - center.X;
        var vy = target.Y - center.Y;
        // A target at the center has no direction, so the center itself is returned.
        if (vx == 0 && vy == 0)
        {
            return center;
        }

        // Scale factors that bring the ray to the vertical and horizontal edges; the smaller one
        // is hit first. For a 10x4 rect with target offset (10, 1), hx is 0.5 and vy2 is 2, so the
        // exit is at center plus (5, 0.5).
        var hx = vx != 0 ? Width / 2 / Math.Abs(vx) : double.PositiveInfinity;
        var vy2 = vy != 0 ? Height / 2 / Math.Abs(vy) : double.PositiveInfinity;
        var k = Math.Min(hx, vy2);
        return new PointD(center.X + vx * k, center.Y + vy * k);
    }
}
