/*
 * Pairs an obstacle rectangle with the owner id that RouteOwnership checks.
 */
using System;

namespace Elvoro.VisualCore.Geometry;

public readonly record struct WorkspaceRouteObstacle(Rect Bounds, Guid OwnerId);
