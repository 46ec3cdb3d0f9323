namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// What a reserved route column is for; each connector holds at most one column per role.
/// </summary>
public enum RouteColumnRole
{
    /// <summary>The vertical between the source port row and the reason card's midline.</summary>
    SourceElbow,
    /// <summary>The column a route runs down from its shelf to the target port.</summary>
    Lane,
    /// <summary>The vertical right of the reason card, from its midline to the shelf.</summary>
    ReturnVertical
}
