/*
 * Immutable per-connector message pairing endpoint ids and colors with its path geometry and its
 * place among sibling connectors.
 */
using SkiaSharp;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct ConnectorSpec(
    Guid ConnectionId,
    Guid FromId,
    Guid ToId,
    int TargetWorldX,
    int Index,
    int Count,
    RgbaColor FromColor,
    RgbaColor ToColor,
    string? Reason,
    ConnectorPathSpec Path,
    int TargetIndex = 0,
    int TargetCount = 1,
    int RouteIndex = 0,
    int RouteCount = 1,
    WorkspaceConnectorTargetEntry TargetEntry = WorkspaceConnectorTargetEntry.Top,
    double TargetPortHalfSpan = 14.0);
