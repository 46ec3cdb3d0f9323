namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Structures the fork groups of a rooted focus graph as an explicit decision outline: the decisions
/// themselves, which branch choices lie downstream of each decision, and where a choice's path comes
/// back together with another decision.
/// </summary>
public static class FocusDecisionOutline
{
    /// <summary>
    /// Builds the decision tree of <paramref name="graph"/>. Decisions are returned root-most first; a
    /// decision nested under a choice appears beneath that choice. A graph with no fork returns an
    /// empty outline.
    /// </summary>
    public static IReadOnlyList<FocusDecisionNode> Build(RootedFocusGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        var groups = FocusTimelineRouteEnumerator.GetForkGroups(graph);
        if (groups.Count == 0)
        {
            return [];
        }

        var nodeById = graph.Nodes.ToDictionary(node => node.Id);
        var targetIdsBySource = graph.Edges
            .GroupBy(edge => edge.FromId)
            .ToDictionary(group => group.Key, group => group.Select(edge => edge.ToId).Distinct().ToList());

        var depthBySourceId = MeasureDepths(graph, targetIdsBySource);
        // Keying by option id lets Attribute and RejoinTarget look up a choice's downstream set
        // without recomputing a traversal per query.
        var reachByOptionId = groups
            .SelectMany(group => group.Options.Select(option => (OptionId: option.Id, group.SourceFocusId)))
            .GroupBy(pair => pair.OptionId)
            .ToDictionary(
                pair => pair.Key,
                pair => Reach(pair.Key, targetIdsBySource, stopAtId: pair.First().SourceFocusId));
        var decisionSourceIds = groups.Select(group => group.SourceFocusId).ToHashSet();

        // Attribution needs depths and reach sets for every group first, since each group checks
        // every other group as a possible parent.
        var attributions = groups.Select(group => Attribute(group, groups, depthBySourceId, reachByOptionId)).ToList();

        var childIndicesByParentIndex = new Dictionary<int, List<int>>();
        var rootIndices = new List<int>();
        for (var groupIndex = 0; groupIndex < attributions.Count; groupIndex++)
        {
            if (attributions[groupIndex].ParentIndex is { } parentIndex)
            {
                // TryAdd creates the child list only on a parent's first child, so later children
                // append to the same list.
                childIndicesByParentIndex.TryAdd(parentIndex, []);
                childIndicesByParentIndex[parentIndex].Add(groupIndex);
            }
            else
            {
                rootIndices.Add(groupIndex);
            }
        }

        var context = new OutlineContext(
            groups,
            attributions,
            childIndicesByParentIndex,
            reachByOptionId,
            decisionSourceIds,
            depthBySourceId);

        // Roots are ordered by depth, then by the source node's Start, with a missing source node
        // counting as 0.
        return rootIndices
            .OrderBy(index => depthBySourceId.GetValueOrDefault(groups[index].SourceFocusId, int.MaxValue))
            .ThenBy(index => nodeById.TryGetValue(groups[index].SourceFocusId, out var source) ? source.Start : 0)
            .Select(index => BuildNode(index, context))
            .ToList();
    }

    /// <summary>
    /// Finds the decision a fork group belongs under: a shallower decision that offers the group's
    /// source as one of its choices, otherwise the deepest shallower decision with a choice that reaches
    /// the group. The unlocking choice is recorded only when exactly one choice of that decision leads
    /// to the group.
    /// </summary>
    private static DecisionAttribution Attribute(
        FocusForkGroup group,
        IReadOnlyList<FocusForkGroup> groups,
        IReadOnlyDictionary<Guid, int> depthBySourceId,
        IReadOnlyDictionary<Guid, HashSet<Guid>> reachByOptionId)
    {
        var depth = depthBySourceId.GetValueOrDefault(group.SourceFocusId, int.MaxValue);

        // A shallower decision that offers this group's source as one of its choices.
        for (var candidateIndex = 0; candidateIndex < groups.Count; candidateIndex++)
        {
            // Equal-depth candidates are skipped, so a decision offered as a choice by a sibling
            // at its own depth stays unattributed by this rule.
            if (groups[candidateIndex].SourceFocusId == group.SourceFocusId
                || depthBySourceId.GetValueOrDefault(groups[candidateIndex].SourceFocusId, int.MaxValue) >= depth)
            {
                continue;
            }

            if (groups[candidateIndex].Options.Any(option => option.Id == group.SourceFocusId))
            {
                return new DecisionAttribution(candidateIndex, UnlockedByFocusId: group.SourceFocusId);
            }
        }

        // Otherwise, the deepest shallower decision with a choice that reaches this group.
        int? parentIndex = null;
        var bestDepth = -1;
        for (var candidateIndex = 0; candidateIndex < groups.Count; candidateIndex++)
        {
            var candidate = groups[candidateIndex];
            if (candidate.SourceFocusId == group.SourceFocusId)
            {
                continue;
            }

            var candidateDepth = depthBySourceId.GetValueOrDefault(candidate.SourceFocusId, int.MaxValue);
            // Both sides of this check rely on depth: candidates at the same depth or deeper are
            // never parents, which rules out cycles in the parent links, and among equal-depth
            // candidates the first in list order wins.
            if (candidateDepth >= depth || candidateDepth <= bestDepth)
            {
                continue;
            }

            if (candidate.Options.Any(option => reachByOptionId[option.Id].Contains(group.SourceFocusId)))
            {
                parentIndex = candidateIndex;
                bestDepth = candidateDepth;
            }
        }

        if (parentIndex is not { } attributedParentIndex)
        {
            // Default gives a null parent, so the group becomes a root decision.
            return default;
        }

        var through = groups[attributedParentIndex].Options
            .Where(option => reachByOptionId[option.Id].Contains(group.SourceFocusId))
            .ToList();
        return new DecisionAttribution(
            attributedParentIndex,
            UnlockedByFocusId: through.Count == 1 ? through[0].Id : null);
    }

