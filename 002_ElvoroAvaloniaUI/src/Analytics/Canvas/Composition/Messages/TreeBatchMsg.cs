/*
 * Defines the immutable message records that carry a tree view's drawable content. A batch holds
 * node and edge specs, optional headers and layout overrides, and a separate message lists the ids
 * to highlight.
 */
using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Edges refer to nodes by Guid through FromId and ToId. Every field after ToColor is optional, so
/// a bare edge has no label, no route points, no badge and Forward style.
/// </summary>
public readonly record struct TreeEdgeSpec(
    Guid Id,
    Guid FromId,
    Guid ToId,
    RgbaColor FromColor,
    RgbaColor ToColor,
    string? Label = null,
    Rect? LabelWorldRect = null,
    double LabelAnchorX = 0,
    double LabelAnchorY = 0,
    IReadOnlyList<PointD>? RoutePoints = null,
    TreeOutcomeBadgeSpec? OutcomeBadge = null,
    TreeEdgeStyle Style = TreeEdgeStyle.Forward);

/// <summary>
/// A header is a text label placed at a world-space baseline point and drawn in one color.
/// </summary>
public readonly record struct TreeHeaderSpec(
    string Label,
    PointD WorldBaseline,
    RgbaColor Color);

/// <summary>
/// Tree view batch. Carries drawable nodes, edges, and horizontal layout parameters.
/// </summary>
public sealed record TreeBatchMsg(
    IReadOnlyList<TreeNodeSpec> Nodes,
    IReadOnlyList<TreeEdgeSpec> Edges,
    double LayerSpacing = 420,
    double NodeSpacing = 120,
    double PadX = 80,
    double PadY = 96,
    IReadOnlyList<PointD>? NodePositions = null,
    bool PreserveInputOrder = false,
    IReadOnlyList<TreeHeaderSpec>? Headers = null);

/// <summary>Lights up source segments that participated in the selected trace.</summary>
public sealed record TreeHighlightMsg(IReadOnlyList<ChartDatumKey> LitIds);
