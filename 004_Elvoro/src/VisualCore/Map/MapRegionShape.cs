/*
 * Describes a map object's footprint as a circle, square or polygon, with a factory for each kind
 * that sets Size and Vertices.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Map;

/// <summary>
/// Authorable geometry for a Map Object footprint.
/// </summary>
public sealed record MapRegionShape(MapRegionShapeKind Kind, double Size, ImmutableArray<PointD> Vertices)
{
    public static MapRegionShape Circle(double radius) => new(MapRegionShapeKind.Circle, radius, ImmutableArray<PointD>.Empty);
    public static MapRegionShape Square(double halfExtent) => new(MapRegionShapeKind.Square, halfExtent, ImmutableArray<PointD>.Empty);
    public static MapRegionShape Polygon(IEnumerable<PointD> vertices)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        // Polygons carry a Size of zero, and the vertices are copied into a new immutable array,
        // so later changes to the source sequence do not reach the shape.
        return new MapRegionShape(MapRegionShapeKind.Polygon, 0, [.. vertices]);
    }
}
