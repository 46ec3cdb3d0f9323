/*
 * Lists the three outlines a map region can take: circle, square or polygon.
 */
namespace Elvoro.VisualCore.Map;

public enum MapRegionShapeKind
{
    Circle,
    Square,
    Polygon,
}
