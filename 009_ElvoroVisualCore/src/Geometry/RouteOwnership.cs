/*
 * Classifies obstacle owners for one route: the connector itself passes through, while its source
 * and target block.
 */
using System;

namespace Elvoro.VisualCore.Geometry;

public readonly record struct RouteOwnership(Guid ConnectorId, Guid SourceId, Guid TargetId)
{
    /// <summary>
    /// Empty ids make both checks false for every owner.
    /// </summary>
    public static RouteOwnership EveryObstacle => default;
    public bool PassesThrough(Guid ownerId) => ownerId != Guid.Empty && ownerId == ConnectorId;
    public bool MustNotCross(Guid ownerId) => ownerId != Guid.Empty && (ownerId == SourceId || ownerId == TargetId);
}
