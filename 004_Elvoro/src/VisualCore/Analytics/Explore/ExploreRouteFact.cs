using Elvoro.VisualCore.Graph;

namespace Elvoro.VisualCore.Analytics.Explore;

/// <summary>
/// One resolved story route for Explore's ending comparisons: the saved route it stands for
/// (Guid.Empty and a generated name when none), the focus route itself, and the route's scenes in
/// the ambient scene order.
/// </summary>
public sealed record ExploreRouteFact(
    Guid RouteId,
    string Name,
    FocusTimelineRoute Route,
    IReadOnlyList<Guid> OrderedSceneIds);