    private static FocusDecisionNode BuildNode(int index, OutlineContext context)
    {
        var group = context.Groups[index];
        var optionOrder = group.Options
            .Select((option, position) => (option.Id, position))
            .ToDictionary(pair => pair.Id, pair => pair.position);

        var children = context.ChildIndicesByParentIndex.GetValueOrDefault(index, [])
            .OrderBy(childIndex => context.Attributions[childIndex].UnlockedByFocusId is { } optionId
                ? optionOrder.GetValueOrDefault(optionId, int.MaxValue)
                : -1)
            .ThenBy(childIndex => context.DepthBySourceId.GetValueOrDefault(
                context.Groups[childIndex].SourceFocusId,
                int.MaxValue))
            .Select(childIndex => BuildNode(childIndex, context))
            .ToList();

        // A choice that decides nothing carries its own rejoin; a choice that opens a decision carries
        // its rejoin on that decision instead.
        var legsWithChildren = children.Where(child => child.UnlockedByFocusId is not null)
            .Select(child => child.UnlockedByFocusId!.Value)
            .ToHashSet();
        // A rejoin pointing at a decision already nested here as a child would repeat that child,
        // so such rejoins are dropped.
        var childSourceIds = children.Select(child => child.SourceFocusId).ToHashSet();
        var rejoins = group.Options
            .Where(option => !legsWithChildren.Contains(option.Id))
            .Select(option => (option.Id, Target: RejoinTarget(option.Id, context)))
            .Where(pair => pair.Target is { } target && !childSourceIds.Contains(target))
            .Select(pair => new FocusDecisionRejoin(pair.Id, pair.Target!.Value))
            .ToList();

        return new FocusDecisionNode(
            group.SourceFocusId,
            group.Options,
            context.Attributions[index].UnlockedByFocusId,
            children,
            rejoins);
    }

    /// <summary>
    /// The shallowest decision a choice reaches, ties broken by id; <c>null</c> when the choice reaches
    /// no decision.
    /// </summary>
    private static Guid? RejoinTarget(Guid optionId, OutlineContext context)
    {
        var continuations = context.ReachByOptionId[optionId]
            .Where(context.DecisionSourceIds.Contains)
            .ToList();

        // Ordering by depth then by id makes the target deterministic when several decisions sit
        // at the same depth; decisions without a depth sort last.
        return continuations.Count == 0
            ? null
            : continuations.OrderBy(sourceId => context.DepthBySourceId.GetValueOrDefault(sourceId, int.MaxValue))
                .ThenBy(sourceId => sourceId)
                .First();
    }

    private static Dictionary<Guid, int> MeasureDepths(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, List<Guid>> targetIdsBySource)
    {
        var depths = new Dictionary<Guid, int>();
        // A graph without a root yields no depths, so every decision compares as int.MaxValue,
        // none is shallower than another, and all become roots.
        if (graph.RootFocusId is not { } rootId)
        {
            return depths;
        }

        depths[rootId] = 0;
        var queue = new Queue<Guid>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var sourceId = queue.Dequeue();
            var childDepth = depths[sourceId] + 1;
            foreach (var targetId in targetIdsBySource.GetValueOrDefault(sourceId, []))
            {
                // Breadth-first order with TryAdd keeps the first, shortest depth for each node;
                // nodes unreachable from the root get no entry and are later treated as
                // int.MaxValue.
                if (depths.TryAdd(targetId, childDepth))
                {
                    queue.Enqueue(targetId);
                }
            }
        }

        return depths;
    }

    private static HashSet<Guid> Reach(
        Guid startId,
        IReadOnlyDictionary<Guid, List<Guid>> targetIdsBySource,
        Guid stopAtId)
    {
        var reached = new HashSet<Guid> { startId };
        var queue = new Queue<Guid>();
        queue.Enqueue(startId);
        while (queue.Count > 0)
        {
            foreach (var targetId in targetIdsBySource.GetValueOrDefault(queue.Dequeue(), []))
            {
                // The stop node is recorded as reached but not expanded, so a choice's reach
                // includes its own decision when a path loops back, yet never runs past it into
                // that decision's other choices.
                if (reached.Add(targetId) && targetId != stopAtId)
                {
                    queue.Enqueue(targetId);
                }
            }
        }

        return reached;
    }

    private readonly record struct DecisionAttribution(int? ParentIndex, Guid? UnlockedByFocusId);

    private sealed record OutlineContext(
        IReadOnlyList<FocusForkGroup> Groups,
        IReadOnlyList<DecisionAttribution> Attributions,
        IReadOnlyDictionary<int, List<int>> ChildIndicesByParentIndex,
        IReadOnlyDictionary<Guid, HashSet<Guid>> ReachByOptionId,
        IReadOnlySet<Guid> DecisionSourceIds,
        IReadOnlyDictionary<Guid, int> DepthBySourceId);
}
