/*
 * Converts a rooted focus graph plus per-focus and per-connection facts into renderer-ready
 * TimelineTreeData. Build indexes the facts by id and then takes one of two paths. The direct
 * path, used for every scope other than Decisions and DecisionChoices, keeps focuses that sit on
 * at least one edge and edges whose endpoints have facts, and flags cycle-closing edges found by a
 * depth-first search. The choice projection flattens FocusDecisionOutline in preorder and turns
 * decision options into nodes. It derives option-to-option relations through child decisions and
 * rejoins, then merges duplicate relations into one edge per endpoint pair, each with a Guid
 * hashed from its endpoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using Elvoro.VisualCore.Graph;

namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>
/// Adapts one rooted combined focus graph into the renderer's graph model.
/// </summary>
public static class TimelineTreeBuilder
{
    /// <summary>
    /// Two 16-byte Guids exactly fill one 32-byte SHA-256 input, which ChoiceProjectionEdgeId
    /// relies on when it slices its buffer.
    /// </summary>
    private const int GuidByteCount = 16;
    private const int Sha256ByteCount = 32;
    /// <summary>
    /// Serves as the label for blank reasons and as the value ProjectedReason filters out before
    /// joining the reasons it keeps.
    /// </summary>
    private const string UnspecifiedConnectorReason = "Continues";

    public static TimelineTreeData Build(
        RootedFocusGraph graph,
        IReadOnlyCollection<TimelineTreeFocusFacts> focusFacts,
        IReadOnlyCollection<TimelineTreeConnectionFacts> connectionFacts,
        TimelineTreeScope scope = TimelineTreeScope.AllThreads)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(focusFacts);
        ArgumentNullException.ThrowIfNull(connectionFacts);

        // ToDictionary throws ArgumentException on a repeated key, so each FocusId and each
        // ConnectionId must appear only once in the facts.
        var focusById = focusFacts.ToDictionary(focus => focus.FocusId);
        var connectionById = connectionFacts.ToDictionary(connection => connection.ConnectionId);
        if (scope == TimelineTreeScope.Decisions)
            return BuildDecisions(graph, focusById, connectionById);
        if (scope == TimelineTreeScope.DecisionChoices)
            return BuildDecisionChoices(graph, focusById, connectionById);

        // Cycle detection runs on the whole graph before any filtering, so which edge counts as
        // the loopback does not depend on which focuses have facts.
        var loopbackConnectionIds = LoopbackConnectionIds(graph);
        // A focus with no incident edge is dropped, so a graph holding only an isolated root
        // yields no nodes.
        var nodeIds = ConnectedFocusIds(graph.Edges);
        // Terminal status is judged against every authored edge, including edges later dropped for
        // missing facts, so a focus whose only outgoing edge is filtered out still renders as
        // non-terminal.
        var nonTerminalFocusIds = graph.Edges.Select(edge => edge.FromId).ToHashSet();

        var nodes = graph.Nodes
            .Where(node => nodeIds.Contains(node.Id) && focusById.ContainsKey(node.Id))
            .Select(node =>
            {
                var focus = focusById[node.Id];
                return new TimelineTreeNode(
                    node.Id,
                    focus.Concept,
                    focus.ColorHex,
                    NormalizeOutcomes(focus.Outcomes),
                    focus.IsChoice,
                    IsTerminal: !nonTerminalFocusIds.Contains(node.Id));
            })
            .ToImmutableArray();

        // An edge survives only if both endpoints are connected and have focus facts; its label
        // and outcomes come from the connection facts keyed by its ConnectionId.
        var edges = graph.Edges
            .Where(edge => nodeIds.Contains(edge.FromId) && nodeIds.Contains(edge.ToId)
                && focusById.ContainsKey(edge.FromId) && focusById.ContainsKey(edge.ToId))
            .Select(edge => new TimelineTreeEdge(
                edge.ConnectionId,
                edge.FromId,
                edge.ToId,
                NormalizeReason(connectionById.GetValueOrDefault(edge.ConnectionId)!.Reason),
                NormalizeOutcomes(connectionById.GetValueOrDefault(edge.ConnectionId)!.Outcomes),
                loopbackConnectionIds.Contains(edge.ConnectionId)))
            .ToImmutableArray();

        return new TimelineTreeData(
            nodes,
            edges,
            AlignTerminalNodes: false,
            NodePresentation: TimelineTreeNodePresentation.FocusCard,
            ShowEdgeLabels: true);
    }

    /// <summary>
    /// Depth-first search with three marks: absent (read as 0) means unvisited, 1 means on the
    /// current recursion path, and 2 means finished. An edge into a node marked 1 closes a cycle,
    /// so its ConnectionId is recorded. Sorting the edges and the nodes makes the result repeatable
    /// for the same graph. For example, with root A and edges A→B and B→A, the search visits A and
    /// then B, finds A still marked 1, and flags only B→A. Recursion depth grows with the longest
    /// path.
    /// </summary>
    private static HashSet<Guid> LoopbackConnectionIds(RootedFocusGraph graph)
    {
        var edgesBySource = graph.Edges
            .GroupBy(edge => edge.FromId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(edge => edge.ConnectionId).ThenBy(edge => edge.ToId).ToArray());
        var state = new Dictionary<Guid, byte>(graph.Nodes.Length);
        var loopbacks = new HashSet<Guid>();

        // The root is searched first so back edges are judged from the root's point of view. The
        // later loop covers nodes the root cannot reach.
        if (graph.RootFocusId is { } rootId && graph.Nodes.Any(node => node.Id == rootId))
            Visit(rootId);

        foreach (var node in graph.Nodes.OrderBy(node => node.Id))
        {
            if (!state.ContainsKey(node.Id))
                Visit(node.Id);
        }

        return loopbacks;

        void Visit(Guid nodeId)
        {
            state[nodeId] = 1;
            if (edgesBySource.TryGetValue(nodeId, out var edges))
            {
                foreach (var edge in edges)
                {
                    var targetState = state.GetValueOrDefault(edge.ToId);
                    if (targetState == 1)
                        loopbacks.Add(edge.ConnectionId);
                    else if (targetState == 0)
                        Visit(edge.ToId);
                }
            }
            state[nodeId] = 2;
        }
    }

    /// <summary>
    /// Enumerating a default ImmutableArray throws, so facts that left Outcomes unset are mapped to
    /// an empty array.
    /// </summary>
    private static ImmutableArray<TimelineTreeOutcome> NormalizeOutcomes(
        ImmutableArray<TimelineTreeOutcome> outcomes) =>
        outcomes.IsDefault ? ImmutableArray<TimelineTreeOutcome>.Empty : outcomes;

    private static HashSet<Guid> ConnectedFocusIds(ImmutableArray<FocusGraphEdge> connections)
    {
        var ids = new HashSet<Guid>();
        foreach (var connection in connections)
        {
            ids.Add(connection.FromId);
            ids.Add(connection.ToId);
        }
        return ids;
    }

    private static TimelineTreeData BuildDecisions(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, TimelineTreeFocusFacts> focusById,
        IReadOnlyDictionary<Guid, TimelineTreeConnectionFacts> connectionById) =>
        BuildChoiceProjection(graph, focusById, connectionById, includeOutcomes: true);

    private static TimelineTreeData BuildDecisionChoices(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, TimelineTreeFocusFacts> focusById,
        IReadOnlyDictionary<Guid, TimelineTreeConnectionFacts> connectionById) =>
        BuildChoiceProjection(graph, focusById, connectionById, includeOutcomes: false);

    /// <summary>Flattens a decision outline in preorder, each node before its children.</summary>
    internal static IEnumerable<FocusDecisionNode> FlattenFocusDecisionPreorder(
        IEnumerable<FocusDecisionNode> roots)
    {
        foreach (var root in roots)
        {
            yield return root;
            foreach (var descendant in FlattenFocusDecisionPreorder(root.Children))
                yield return descendant;
        }
    }

    /// <summary>
    /// Renders decision options rather than focuses. Relations are collected first and kept only
    /// when both ends become rendered nodes.
    /// </summary>
    private static TimelineTreeData BuildChoiceProjection(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, TimelineTreeFocusFacts> focusById,
        IReadOnlyDictionary<Guid, TimelineTreeConnectionFacts> connectionById,
        bool includeOutcomes)
    {
        var decisions = FlattenFocusDecisionPreorder(FocusDecisionOutline.Build(graph)).ToArray();
        // An empty outline returns FocusCard presentation with unaligned terminals, unlike the
        // ConnectorChip result built below.
        if (decisions.Length == 0)
            return new TimelineTreeData(
                ImmutableArray<TimelineTreeNode>.Empty,
                ImmutableArray<TimelineTreeEdge>.Empty,
                AlignTerminalNodes: false,
                NodePresentation: TimelineTreeNodePresentation.FocusCard,
                ShowEdgeLabels: true);

        // When parallel edges join the same pair, only the first one supplies the reason and
        // outcomes.
        var authoredEdgeByEndpoints = graph.Edges
            .GroupBy(edge => (edge.FromId, edge.ToId))
            .ToDictionary(group => group.Key, group => group.First());
        var visibleOptionIds = decisions
            .SelectMany(decision => decision.Options)
            .Select(option => option.Id)
            .Where(focusById.ContainsKey)
            .ToHashSet();
        var projected = new List<(Guid FromId, Guid ToId, string Reason, bool MergesContinuations)>();
        // ToDictionary throws if two decisions share a SourceFocusId.
        var decisionBySourceId = decisions.ToDictionary(decision => decision.SourceFocusId);
        var targetsBySourceId = graph.Edges.GroupBy(edge => edge.FromId)
            .ToDictionary(group => group.Key, group => group.Select(edge => edge.ToId));
        // Memoizes Reachable per (start, target) pair because several rejoins can ask the same
        // question.
        var reachabilityByPair = new Dictionary<(Guid Start, Guid Target), bool>();

        foreach (var decision in decisions)
        {
            foreach (var child in decision.Children)
            {
                // A child unlocked by a specific focus links only from that focus. Otherwise every
                // option of the parent decision links to every option of the child. For example,
                // parent options P1 and P2 with child options C1 and C2 give four relations.
                var alternativeIds = child.UnlockedByFocusId is { } unlockedId
                    ? [unlockedId]
                    : decision.Options.Select(option => option.Id);
                foreach (var alternativeId in alternativeIds)
                {
                    foreach (var option in child.Options)
                    {
                        // This skips an alternative that is itself the child's option, which would
                        // otherwise become a self-loop.
                        if (alternativeId == option.Id) continue;
                        projected.Add((alternativeId, option.Id,
                            ProjectedReason(alternativeId, child.SourceFocusId, option.Id), false));
                    }
                }
            }

            foreach (var rejoin in decision.Rejoins)
            {
                // A rejoin that targets a decision outside the outline contributes nothing.
                if (!decisionBySourceId.TryGetValue(rejoin.RejoinsSourceFocusId, out var rejoined)) continue;
                // The relation is flagged as merging when this decision's source can be reached
                // from the rejoined decision's source along authored edges.
                var mergesContinuations = Reachable(rejoined.SourceFocusId, decision.SourceFocusId);
                foreach (var option in rejoined.Options)
                {
                    if (rejoin.FromOptionFocusId == option.Id) continue;
                    projected.Add((rejoin.FromOptionFocusId, option.Id,
                        ProjectedReason(rejoin.FromOptionFocusId, rejoined.SourceFocusId, option.Id), mergesContinuations));
                }
            }
        }

        // DistinctBy keeps the first preorder occurrence of an option, so the earliest decision
        // listing it supplies the source used to find its incoming edge.
        var nodes = decisions
            .SelectMany(decision => decision.Options.Select(option => (decision.SourceFocusId, option)))
            .Where(item => visibleOptionIds.Contains(item.option.Id))
            .DistinctBy(item => item.option.Id)
            .Select(item =>
            {
                var focus = focusById[item.option.Id];
                var authoredIncoming = authoredEdgeByEndpoints.TryGetValue((item.SourceFocusId, item.option.Id), out var authoredEdge);
                // In a rooted graph every option must have an authored edge from its decision's
                // source. An unrooted graph falls back to the focus concept with no outcomes.
                if (!authoredIncoming && graph.RootFocusId is not null)
                    throw new InvalidOperationException("A rooted decision option must have an authored incoming edge.");
                var incomingAuthored = authoredIncoming
                    ? connectionById.GetValueOrDefault(authoredEdge!.ConnectionId)!
                    : default(TimelineTreeConnectionFacts)!;
                // Choice options are labelled by the reason on their incoming edge ("Continues"
                // when none is authored), and non-choice options get a fixed "Character route" label.
                var concept = authoredIncoming
                    ? item.option.IsChoice ? NormalizeReason(incomingAuthored.Reason) : "Character route"
                    : focus.Concept;
                return new TimelineTreeNode(
                    item.option.Id,
                    concept,
                    focus.ColorHex,
                    includeOutcomes && authoredIncoming
                        ? NormalizeOutcomes(incomingAuthored.Outcomes)
                        : ImmutableArray<TimelineTreeOutcome>.Empty,
                    IsChoice: true,
                    IsTerminal: false);
            })
            .ToImmutableArray();
        var renderedNodeIds = nodes.Select(node => node.Id).ToHashSet();
        var edges = projected
            .Where(relation => renderedNodeIds.Contains(relation.FromId) && renderedNodeIds.Contains(relation.ToId))
            .GroupBy(relation => (relation.FromId, relation.ToId))
            .Select(group =>
            {
                var connectionId = ChoiceProjectionEdgeId(group.Key.FromId, group.Key.ToId);
                var reason = string.Join(" · ", group.Select(relation => relation.Reason).Distinct(StringComparer.Ordinal));
                var mergesContinuations = group.Any(relation => relation.MergesContinuations);
                return new TimelineTreeEdge(connectionId, group.Key.FromId, group.Key.ToId, reason 
                    , ImmutableArray<TimelineTreeOutcome>.Empty, mergesContinuations);
            })
            .ToImmutableArray();
        // Terminal status is recomputed from projected edges, since every node was built with
        // IsTerminal false.
        var nonTerminalIds = edges.Select(edge => edge.From).ToHashSet();
        return new TimelineTreeData(
            nodes.Select(node => node with { IsTerminal = !nonTerminalIds.Contains(node.Id) }).ToImmutableArray(),
            edges,
            AlignTerminalNodes: true,
            NodePresentation: TimelineTreeNodePresentation.ConnectorChip,
            ShowEdgeLabels: false);

        // Labels a two-leg path by the authored reasons of both legs, dropping "Continues" and
        // duplicates. For example, legs "Betrays" and "Continues" give "Betrays", and "A" and "B"
        // give "A · B". When both legs are unspecified or missing, the label is "Continues".
        string ProjectedReason(Guid fromId, Guid throughId, Guid toId)
        {
            var reasons = new[]
            {
                AuthoredReason(fromId, throughId),
                AuthoredReason(throughId, toId)
            }.Where(reason => reason != UnspecifiedConnectorReason).Distinct(StringComparer.Ordinal).ToArray();
            return reasons.Length == 0 ? UnspecifiedConnectorReason : string.Join(" · ", reasons);
        }

        // A pair with no authored edge reads as unspecified, so ProjectedReason then drops it.
        string AuthoredReason(Guid fromId, Guid toId) =>
            authoredEdgeByEndpoints.TryGetValue((fromId, toId), out var edge)
                ? NormalizeReason(connectionById.GetValueOrDefault(edge.ConnectionId)!.Reason)
                : UnspecifiedConnectorReason;

        // Breadth-first search over authored edges that stops as soon as the target appears among
        // a node's successors. A node is reachable from itself without any edge. Every answer is
        // stored in reachabilityByPair.
        bool Reachable(Guid startId, Guid targetId)
        {
            if (reachabilityByPair.TryGetValue((startId, targetId), out var cached)) return cached;
            if (startId == targetId) return reachabilityByPair[(startId, targetId)] = true;
            var visited = new HashSet<Guid> { startId };
            var queue = new Queue<Guid>();
            queue.Enqueue(startId);
            while (queue.TryDequeue(out var nodeId))
            {
                foreach (var nextId in targetsBySourceId.GetValueOrDefault(nodeId, Array.Empty<Guid>()))
                {
                    if (nextId == targetId) return reachabilityByPair[(startId, targetId)] = true;
                    if (visited.Add(nextId)) queue.Enqueue(nextId);
                }
            }
            return reachabilityByPair[(startId, targetId)] = false;
        }
    }

    /// <summary>
    /// Trims surrounding whitespace; null, empty and whitespace-only reasons all become
    /// "Continues".
    /// </summary>
    private static string NormalizeReason(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? UnspecifiedConnectorReason : reason.Trim();

    /// <summary>
    /// Writes the from Guid and then the to Guid into one buffer, hashes it with SHA-256, and takes
    /// the first 16 hash bytes as the id. The same pair always yields the same id, and swapping the
    /// endpoints yields a different one.
    /// </summary>
    private static Guid ChoiceProjectionEdgeId(Guid from, Guid to)
    {
        Span<byte> bytes = stackalloc byte[Sha256ByteCount];
        from.TryWriteBytes(bytes[..GuidByteCount]);
        to.TryWriteBytes(bytes[GuidByteCount..]);
        Span<byte> hash = stackalloc byte[Sha256ByteCount];
        SHA256.HashData(bytes, hash);
        return new Guid(hash[..GuidByteCount]);
    }
}
