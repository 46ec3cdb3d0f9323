/*
 * Declares immutable record structs that carry one connector's routing input, the computed route
 * (polyline, port, source elbow X, shelf entry X), and pitch and inset spacing options with a
 * default.
 */
using System;
using System.Collections.Generic;

namespace Elvoro.VisualCore.Geometry;

public readonly record struct RouteConnectorInput(Guid ConnectorId, Guid SourceId, WorkspaceConnectorAnchor SourceAnchor, Rect ReasonCard, Guid TargetId, Rect TargetBounds, int MergeX, WorkspaceConnectorTargetEntry EntryKind);
public readonly record struct WorkspaceRoute(Guid ConnectorId, IReadOnlyList<PointD> Polyline, PointD Port, WorkspaceConnectorTargetEntry EntryKind, double SourceElbowX, double ShelfEntryX);
public readonly record struct ShelfPackingOptions(int Pitch, int BandInset)
{
    public static ShelfPackingOptions Default => new(24, 12);
}
