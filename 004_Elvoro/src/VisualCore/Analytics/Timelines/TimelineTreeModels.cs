/*
 * Immutable records describe a timeline tree: edges link node ids with a reason and optional
 * outcomes, alongside nodes and display flags.
 */
using System;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>
/// Omitted Outcomes is a default ImmutableArray, not an empty one, so check IsDefault before
/// enumerating it.
/// </summary>
public readonly record struct TimelineTreeEdge(
    Guid Id,
    Guid From,
    Guid To,
    string Reason,
    ImmutableArray<TimelineTreeOutcome> Outcomes = default,
    bool IsLoopback = false);

public sealed record TimelineTreeData(
    ImmutableArray<TimelineTreeNode> Nodes,
    ImmutableArray<TimelineTreeEdge> Edges,
    bool AlignTerminalNodes = false,
    TimelineTreeNodePresentation NodePresentation = TimelineTreeNodePresentation.FocusCard,
    bool ShowEdgeLabels = true);
