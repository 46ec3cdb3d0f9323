/*
 * Turns an axis-aligned polyline into a chain of cubic Bezier segments. Straight runs become
 * line-shaped cubics, and each interior bend becomes a quarter-circle approximation. The radius of
 * each bend is capped by cornerRadius and by half the shorter adjoining leg. A bend is left sharp
 * when its rounding box would come within the clearance of any obstacle rectangle. Build walks the
 * points once and carries currentStart forward as the end of the last emitted piece, so
 * consecutive segments share endpoints.
 */
namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Rounds a finite chain of axis-aligned bends while preserving forbidden-space
/// clearance.
/// </summary>
public static class RoundedOrthogonalPath
{
    /// <summary>
    /// Standard handle-length ratio, 4/3·(√2−1), for approximating a quarter circle with one cubic;
    /// handle length is radius times this factor.
    /// </summary>
    private const double QuarterCircleControlFactor = 0.5522847498307936;

    public static IReadOnlyList<CubicPathSegment> Build(
        IReadOnlyList<PointD> points,
        double cornerRadius)
        => Build(points, cornerRadius, [], 0);

    public static IReadOnlyList<CubicPathSegment> Build(
        IReadOnlyList<PointD> points,
        double cornerRadius,
        IReadOnlyList<Rect> obstacles,
        double obstacleClearance)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(obstacles);

