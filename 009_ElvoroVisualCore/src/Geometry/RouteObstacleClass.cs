namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Obstacle classes as flags, so a query can observe one class or several at once.
/// </summary>
[Flags]
public enum RouteObstacleClass
{
    /// <summary>A connector's own reason card.</summary>
    ReasonCard = 1,
    /// <summary>Workspace items (foci, scenes) that routes must keep clear of.</summary>
    Workspace = 2,
    All = ReasonCard | Workspace
}
