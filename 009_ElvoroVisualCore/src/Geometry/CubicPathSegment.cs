namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// A cubic Bezier segment between <see cref="Start"/> and <see cref="End"/>.
/// </summary>
public readonly record struct CubicPathSegment(
    PointD Start,
    PointD Control1,
    PointD Control2,
    PointD End);
