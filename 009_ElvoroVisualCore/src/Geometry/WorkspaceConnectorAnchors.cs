namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// A connector endpoint together with the cardinal direction in which it
/// leaves its node.
/// </summary>
public readonly record struct WorkspaceConnectorAnchor(
    PointD Point,
    ConnectorEndpointDirection OutwardDirection);

/// <summary>
/// Source-to-target endpoint anchors. The source is always a right-hand port
/// on the Focus bounds. The target chooses between the `Up` top port and the
/// `Left` entry port — pinned explicitly by the requested entry, or by the
/// Auto geometric tie-break.
/// </summary>
public static class WorkspaceConnectorAnchors
{
    /// <summary>
    /// The source port sits 24 pixels below the top of the Focus bounds, shifted by portOffset, on
    /// the right edge.
    /// </summary>
    public static WorkspaceConnectorAnchor Source(Rect focusBounds, double portOffset = 0)
        => new(
            new PointD(
                focusBounds.Right,
                focusBounds.Top + 24 + portOffset),
            ConnectorEndpointDirection.Right);

    /// <summary>
    /// Port offset for a target: the side port offset for a resolved `Left` entry,
    /// the top port offset for `Up`.
    /// </summary>
    public static double TargetPortOffset(
        Rect focusBounds,
        double targetX,
        int index,
        int count,
        WorkspaceConnectorTargetEntry targetEntry = WorkspaceConnectorTargetEntry.Auto,
        double topHalfSpan = WorkspaceGeometry.ConnectorPortMaximumOffset)
        => ResolvedLeftEntry(focusBounds, targetX, targetEntry)
            ? WorkspaceGeometry.ConnectorLeftPortOffset(index, count)
            : WorkspaceGeometry.ConnectorTopPortOffset(index, count, topHalfSpan);

    /// <summary>
    /// Resolves the target anchor. An explicit <paramref name="targetEntry"/>
    /// pins the port; <see cref="WorkspaceConnectorTargetEntry.Auto"/> uses
    /// the geometric tie-break (left when the target begins at or left of the
    /// Focus edge).
    /// </summary>
    public static WorkspaceConnectorAnchor Target(
        Rect focusBounds,
        double targetX,
        double sidePortOffset = 0,
        WorkspaceConnectorTargetEntry targetEntry = WorkspaceConnectorTargetEntry.Auto)
        => ResolvedLeftEntry(focusBounds, targetX, targetEntry)
            ? new WorkspaceConnectorAnchor(
                new PointD(
                    focusBounds.Left,
                    focusBounds.Top + 24 + sidePortOffset),
                ConnectorEndpointDirection.Left)
            : new WorkspaceConnectorAnchor(
                new PointD(targetX + sidePortOffset, focusBounds.Top),
                ConnectorEndpointDirection.Up);

    /// <summary>
    /// An explicit Left entry always wins; Auto picks left only when targetX is at or left of the
    /// Focus left edge, and an Up entry never picks left.
    /// </summary>
    private static bool ResolvedLeftEntry(
        Rect focusBounds,
        double targetX,
        WorkspaceConnectorTargetEntry targetEntry)
        => targetEntry == WorkspaceConnectorTargetEntry.Left ||
           (targetEntry == WorkspaceConnectorTargetEntry.Auto && targetX <= focusBounds.Left);
}
