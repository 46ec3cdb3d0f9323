/*
 * Immutable model of a rooted focus graph. Nodes carry an id and a start and length span, and may
 * be marked as a choice with a fork source. Edges link node ids, with an optional connection id
 * and merge offset. A snapshot record holds the root id, timeline end, nodes and edges.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Graph;

public readonly record struct FocusGraphNode(
    Guid Id, int Start, int Length, bool IsChoice = false, Guid ForkSourceId = default)
{
    /// <summary>
    /// Summed as long so a span near int.MaxValue cannot wrap: Start 2,147,483,000 with Length
    /// 1,000 gives 2,147,484,000.
    /// </summary>
    public long End => Start + (long)Length;
}

public readonly record struct FocusGraphEdge(Guid FromId, Guid ToId, Guid ConnectionId = default, int MergeOffset = 0);

public sealed record RootedFocusGraph
{
    public RootedFocusGraph(Guid? rootFocusId, int timelineEnd, IEnumerable<FocusGraphNode> nodes, IEnumerable<FocusGraphEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);

        RootFocusId = rootFocusId;
        TimelineEnd = timelineEnd;
        // The inputs are copied here, so later changes to the caller's collections do not reach
        // the graph.
        Nodes = nodes.ToArray().ToImmutableArray();
        Edges = edges.ToArray().ToImmutableArray();
    }

    public Guid? RootFocusId { get; }
    public int TimelineEnd { get; }
    public ImmutableArray<FocusGraphNode> Nodes { get; }
    public ImmutableArray<FocusGraphEdge> Edges { get; }
}
