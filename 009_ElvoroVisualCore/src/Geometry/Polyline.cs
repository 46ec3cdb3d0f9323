/*
 * Finds the point at half a polyline's total length by summing segment lengths, then walking the
 * segments to interpolate inside the one holding the halfway distance.
 */
namespace Elvoro.VisualCore.Geometry;

/// <summary>Polyline geometry shared by every lane.</summary>
public static class Polyline
{
    /// <summary>The point halfway along the total length of the polyline.</summary>
    public static PointD Midpoint(IReadOnlyList<PointD> points)
    {
        if (points.Count == 0)
        {
            return new PointD(0, 0);
        }

        var total = 0.0;
        for (var i = 0; i < points.Count - 1; i++)
        {
            total += points[i].DistanceTo(points[i + 1]);
        }

        var remaining = total / 2;
        var traveled = 0.0;
        for (var i = 0; i < points.Count - 1; i++)
        {
            var segment = points[i].DistanceTo(points[i + 1]);
            // The segment > 0 check avoids dividing by zero on repeated points. For lengths 3 and
            // 5, remaining is 4, which lands 1/5 into the second segment.
            if (traveled + segment >= remaining && segment > 0)
            {
                var ratio = (remaining - traveled) / segment;
                return points[i].Lerp(points[i + 1], ratio);
            }

            traveled += segment;
        }

        // A single point has no segments, so it is returned as is.
        return points[^1];
    }
}
