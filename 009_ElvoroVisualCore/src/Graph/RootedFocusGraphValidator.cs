/*
 * Checks a rooted focus graph and collects every problem it finds into one result instead of
 * stopping at the first. Validate indexes nodes by id and builds forward and backward adjacency
 * lists from edges whose two ends both exist and differ. It then checks node geometry, the root,
 * reachability from the root, and whether each node can lead to a terminal that ends at the
 * timeline end. The later checks share these adjacency dictionaries, so connection indexing has to
 * run before them.
 */
namespace Elvoro.VisualCore.Graph;

public static class RootedFocusGraphValidator
{
    public static FocusGraphValidationResult Validate(RootedFocusGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var issues = new List<FocusGraphValidationIssue>();
        // When two nodes share an id, the first one stays in the index and each later one is only
        // reported, so every later check sees only the first node.
        var nodeById = IndexNodes(graph, issues);
        // Both dictionaries are pre-seeded with a list for every indexed id, so later lookups by a
        // known node id never miss, even for nodes with no edges.
        var outgoingByFocusId = nodeById.Keys.ToDictionary(
            focusId => focusId,
            _ => new List<Guid>());
        var incomingByFocusId = nodeById.Keys.ToDictionary(
            focusId => focusId,
            _ => new List<Guid>());

        IndexValidConnections(graph, nodeById, outgoingByFocusId, incomingByFocusId, issues);
        ValidateFocusGeometry(graph, nodeById.Values, issues);

        FocusGraphNode? root = ResolveRoot(graph, nodeById, issues);
        // Root-dependent checks run only when a root resolves, but ending completeness below runs
        // in every case.
        if (root is { } rootNode)
        {
            if (rootNode.IsChoice)
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.ChoiceRoot, rootNode.Id));

