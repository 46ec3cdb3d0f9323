/*
 * Validates, hit-tests, measures and edits map regions held in normalized image coordinates, where
 * each axis runs from 0 to 1. Circles and squares are an anchor plus a normalized size that scales
 * by the image's world width. Polygons carry their own vertices and must have size 0. IsValid is
 * the main gate: it combines the private duplicate-vertex, self-intersection, area and containment
 * helpers, and MoveVertex keeps an edit only if IsValid accepts it. Translate and
 * ClampGroupTranslation limit moves so that regions stay inside the unit square.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Map;

public static class MapRegionGeometry
{
    /// <summary>
    /// Size limits for circles and squares, as a fraction of the image world width. IsValid
    /// enforces them and SizeFromHandleWorldDistance clamps to them.
    /// </summary>
    public const double MinimumNormalizedSize = 0.02;
    public const double MaximumNormalizedSize = 0.5;
    public const double DefaultNormalizedSize = 0.08;
    public const int MinimumPolygonVertexCount = 3;
    public const int MaximumPolygonVertexCount = 128;
    /// <summary>
    /// Polygon area limits as a fraction of the whole image, because NormalizedPolygonArea measures
    /// within the unit square.
    /// </summary>
    public const double MinimumPolygonAreaFraction = 0.001;
    public const double MaximumPolygonAreaFraction = 0.8;

    /// <summary>
    /// Negative inputs are floored to zero, so the result is never negative. For example, size 0.08
    /// on width 500 gives 40. This is the circle radius, or the square half-side, as Contains uses
    /// it.
    /// </summary>
    public static double WorldSize(double normalizedSize, double imageWorldWidth) =>
        Math.Max(0, normalizedSize) * Math.Max(0, imageWorldWidth);

    public static bool IsValid(MapRegionShape shape, PointD anchor)
    {
        ArgumentNullException.ThrowIfNull(shape);
        // The anchor must be finite and lie within [0,1] on both axes, bounds included.
        if (!IsFiniteNormalized(anchor))
        {
            return false;
        }

        // Circles and squares must carry no vertices, default or empty, and a finite size within
        // the limits. NaN fails the IsFinite test.
        if (shape.Kind is MapRegionShapeKind.Circle or MapRegionShapeKind.Square)
        {
            return shape.Vertices.IsDefaultOrEmpty && double.IsFinite(shape.Size) && shape.Size is >= MinimumNormalizedSize and <= MaximumNormalizedSize;
        }

        // A polygon needs size exactly 0 and 3 to 128 normalized vertices. No two consecutive
        // vertices may be equal, including the last and first, and no edges may cross. Any other
        // Kind value also lands here and returns false.
        if (shape.Kind != MapRegionShapeKind.Polygon || shape.Size != 0 || shape.Vertices.IsDefault ||
            shape.Vertices.Length is < MinimumPolygonVertexCount or > MaximumPolygonVertexCount ||
            shape.Vertices.Any(vertex => !IsFiniteNormalized(vertex)) ||
            HasDuplicateAdjacentVertex(shape.Vertices) ||
            HasSelfIntersection(shape.Vertices))
        {
            return false;
        }

        // The polygon's own vertices must contain the anchor, on the boundary or inside.
        var area = NormalizedPolygonArea(shape.Vertices);
        return area >= MinimumPolygonAreaFraction &&
            area <= MaximumPolygonAreaFraction &&
            ContainsPolygon(shape.Vertices, anchor);
    }

    /// <summary>
    /// Non-positive image dimensions always give false. Polygons are tested directly in normalized
    /// space, and the anchor is ignored for them.
    /// </summary>
    public static bool Contains(MapRegionShape shape, PointD anchor, PointD point, double imageWorldWidth, double imageWorldHeight)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (imageWorldWidth <= 0 || imageWorldHeight <= 0)
        {
            return false;
        }

        if (shape.Kind == MapRegionShapeKind.Polygon)
        {
            return ContainsPolygon(shape.Vertices, point);
        }

        // Offsets are converted to world units, so a circle stays round on a non-square image. For
        // example, anchor (0.5,0.5), size 0.1, width 1000 and height 500 give radius 100. The
        // point (0.5,0.7) then has deltaY 100 and lies on the edge, which counts as inside.
        var deltaX = (point.X - anchor.X) * imageWorldWidth;
        var deltaY = (point.Y - anchor.Y) * imageWorldHeight;
        var worldSize = WorldSize(shape.Size, imageWorldWidth);
        return shape.Kind switch
        {
            MapRegionShapeKind.Circle => deltaX * deltaX + deltaY * deltaY <= worldSize * worldSize,
            MapRegionShapeKind.Square => Math.Abs(deltaX) <= worldSize && Math.Abs(deltaY) <= worldSize,
            _ => false
        };
    }

    public static double WorldArea(MapRegionShape shape, double imageWorldWidth, double imageWorldHeight)
    {
        ArgumentNullException.ThrowIfNull(shape);
        var worldSize = WorldSize(shape.Size, imageWorldWidth);
        // A square spans 2·worldSize per side, hence 4·worldSize². Polygon area scales from
        // normalized area by width·height.
        return shape.Kind switch
        {
            MapRegionShapeKind.Circle => Math.PI * worldSize * worldSize,
            MapRegionShapeKind.Square => 4 * worldSize * worldSize,
            MapRegionShapeKind.Polygon => NormalizedPolygonArea(shape.Vertices) * imageWorldWidth * imageWorldHeight,
            _ => 0
        };
    }

    /// <summary>
    /// Turns the anchor-to-handle drag distance into a normalized size. For example, 60 on width
    /// 1000 gives 0.06, and 900 gives 0.9, which clamps to 0.5. A non-positive width returns the
    /// minimum size.
    /// </summary>
    public static double SizeFromHandleWorldDistance(double worldDistance, double imageWorldWidth) =>
        imageWorldWidth <= 0
            ? MinimumNormalizedSize
            : Math.Clamp(Math.Max(0, worldDistance) / imageWorldWidth, MinimumNormalizedSize, MaximumNormalizedSize);

    public static (PointD Anchor, MapRegionShape Shape) Translate(PointD anchor, MapRegionShape shape, PointD requestedAnchor)
    {
        ArgumentNullException.ThrowIfNull(shape);
        var deltaX = requestedAnchor.X - anchor.X;
        var deltaY = requestedAnchor.Y - anchor.Y;
        // For circles and squares only the anchor is clamped to the unit square, and the shape
        // comes back unchanged.
        if (shape.Kind != MapRegionShapeKind.Polygon)
        {
            return (new PointD(Math.Clamp(requestedAnchor.X, 0, 1), Math.Clamp(requestedAnchor.Y, 0, 1)), shape);
        }

        var minimumX = shape.Vertices.Min(vertex => vertex.X);
        var maximumX = shape.Vertices.Max(vertex => vertex.X);
        var minimumY = shape.Vertices.Min(vertex => vertex.Y);
        var maximumY = shape.Vertices.Max(vertex => vertex.Y);
        // The delta is clamped so the polygon's bounding box stays in [0,1]. For example, x
        // spanning 0.2 to 0.9 with a requested +0.3 is limited to +0.1. The anchor moves by the
        // same clamped delta.
        deltaX = Math.Clamp(deltaX, -minimumX, 1 - maximumX);
        deltaY = Math.Clamp(deltaY, -minimumY, 1 - maximumY);
        var vertices = shape.Vertices.Select(vertex => new PointD(vertex.X + deltaX, vertex.Y + deltaY)).ToImmutableArray();
        return (new PointD(anchor.X + deltaX, anchor.Y + deltaY), shape with { Vertices = vertices });
    }

    /// <summary>
    /// Returns a clamped delta, not new positions, from the bounding box of all items together. An
    /// empty list or non-positive dimensions gives a zero delta.
    /// </summary>
    public static PointD ClampGroupTranslation(IReadOnlyList<(PointD Anchor, MapRegionShape Shape)> items, PointD requestedDelta, double imageWorldWidth, double imageWorldHeight)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0 || imageWorldWidth <= 0 || imageWorldHeight <= 0)
        {
            return new PointD(0, 0);
        }

        var minimumX = double.MaxValue;
        var maximumX = double.MinValue;
        var minimumY = double.MaxValue;
        var maximumY = double.MinValue;
        foreach (var (anchor, shape) in items)
        {
            if (shape?.Kind == MapRegionShapeKind.Polygon)
            {
                foreach (var vertex in shape.Vertices)
                {
                    minimumX = Math.Min(minimumX, vertex.X);
                    maximumX = Math.Max(maximumX, vertex.X);
                    minimumY = Math.Min(minimumY, vertex.Y);
                    maximumY = Math.Max(maximumY, vertex.Y);
                }
            }
            else
            {
                // A null shape counts as size 0, so only its anchor matters. The vertical
                // half-extent is rescaled because size is relative to width: size 0.1 on 1000×500
                // gives 0.2.
                var normalizedSize = shape?.Size ?? 0;
                var normalizedHeight = normalizedSize * imageWorldWidth / imageWorldHeight;
                minimumX = Math.Min(minimumX, anchor.X - normalizedSize);
                maximumX = Math.Max(maximumX, anchor.X + normalizedSize);
                minimumY = Math.Min(minimumY, anchor.Y - normalizedHeight);
                maximumY = Math.Max(maximumY, anchor.Y + normalizedHeight);
            }
        }

        // If the group already extends past an edge, the bound on that side becomes 0, which
        // forbids moving further out without forcing a move back. For example, x spanning 0.1 to
        // 0.7 allows a delta between -0.1 and +0.3.
        var lowerX = Math.Min(0, -minimumX);
        var upperX = Math.Max(0, 1 - maximumX);
        var lowerY = Math.Min(0, -minimumY);
        var upperY = Math.Max(0, 1 - maximumY);
        return new PointD(Math.Clamp(requestedDelta.X, lowerX, upperX), Math.Clamp(requestedDelta.Y, lowerY, upperY));
    }

    /// <summary>
    /// Throws for a non-polygon shape or an out-of-range index.
    /// </summary>
    public static MapRegionShape MoveVertex(MapRegionShape shape, int vertexIndex, PointD vertex, PointD anchor)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Kind != MapRegionShapeKind.Polygon || vertexIndex < 0 || vertexIndex >= shape.Vertices.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(vertexIndex));
        }

        // The new vertex is clamped to the unit square. If the result is invalid, for example
        // self-crossing, too small or no longer containing the anchor, the original shape is
        // returned.
        var moved = shape with
        {
            Vertices = shape.Vertices.SetItem(vertexIndex, new PointD(Math.Clamp(vertex.X, 0, 1), Math.Clamp(vertex.Y, 0, 1)))
        };
        return IsValid(moved, anchor) ? moved : shape;
    }

    /// <summary>
    /// Yields the four corners in order around the square, without clamping them to the image. The
    /// half-height is rescaled so the square is square in world units. A non-positive height yields
    /// an empty array.
    /// </summary>
    public static ImmutableArray<PointD> SquareVertices(
        PointD anchor,
        double normalizedHalfExtent,
        double imageWorldWidth,
        double imageWorldHeight)
    {
        if (imageWorldHeight <= 0)
        {
            return ImmutableArray<PointD>.Empty;
        }

        var normalizedHalfHeight = normalizedHalfExtent * imageWorldWidth / imageWorldHeight;
        return
        [
            new PointD(anchor.X - normalizedHalfExtent, anchor.Y - normalizedHalfHeight),
            new PointD(anchor.X + normalizedHalfExtent, anchor.Y - normalizedHalfHeight),
            new PointD(anchor.X + normalizedHalfExtent, anchor.Y + normalizedHalfHeight),
            new PointD(anchor.X - normalizedHalfExtent, anchor.Y + normalizedHalfHeight)
        ];
    }

    /// <summary>
    /// Uses the shoelace formula, taking the absolute value so vertex order does not matter. For
    /// example, the triangle (0,0),(1,0),(0,1) gives terms 0, 1 and 0, so the area is 0.5. Fewer
    /// than three vertices gives 0.
    /// </summary>
    public static double NormalizedPolygonArea(IReadOnlyList<PointD> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        if (vertices.Count < MinimumPolygonVertexCount)
        {
            return 0;
        }

        var area = 0.0;
        for (var index = 0; index < vertices.Count; index++)
        {
            var current = vertices[index];
            var next = vertices[(index + 1) % vertices.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return Math.Abs(area) / 2;
    }

    /// <summary>
    /// Uses even-odd ray casting toward +X. Points on any edge return true immediately, so boundary
    /// points count as inside.
    /// </summary>
    private static bool ContainsPolygon(IReadOnlyList<PointD> vertices, PointD point)
    {
        if (vertices.Count < MinimumPolygonVertexCount)
        {
            return false;
        }

        var contains = false;
        for (var index = 0; index < vertices.Count; index++)
        {
            var current = vertices[index];
            var previous = vertices[(index + vertices.Count - 1) % vertices.Count];
            if (PointOnSegment(point, previous, current))
            {
                return true;
            }

            // Mixing strict and non-strict comparison counts a vertex at exactly point.Y only
            // once. It also skips horizontal edges, so the division below never has a zero
            // denominator.
            if (current.Y > point.Y != previous.Y > point.Y)
            {
                var crossingX = (previous.X - current.X) * (point.Y - current.Y) / (previous.Y - current.Y) + current.X;
                if (point.X < crossingX)
                {
                    contains = !contains;
                }
            }
        }

        return contains;
    }

    /// <summary>
    /// Compares exact equality, including the wrap-around pair of last and first vertices.
    /// </summary>
    private static bool HasDuplicateAdjacentVertex(ImmutableArray<PointD> vertices)
    {
        for (var index = 0; index < vertices.Length; index++)
        {
            if (vertices[index] == vertices[(index + 1) % vertices.Length])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests every pair of non-adjacent edges. Edges that share an endpoint always touch, so they
    /// are skipped, and secondNext == first catches the closing edge next to edge 0. A triangle
    /// therefore never reports a crossing.
    /// </summary>
    private static bool HasSelfIntersection(ImmutableArray<PointD> vertices)
    {
        for (var first = 0; first < vertices.Length; first++)
        {
            var firstNext = (first + 1) % vertices.Length;
            for (var second = first + 1; second < vertices.Length; second++)
            {
                var secondNext = (second + 1) % vertices.Length;
                if (first == second || firstNext == second || secondNext == first)
                {
                    continue;
                }

                if (SegmentsIntersect(vertices[first], vertices[firstNext], vertices[second], vertices[secondNext]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The first test catches segments whose endpoints fall on opposite sides of each other's line.
    /// Math.Sign returns 0 for a zero cross product, so an endpoint lying on the other line also
    /// passes when the signs differ. The fallback handles collinear or touching ends.
    /// </summary>
    private static bool SegmentsIntersect(PointD firstStart, PointD firstEnd, PointD secondStart, PointD secondEnd)
    {
        var firstSecondStart = Cross(firstStart, firstEnd, secondStart);
        var firstSecondEnd = Cross(firstStart, firstEnd, secondEnd);
        var secondFirstStart = Cross(secondStart, secondEnd, firstStart);
        var secondFirstEnd = Cross(secondStart, secondEnd, firstEnd);
        if (Math.Sign(firstSecondStart) != Math.Sign(firstSecondEnd) &&
            Math.Sign(secondFirstStart) != Math.Sign(secondFirstEnd))
        {
            return true;
        }

        return (firstSecondStart == 0 && PointOnSegment(secondStart, firstStart, firstEnd)) ||
            (firstSecondEnd == 0 && PointOnSegment(secondEnd, firstStart, firstEnd)) ||
            (secondFirstStart == 0 && PointOnSegment(firstStart, secondStart, secondEnd)) ||
            (secondFirstEnd == 0 && PointOnSegment(firstEnd, secondStart, secondEnd));
    }

    /// <summary>
    /// Twice the signed area of the triangle: positive or negative by side, and zero when the three
    /// points are collinear.
    /// </summary>
    private static double Cross(PointD start, PointD end, PointD point) =>
        (end.X - start.X) * (point.Y - start.Y) - (end.Y - start.Y) * (point.X - start.X);

    /// <summary>
    /// Collinear within 1e-10, and inside the segment's bounding box widened by the same tolerance.
    /// </summary>
    private static bool PointOnSegment(PointD point, PointD start, PointD end) =>
        Math.Abs(Cross(start, end, point)) <= 1e-10 &&
        point.X >= Math.Min(start.X, end.X) - 1e-10 &&
        point.X <= Math.Max(start.X, end.X) + 1e-10 &&
        point.Y >= Math.Min(start.Y, end.Y) - 1e-10 &&
        point.Y <= Math.Max(start.Y, end.Y) + 1e-10;

    /// <summary>
    /// Rejects NaN and infinities; the 0 and 1 bounds are inclusive.
    /// </summary>
    private static bool IsFiniteNormalized(PointD point) =>
        double.IsFinite(point.X) && double.IsFinite(point.Y) && point.X is >= 0 and <= 1 && point.Y is >= 0 and <= 1;
}