        if (cornerRadius < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cornerRadius));
        }

        if (obstacleClearance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(obstacleClearance));
        }

        // With fewer than two points there is no leg, so nothing is validated and an empty list is
        // returned.
        if (points.Count < 2)
        {
            return [];
        }

        var segments = new List<CubicPathSegment>();
        var currentStart = points[0];

        // Only interior points are bends; the first and last points are plain endpoints.
        for (var pointIndex = 1; pointIndex < points.Count - 1; pointIndex++)
        {
            var previous = points[pointIndex - 1];
            var corner = points[pointIndex];
            var next = points[pointIndex + 1];

            ValidateOrthogonal(previous, corner);
            ValidateOrthogonal(corner, next);

            var incomingDistance = Distance(previous, corner);
            var outgoingDistance = Distance(corner, next);
            // Halving the shorter leg keeps the two roundings that share one leg from overlapping.
            // Example: legs 40 and 100 with radius 24 give min(24, 20) = 20.
            var roundingDistance = Math.Min(cornerRadius, Math.Min(incomingDistance, outgoingDistance) / 2);
            var incomingDirection = UnitDirection(previous, corner);
            var outgoingDirection = UnitDirection(corner, next);

            // The fixed corner radius assumes the chain has reserved enough
            // room from any obstacle. When that reserve is missing, keep the
            // route legal with one sharp corner instead of cutting into a
            // rectangle.
            if (CornerRoundingIntersectsObstacle(
                corner,
                incomingDirection,
                outgoingDirection,
                roundingDistance,
                obstacles,
                obstacleClearance))
            {
                // A zero distance puts cornerStart and cornerEnd on the corner itself, so the bend
                // is emitted as a sharp point.
                roundingDistance = 0;
            }

            var cornerStart = new PointD(
                corner.X - incomingDirection.X * roundingDistance,
                corner.Y - incomingDirection.Y * roundingDistance);
            var cornerEnd = new PointD(
                corner.X + outgoingDirection.X * roundingDistance,
                corner.Y + outgoingDirection.Y * roundingDistance);

            AddStraight(segments, currentStart, cornerStart);
            // The points are also equal when the path doubles back on itself, because opposite
            // directions over the same distance land on one point; no curve is drawn then.
            if (cornerStart != cornerEnd)
            {
                // Handles run along the incoming direction from cornerStart and back along the
                // outgoing direction from cornerEnd. This keeps the curve tangent to both straight
                // runs.
                var control = roundingDistance * QuarterCircleControlFactor;
                segments.Add(new CubicPathSegment(
                    cornerStart,
                    new PointD(
                        cornerStart.X + incomingDirection.X * control,
                        cornerStart.Y + incomingDirection.Y * control),
                    new PointD(
                        cornerEnd.X - outgoingDirection.X * control,
                        cornerEnd.Y - outgoingDirection.Y * control),
                    cornerEnd));
            }

            // The next straight run begins where this bend ended, so no gap opens between pieces.
            currentStart = cornerEnd;
        }

        var finalPrevious = points[points.Count - 2];
        var finalEnd = points[points.Count - 1];
        // The loop never checks the last leg when there are only two points, so it is validated
        // here.
        ValidateOrthogonal(finalPrevious, finalEnd);
        AddStraight(segments, currentStart, finalEnd);
        return segments;
    }

    private static bool CornerRoundingIntersectsObstacle(
        PointD corner,
        PointD incomingDirection,
        PointD outgoingDirection,
        double roundingDistance,
        IReadOnlyList<Rect> obstacles,
        double clearance)
    {
        // Without rounding no curve is drawn, so there is nothing to test.
        if (roundingDistance <= 0)
        {
            return false;
        }

        var start = new PointD(
            corner.X - incomingDirection.X * roundingDistance,
            corner.Y - incomingDirection.Y * roundingDistance);
        var end = new PointD(
            corner.X + outgoingDirection.X * roundingDistance,
            corner.Y + outgoingDirection.Y * roundingDistance);

        // Every rounded portion lies within the axis-aligned box spanned by
        // the sharp corner and the two rounding endpoints, which also holds
        // both cubic Bezier control points.
        var minimumX = Math.Min(corner.X, Math.Min(start.X, end.X));
        var maximumX = Math.Max(corner.X, Math.Max(start.X, end.X));
        var minimumY = Math.Min(corner.Y, Math.Min(start.Y, end.Y));
        var maximumY = Math.Max(corner.Y, Math.Max(start.Y, end.Y));

        for (var obstacleIndex = 0; obstacleIndex < obstacles.Count; obstacleIndex++)
        {
            var obstacle = obstacles[obstacleIndex];
            // Each obstacle is inflated by the clearance, and strict comparisons let a box that
            // only touches the inflated edge pass. Example: Left 100 with clearance 12 is hit only
            // when maximumX exceeds 88.
            if (maximumX > obstacle.Left - clearance &&
                minimumX < obstacle.Right + clearance &&
                maximumY > obstacle.Top - clearance &&
                minimumY < obstacle.Bottom + clearance)
            {
                return true;
            }
        }

        return false;
    }

    private static void AddStraight(
        ICollection<CubicPathSegment> segments,
        PointD start,
        PointD end)
    {
        if (start == end)
        {
            return;
        }

        // Controls at one and two thirds make the cubic an exact straight line traversed at
        // uniform speed.
        var control1 = start.Lerp(end, 1.0 / 3.0);
        var control2 = start.Lerp(end, 2.0 / 3.0);
        segments.Add(new CubicPathSegment(start, control1, control2, end));
    }

    private static void ValidateOrthogonal(PointD start, PointD end)
    {
        // A zero-length leg passes this check, since both coordinates match.
        if (start.X != end.X && start.Y != end.Y)
        {
            throw new ArgumentException(
                "Every path segment must be horizontal or vertical " +
                $"(start=({start.X},{start.Y}), end=({end.X},{end.Y})).");
        }
    }

    /// <summary>
    /// For axis-aligned legs one term is zero, so this sum equals the true length.
    /// </summary>
    private static double Distance(PointD start, PointD end)
        => Math.Abs(end.X - start.X) + Math.Abs(end.Y - start.Y);

    private static PointD UnitDirection(PointD start, PointD end)
    {
        var length = Distance(start, end);
        // A zero-length leg yields a zero direction instead of dividing by zero.
        return length == 0
            ? new PointD(0, 0)
            : new PointD((end.X - start.X) / length, (end.Y - start.Y) / length);
    }
}
