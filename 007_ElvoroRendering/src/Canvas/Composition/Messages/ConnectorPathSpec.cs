/*
 * Immutable record bundling one connector's route geometry: reason-card bounds, source and target
 * segments, port point and entry kind.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record ConnectorPathSpec(
    Rect ReasonCardWorld,
    IReadOnlyList<ConnectorPathSegmentSpec> SourceSegments,
    IReadOnlyList<ConnectorPathSegmentSpec> TargetSegments,
    PointD Port,
    WorkspaceConnectorTargetEntry EntryKind);