            ValidateRootStart(rootNode, nodeById.Values, issues);
            ValidateReachabilityFromRoot(rootNode.Id, nodeById.Keys, outgoingByFocusId, issues);
        }

        ValidateEndingCompleteness(graph.TimelineEnd, nodeById.Values, outgoingByFocusId, incomingByFocusId, issues);

        return new FocusGraphValidationResult(issues);
    }

    private static Dictionary<Guid, FocusGraphNode> IndexNodes(
        RootedFocusGraph graph,
        ICollection<FocusGraphValidationIssue> issues)
    {
        var nodeById = new Dictionary<Guid, FocusGraphNode>(graph.Nodes.Length);
        foreach (FocusGraphNode node in graph.Nodes)
        {
            if (!nodeById.TryAdd(node.Id, node))
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.DuplicateFocusId, node.Id));
        }

        return nodeById;
    }

    private static void IndexValidConnections(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById,
        IReadOnlyDictionary<Guid, List<Guid>> outgoingByFocusId,
        IReadOnlyDictionary<Guid, List<Guid>> incomingByFocusId,
        ICollection<FocusGraphValidationIssue> issues)
    {
        foreach (FocusGraphEdge edge in graph.Edges)
        {
            bool fromExists = nodeById.ContainsKey(edge.FromId);
            bool toExists = nodeById.ContainsKey(edge.ToId);

            if (!fromExists)
            {
                issues.Add(new FocusGraphValidationIssue(
                    FocusGraphIssueCode.UnknownConnectionSource,
                    FromId: edge.FromId,
                    ToId: edge.ToId));
            }

            if (!toExists)
            {
                issues.Add(new FocusGraphValidationIssue(
                    FocusGraphIssueCode.UnknownConnectionTarget,
                    FromId: edge.FromId,
                    ToId: edge.ToId));
            }

            // A self connection is reported with its single id in all three positions of the
            // issue.
            if (edge.FromId == edge.ToId)
            {
                issues.Add(new FocusGraphValidationIssue(
                    FocusGraphIssueCode.SelfConnection,
                    edge.FromId,
                    edge.FromId,
                    edge.ToId));
            }

            // The merge offset must lie in [0, Length) of the target. For example, a target of
            // length 4 accepts offsets 0 to 3, and offset 4 is reported. The check needs toExists
            // because the indexer would throw on an unknown id.
            if (toExists && (edge.MergeOffset < 0 || edge.MergeOffset >= nodeById[edge.ToId].Length))
            {
                issues.Add(new FocusGraphValidationIssue(
                    FocusGraphIssueCode.MergePointOutsideTargetFocus,
                    FromId: edge.FromId,
                    ToId: edge.ToId));
            }

            // Faulty edges are reported above but never indexed, so the adjacency lists only ever
            // name known nodes and the traversals and lookups stay within the seeded keys.
            if (!fromExists || !toExists || edge.FromId == edge.ToId)
                continue;

            outgoingByFocusId[edge.FromId].Add(edge.ToId);
            incomingByFocusId[edge.ToId].Add(edge.FromId);
        }
    }

    private static void ValidateFocusGeometry(
        RootedFocusGraph graph,
        IEnumerable<FocusGraphNode> nodes,
        ICollection<FocusGraphValidationIssue> issues)
    {
        foreach (FocusGraphNode node in nodes)
        {
            // Length and End are checked independently, so one node can raise both issues.
            if (node.Length <= 0)
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.InvalidFocusLength, node.Id));

            if (node.End > graph.TimelineEnd)
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.FocusEndsAfterTimelineEnd, node.Id));
        }
    }

    private static FocusGraphNode? ResolveRoot(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById,
        ICollection<FocusGraphValidationIssue> issues)
    {
        // An empty graph raises no MissingRoot, but any root id it names counts as unknown.
        if (graph.Nodes.IsEmpty)
        {
            if (graph.RootFocusId is { } emptyRootId)
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.UnknownRoot, emptyRootId));

            return null;
        }

        if (graph.RootFocusId is not { } rootFocusId)
        {
            issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.MissingRoot));
            return null;
        }

        if (nodeById.TryGetValue(rootFocusId, out FocusGraphNode rootNode))
            return rootNode;

        issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.UnknownRoot, rootFocusId));
        return null;
    }

    private static void ValidateRootStart(
        FocusGraphNode root,
        IEnumerable<FocusGraphNode> nodes,
        ICollection<FocusGraphValidationIssue> issues)
    {
        foreach (FocusGraphNode node in nodes)
        {
            // The comparison is strict, so nodes that start at the same point as the root,
            // including the root itself, are not flagged.
            if (node.Start < root.Start)
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.FocusStartsBeforeRoot, node.Id));
        }
    }

    private static void ValidateReachabilityFromRoot(
        Guid rootFocusId,
        IEnumerable<Guid> focusIds,
        IReadOnlyDictionary<Guid, List<Guid>> outgoingByFocusId,
        ICollection<FocusGraphValidationIssue> issues)
    {
        // The traversal follows outgoing lists from the root, and any indexed node outside the
        // result is reported.
        HashSet<Guid> reachable = GraphReachability.ReachableFrom([rootFocusId], outgoingByFocusId);
        foreach (Guid focusId in focusIds)
        {
            if (!reachable.Contains(focusId))
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.FocusNotReachableFromRoot, focusId));
        }
    }

    private static void ValidateEndingCompleteness(
        int timelineEnd,
        IEnumerable<FocusGraphNode> nodes,
        IReadOnlyDictionary<Guid, List<Guid>> outgoingByFocusId,
        IReadOnlyDictionary<Guid, List<Guid>> incomingByFocusId,
        ICollection<FocusGraphValidationIssue> issues)
    {
        // The nodes are copied into a list because they are walked twice.
        var nodeList = nodes.ToList();
        var validTerminalIds = new List<Guid>();

        foreach (FocusGraphNode node in nodeList)
        {
            // A terminal is a node with no indexed outgoing edge, so a node whose only edges were
            // dropped as invalid still counts as terminal.
            if (outgoingByFocusId[node.Id].Count != 0)
                continue;

            // A terminal has to end exactly at timelineEnd. With a timeline end of 100, a terminal
            // ending at 90 is reported and is not used as a seed for the backward walk.
            if (node.End == timelineEnd)
                validTerminalIds.Add(node.Id);
            else
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.TerminalDoesNotEndAtTimelineEnd, node.Id));
        }

        // Walking the incoming lists backward from the valid terminals finds every node that has a
        // forward path to one of them, and any other node is reported.
        HashSet<Guid> reachable = GraphReachability.ReachableFrom(validTerminalIds, incomingByFocusId);
        foreach (FocusGraphNode node in nodeList)
        {
            if (!reachable.Contains(node.Id))
                issues.Add(new FocusGraphValidationIssue(FocusGraphIssueCode.FocusCannotReachValidTerminal, node.Id));
        }
    }
}
