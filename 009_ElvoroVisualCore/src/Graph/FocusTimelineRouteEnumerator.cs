/*
 * Builds timeline routes from a focus graph, where each route is the set of included focus IDs
 * plus its sorted selected choice IDs. A rooted graph must pass RootedFocusGraphValidator and is
 * then walked depth-first from the root, with edge targets ordered by Start and then Id. A
 * decision fork splits into one branch per target and records that target as a choice. Any other
 * node visits all of its targets in turn, multiplying their branches. A selection is kept only if
 * every included node leads to a leaf ending at TimelineEnd. Graphs without a root fall back to a
 * Cartesian product of choice groups keyed by ForkSourceId.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Resolves the graph's small authored route model. Non-decision focus nodes are
/// character nodes. Their direct targets define the legal choices: one target is
/// direct play, two or more targets are braided braid-follow-through segments, or
/// two or more targets including a choice are exclusive decisions. The actual route is the single
/// branch named by the caller's compact decision history.
/// </summary>
public static class FocusTimelineRouteEnumerator
{
    public const string CharacterRouteLabel = "Character route";

    /// <summary>The graph's default limit for the number of representable character-route candidates.</summary>
    public const int DefaultMaxRoutes = 5_000;

    /// <summary>
    /// Enumerates terminal character routes when explicitly requested by diagnostics or scale validation.
    /// A character-route result means every visited character has a legal timeline end; unsupported decision
    /// coordinates and impossible decoy branches must not enter this result model.
    /// </summary>
    public static IReadOnlyList<FocusTimelineRoute> Enumerate(RootedFocusGraph graph) =>
        Enumerate(graph, DefaultMaxRoutes);

    /// <summary>
    /// Enumerates candidate terminal routes up to the supplied safety limit. This exposes every
    /// caller-requested active timeline path; explicit validation helpers below can still distinguish
    /// which paths pass global root-to-timeline-end reachability validation.
    /// </summary>
    public static IReadOnlyList<FocusTimelineRoute> Enumerate(RootedFocusGraph graph, int maxRoutes) =>
        EnumerateStream(graph)
            .Take(maxRoutes)
            .ToList();

    /// <summary>
    /// Lazily emits resolvable terminal character routes in character-route order. GUI runtime uses this
    /// compact route/history model; diagnostics and scale validation use the same meaning through
    /// representable candidate limits.
    /// </summary>
    public static IEnumerable<FocusTimelineRoute> EnumerateStream(RootedFocusGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        // A non-null RootFocusId selects the rooted walk. A null one selects the legacy product,
        // which ignores edges entirely.
        return graph.RootFocusId switch
        {
            { } rootFocusId => EnumerateRootedStream(graph, rootFocusId),
            _ => EnumerateLegacyStream(graph),
        };
    }

    /// <summary>
    /// Streams only routes that contain every requested choice. On the rooted path, IDs that are
    /// not graph nodes are dropped first. On the legacy path they are not dropped, so an unknown ID
    /// leaves the stream empty.
    /// </summary>
    public static IEnumerable<FocusTimelineRoute> EnumerateCompatibleStream(
        RootedFocusGraph graph,
        IReadOnlyCollection<Guid> selectedChoiceFocusIds)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(selectedChoiceFocusIds);

        return graph.RootFocusId switch
        {
            { } rootFocusId => EnumerateCompatibleRootedStream(graph, rootFocusId, selectedChoiceFocusIds),
            _ => EnumerateLegacyStream(graph).Where(route => selectedChoiceFocusIds.All(route.SelectedChoiceFocusIds.Contains)),
        };
    }

    /// <summary>
    /// Resolves the route represented by the caller's compact player history: character
    /// nodes with exactly one target advance directly, braided braid-follow-through segments enter
    /// each sibling in graph order from the same parent, and literal decision
    /// forks require one requested direct choice. Legacy graphs retain historical behavior.
    /// </summary>
    public static FocusTimelineRoute? Resolve(
        RootedFocusGraph graph,
        IReadOnlyCollection<Guid> selectedChoiceFocusIds) =>
        FindRoute(graph, selectedChoiceFocusIds, int.MaxValue).Route;

    /// <summary>
    /// Searches rooted graphs lazily in legal option order. The search explores a choice only when
    /// that decision is requested or remains available, so a decoy subtree is not materialized before
    /// the requested route succeeds. The candidate cap is a clear failure path for unsupported
    /// production graphs; legacy graphs keep their previous single-route interpretation.
    /// </summary>
    public static FocusRouteSearchResult FindRoute(
        RootedFocusGraph graph,
        IReadOnlyCollection<Guid> selectedChoiceFocusIds,
        int maxCandidates)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(selectedChoiceFocusIds);
        // maxCandidates must be at least 1; zero or a negative value throws before any expansion
        // happens.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCandidates);

        // The legacy path always produces a route, because every legacy group has at least one
        // option. Its flag is always false.
        return graph.RootFocusId switch
        {
            { } rootFocusId => FindRooted(graph, rootFocusId, selectedChoiceFocusIds, maxCandidates),
            _ => new(ResolveLegacy(graph, selectedChoiceFocusIds), false),
        };
    }

    private static FocusRouteSearchResult FindRooted(
        RootedFocusGraph graph,
        Guid rootFocusId,
        IReadOnlyCollection<Guid> requestedChoices,
        int maxCandidates)
    {
        // An invalid graph returns the same null, false pair as a search that found nothing, so
        // callers cannot tell the two cases apart.
        if (!RootedFocusGraphValidator.Validate(graph).IsValid)
        {
            return new(null, false);
        }

        // ToDictionary throws if two nodes share an ID.
        var nodeById = graph.Nodes.ToDictionary(node => node.Id);
        var targetIdsBySource = BuildTargetIdsBySource(graph);
        // Requested IDs that are not graph nodes are discarded here. They therefore neither narrow
        // any fork nor block a match in the All check below.
        var requested = requestedChoices.Where(nodeById.ContainsKey).ToHashSet();
        var candidateCount = 0;

        // In the lazy expansion, each decision fork explores only its first requested target when
        // one exists, and all targets otherwise. Unrequested forks can therefore still produce
        // several candidates.
        foreach (var selection in ExpandFocusLazy(
            rootFocusId,
            new TimelineSelection(new HashSet<Guid>(), new HashSet<Guid>()),
            nodeById,
            targetIdsBySource,
            requestedChoices: requested,
            recordChoice: false))
        {
            // Every yielded selection counts, including ones that later fail the checks. For
            // example, with maxCandidates 3 the fourth candidate returns null with the flag set,
            // even if that candidate would have matched.
            candidateCount++;
            if (candidateCount > maxCandidates)
            {
                return new(null, true);
            }

            // A requested choice may lie downstream of an earlier requested choice,
            // so check every requested ID against the route.
            if (requested.All(selection.SelectedChoiceFocusIds.Contains) &&
                SelectionReachesTimelineEnd(selection, graph, nodeById))
            {
                // The first candidate to pass both checks wins, in the order set by TargetsOf at
                // each fork.
                return new(ToRoute(selection), false);
            }
        }

        return new(null, false);
    }

    private static FocusTimelineRoute ResolveLegacy(
        RootedFocusGraph graph,
        IReadOnlyCollection<Guid> requestedChoices)
    {
        // For each legacy group, the first option in node order that was requested is picked;
        // otherwise option 0 is picked. With options [A, B], requesting B picks B, and requesting
        // nothing picks A.
        var requested = requestedChoices.ToHashSet();
        var selections = GetLegacyForkGroups(graph)
            .Select(group => group.Options
                .Where(choice => requested.Contains(choice.Id))
                .Take(1)
                .ToList() is { Count: > 0 } selectedOptions
                ? selectedOptions[0]
                : group.Options[0])
            .ToArray();

        // Every non-choice node is included whether or not it is reachable, plus exactly one
        // choice per group.
        return new(
            IncludedFocusIds: graph.Nodes
                .Where(node => !node.IsChoice)
                .Select(node => node.Id)
                .Concat(selections.Select(choice => choice.Id))
                .Distinct()
                .ToImmutableArray(),
            SelectedChoiceFocusIds: selections
                .Select(choice => choice.Id)
                .OrderBy(id => id)
                .ToImmutableArray());
    }

    private static IEnumerable<FocusTimelineRoute> EnumerateCompatibleRootedStream(
        RootedFocusGraph graph,
        Guid rootFocusId,
        IReadOnlyCollection<Guid> requestedChoices)
    {
        if (!RootedFocusGraphValidator.Validate(graph).IsValid)
        {
            yield break;
        }

        var nodeById = graph.Nodes.ToDictionary(node => node.Id);
        var targetIdsBySource = BuildTargetIdsBySource(graph);
        // Unlike FindRooted, there is no candidate cap here, and matches are not de-duplicated by
        // SelectionKey.
        var required = requestedChoices.Where(nodeById.ContainsKey).ToHashSet();
        foreach (var selection in ExpandFocusLazy(
            rootFocusId,
            new TimelineSelection(new HashSet<Guid>(), new HashSet<Guid>()),
            nodeById,
            targetIdsBySource,
            requestedChoices: required,
            recordChoice: false))
        {
            if (required.All(selection.SelectedChoiceFocusIds.Contains) &&
                SelectionReachesTimelineEnd(selection, graph, nodeById))
            {
                yield return ToRoute(selection);
            }
        }
    }

    private static IEnumerable<FocusTimelineRoute> EnumerateRootedStream(
        RootedFocusGraph graph,
        Guid rootFocusId)
    {
        if (!RootedFocusGraphValidator.Validate(graph).IsValid)
        {
            yield break;
        }

        // Unlike the requested-choice searches, this uses ExpandFocusStream, so every target of
        // every decision fork is explored.
        var nodeById = graph.Nodes.ToDictionary(node => node.Id);
        var targetIdsBySource = BuildTargetIdsBySource(graph);
        var seenKeys = new HashSet<string>();
        foreach (var selection in ExpandFocusStream(
            rootFocusId,
            new TimelineSelection(new HashSet<Guid>(), new HashSet<Guid>()),
            nodeById,
            targetIdsBySource,
            recordChoice: false))
        {
            if (!SelectionReachesTimelineEnd(selection, graph, nodeById))
            {
                continue;
            }

            // Only the first selection for each distinct choice set is emitted. A later selection
            // with the same choices but a different included set is dropped.
            if (seenKeys.Add(SelectionKey(selection)))
            {
                yield return ToRoute(selection);
            }
        }
    }

    /// <summary>
    /// Decision forks are outgoing groups of two or more targets containing at least one choice target. A character
    /// node's braid-follow-through branches are traversed by ExpandFocusStream without global terminal filtering.
    /// </summary>
    public static IReadOnlyList<FocusForkGroup> GetForkGroups(RootedFocusGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        return graph.RootFocusId is not null
            ? GetRootedForkGroups(graph)
            : GetLegacyForkGroups(graph);
    }

    /// <summary>
    /// Sources are ordered by Start, and ties fall back to their position in graph.Nodes. Each
    /// target belongs to the first fork that claims it, so a target shared by two forks appears
    /// only under the earlier source. A fork whose targets were all claimed already produces no
    /// group. Options can include non-choice targets, because a fork needs only one choice among
    /// its targets.
    /// </summary>
    private static IReadOnlyList<FocusForkGroup> GetRootedForkGroups(RootedFocusGraph graph)
    {
        var nodeById = graph.Nodes.ToDictionary(node => node.Id);
        var targetIdsBySource = BuildTargetIdsBySource(graph);
        var authoredOrderById = new Dictionary<Guid, int>(graph.Nodes.Length);
        for (var i = 0; i < graph.Nodes.Length; i++)
        {
            authoredOrderById[graph.Nodes[i].Id] = i;
        }

        // Edge sources that are not graph nodes are skipped.
        var groupedSources = targetIdsBySource.Keys
            .Where(nodeById.ContainsKey)
            .OrderBy(sourceId => nodeById[sourceId].Start)
            .ThenBy(sourceId => authoredOrderById[sourceId])
            .ToList();
        var groups = new List<FocusForkGroup>();
        var claimedOptionIds = new HashSet<Guid>();

        foreach (var sourceId in groupedSources)
        {
            var targets = TargetsOf(sourceId, nodeById, targetIdsBySource);
            if (!IsDecisionFork(targets))
            {
                continue;
            }

            var options = targets.Where(target => !claimedOptionIds.Contains(target.Id)).ToList();
            if (options.Count == 0)
            {
                continue;
            }

            foreach (var option in options)
            {
                claimedOptionIds.Add(option.Id);
            }

            groups.Add(new(sourceId, options));
        }

        return groups;
    }

    private static IReadOnlyList<FocusForkGroup> GetLegacyForkGroups(RootedFocusGraph graph)
    {
        // GroupBy keeps the order in which each ForkSourceId first appears among the nodes, and
        // keeps node order inside each group, so no group is ever empty.
        return graph.Nodes
            .Where(node => node.IsChoice)
            .GroupBy(choice => choice.ForkSourceId)
            .Select(group => new FocusForkGroup(group.Key, group.ToList()))
            .ToList();
    }

    /// <summary>A choice-target fork is a graph fork whose edges lead to choices.</summary>
    public static bool IsDecisionFork(IReadOnlyList<FocusGraphNode> targets) =>
        targets.Count >= 2 && targets.Any(target => target.IsChoice);

    /// <summary>
    /// A source with no edges yields an empty list. Edge targets missing from nodeById are dropped,
    /// and sorting by Start and then Id fixes the visiting order regardless of edge order.
    /// </summary>
    private static IReadOnlyList<FocusGraphNode> TargetsOf(
        Guid focusId,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById,
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> targetIdsBySource) =>
        targetIdsBySource.GetValueOrDefault(focusId, [])
            .Where(nodeById.ContainsKey)
            .Select(targetId => nodeById[targetId])
            .OrderBy(target => target.Start)
            .ThenBy(target => target.Id)
            .ToList();

    private static IEnumerable<FocusTimelineRoute> EnumerateLegacyStream(RootedFocusGraph graph)
    {
        var forkGroups = GetLegacyForkGroups(graph)
            .Select(group => group.Options)
            .ToList();
        // Legacy one-root-zero-choice graphs continue to enumerate one composite storyline.
        var characterIds = graph.Nodes
            .Where(node => !node.IsChoice)
            .Select(node => node.Id)
            .ToList();

        // Groups of sizes 2 and 3 give 6 routes, with the first group's option changing slowest.
        foreach (var selections in CartesianStream(forkGroups, 0, []))
        {
            yield return new(
                IncludedFocusIds: characterIds
                    .Concat(selections.Select(choice => choice.Id))
                    .Distinct()
                    .ToImmutableArray(),
                SelectedChoiceFocusIds: selections
                    .Select(choice => choice.Id)
                    .OrderBy(id => id)
                    .ToImmutableArray());
        }
    }

    /// <summary>
    /// Each level copies the prefix into a new collection, so every yielded list is independent of
    /// its siblings. A group with no options would make the whole product empty.
    /// </summary>
    private static IEnumerable<IReadOnlyList<FocusGraphNode>> CartesianStream(
        IReadOnlyList<IReadOnlyList<FocusGraphNode>> groups,
        int groupIndex,
        IReadOnlyList<FocusGraphNode> prefix)
    {
        if (groupIndex >= groups.Count)
        {
            yield return prefix;
            yield break;
        }

        foreach (var choice in groups[groupIndex])
        {
            foreach (var rest in CartesianStream(groups, groupIndex + 1, [.. prefix, choice]))
            {
                yield return rest;
            }
        }
    }

    private static IEnumerable<TimelineSelection> ExpandFocusStream(
        Guid focusId,
        TimelineSelection selection,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById,
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> targetIdsBySource,
        bool recordChoice)
    {
        // An ID with no node is treated as a leaf, and the incoming selection is passed through
        // unchanged.
        if (!nodeById.TryGetValue(focusId, out _))
        {
            yield return selection;
            yield break;
        }

        // The sets are copied so that sibling branches never share or mutate one another's state.
        var includedIds = new HashSet<Guid>(selection.IncludedFocusIds);
        var selectedChoiceIds = new HashSet<Guid>(selection.SelectedChoiceFocusIds);
        // The flag is true only when this node was entered as a decision-fork target, so only fork
        // targets become selected choices.
        if (recordChoice)
        {
            selectedChoiceIds.Add(focusId);
        }

        // A node that is already included ends the branch. This stops cycles and rejoining paths
        // from recursing forever, while a choice recorded just above is still kept.
        if (!includedIds.Add(focusId))
        {
            yield return new TimelineSelection(includedIds, selectedChoiceIds);
            yield break;
        }

        var current = new TimelineSelection(includedIds, selectedChoiceIds);
        var targets = TargetsOf(focusId, nodeById, targetIdsBySource);
        if (IsDecisionFork(targets))
        {
            foreach (var selectedTarget in targets)
            {
                // Each fork target is expanded from the same pre-fork state, and all branches of
                // one target are emitted before the next target's.
                foreach (var downstream in ExpandFocusStream(
                    selectedTarget.Id,
                    current,
                    nodeById,
                    targetIdsBySource,
                    recordChoice: true))
                {
                    yield return downstream;
                }
            }
            yield break;
        }

        // A character node's direct string is direct play. Authored braid-follow-through
        // is the same immutable outgoing-edge mechanism with at least two targets: the reader
        // deterministically enters the first target, then any remaining target in order.
        foreach (var branch in ExpandBraidedChainStream(targets, 0, current, nodeById, targetIdsBySource))
        {
            yield return branch;
        }
    }

    /// <summary>
    /// Expands the targets in sequence, continuing each result of target index with target index +
    /// 1. If the first target yields 2 selections and the second yields 3, this emits 6. With no
    /// targets left, the state reached so far is returned as a leaf.
    /// </summary>
    private static IEnumerable<TimelineSelection> ExpandBraidedChainStream(
        IReadOnlyList<FocusGraphNode> characterTargets,
        int index,
        TimelineSelection selection,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById,
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> targetIdsBySource)
    {
        if (index >= characterTargets.Count)
        {
            yield return selection;
            yield break;
        }

        // Nodes included by earlier targets stay included. A later target reached again is
        // therefore cut off at the already-included check.
        foreach (var afterChoice in ExpandFocusStream(characterTargets[index].Id, selection, nodeById, targetIdsBySource, recordChoice: false))
        {
            foreach (var afterRest in ExpandBraidedChainStream(
                characterTargets,
                index + 1,
                afterChoice,
                nodeById,
                targetIdsBySource))
            {
                yield return afterRest;
            }
        }
    }

    private static IEnumerable<TimelineSelection> ExpandFocusLazy(
        Guid focusId,
        TimelineSelection selection,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById,
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> targetIdsBySource,
        IReadOnlySet<Guid> requestedChoices,
        bool recordChoice)
    {
        if (!nodeById.TryGetValue(focusId, out _))
        {
            yield return selection;
            yield break;
        }

        var includedIds = new HashSet<Guid>(selection.IncludedFocusIds);
        var selectedChoiceIds = new HashSet<Guid>(selection.SelectedChoiceFocusIds);
        if (recordChoice)
        {
            selectedChoiceIds.Add(focusId);
        }

        if (!includedIds.Add(focusId))
        {
            yield return new TimelineSelection(includedIds, selectedChoiceIds);
            yield break;
        }

        // The seed holds the current state. Non-fork targets wrap it in SelectMany layers, which
        // run only when the result is enumerated.
        IEnumerable<TimelineSelection> branches = new[]
        {
            new TimelineSelection(includedIds, selectedChoiceIds),
        };

        var targets = TargetsOf(focusId, nodeById, targetIdsBySource);
        if (!IsDecisionFork(targets))
        {
            foreach (var braidedTarget in targets)
            {
                // Since C# 5, each foreach iteration gets its own braidedTarget variable, so every
                // deferred SelectMany layer expands its own target rather than the last one.
                branches = branches.SelectMany(state => ExpandFocusLazy(
                    braidedTarget.Id,
                    state,
                    nodeById,
                    targetIdsBySource,
                    requestedChoices,
                    recordChoice: false));
            }

            foreach (var branch in branches)
            {
                yield return branch;
            }

            yield break;
        }

        // Take(1) means that if several targets of one fork are requested, only the first one in
        // TargetsOf order is followed.
        var explicitlyRequested = targets
            .Where(target => requestedChoices.Contains(target.Id))
            .Take(1)
            .ToList();
        var candidates = explicitlyRequested.Count == 0 ? targets : explicitlyRequested;

        // When a fork is reached, branches still holds only the seed state, so this outer loop
        // runs once.
        foreach (var state in branches)
        {
            foreach (var candidate in candidates)
            {
                foreach (var downstream in ExpandFocusLazy(
                    candidate.Id,
                    state,
                    nodeById,
                    targetIdsBySource,
                    requestedChoices,
                    recordChoice: true))
                {
                    yield return downstream;
                }
            }
        }
    }

    /// <summary>
    /// Checks that every included node can reach a terminal leaf using only edges between included
    /// nodes. A leaf is a node with no such outgoing edge, and it is terminal only if its End
    /// equals TimelineEnd. For example, with A→B and A→C where B ends at TimelineEnd but C ends
    /// earlier, C is not valid, so the result is false. An empty included set passes vacuously.
    /// </summary>
    private static bool SelectionReachesTimelineEnd(
        TimelineSelection selection,
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodeById)
    {
        var includedIds = selection.IncludedFocusIds;
        var outgoingTargets = graph.Edges
            .Where(edge => includedIds.Contains(edge.FromId) && includedIds.Contains(edge.ToId))
            .GroupBy(edge => edge.FromId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(edge => edge.ToId).Distinct().ToList());
        // Every included ID gets an entry, and only edges whose endpoints are both included are
        // kept. The indexer below is therefore always given a key that exists.
        var incomingSources = includedIds.ToDictionary(id => id, _ => new List<Guid>());
        var terminalIds = new List<Guid>();

        foreach (var focusId in includedIds)
        {
            var node = nodeById[focusId];
            var targets = outgoingTargets.GetValueOrDefault(focusId, []);
            if (targets.Count == 0)
            {
                if (node.End == graph.TimelineEnd)
                {
                    terminalIds.Add(focusId);
                }
                continue;
            }

            foreach (var targetId in targets)
            {
                incomingSources[targetId].Add(focusId);
            }
        }

        var valid = new HashSet<Guid>();
        var queue = new Queue<Guid>(terminalIds);
        // This is a backward breadth-first search along reversed edges, starting from the terminal
        // leaves.
        while (queue.Count > 0)
        {
            var focusId = queue.Dequeue();
            // Skipping IDs that were already marked lets cycles terminate.
            if (!valid.Add(focusId))
            {
                continue;
            }

            foreach (var sourceId in incomingSources[focusId])
            {
                queue.Enqueue(sourceId);
            }
        }

        return includedIds.All(valid.Contains);
    }

    /// <summary>
    /// Duplicate edges between the same pair collapse to one target, and the remaining targets keep
    /// their first-appearance edge order.
    /// </summary>
    private static IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> BuildTargetIdsBySource(RootedFocusGraph graph) =>
        graph.Edges
            .GroupBy(edge => edge.FromId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<Guid>)group.Select(edge => edge.ToId).Distinct().ToList());

    /// <summary>
    /// IncludedFocusIds keeps the set's enumeration order and is not sorted, while the selected
    /// choice IDs are sorted.
    /// </summary>
    private static FocusTimelineRoute ToRoute(TimelineSelection selection) =>
        new(selection.IncludedFocusIds.ToImmutableArray(), selection.SelectedChoiceFocusIds.OrderBy(id => id).ToImmutableArray());

    /// <summary>
    /// Sorting first makes two selections with the same choices produce the same key, whatever
    /// order the choices were added in.
    /// </summary>
    private static string SelectionKey(TimelineSelection selection) =>
        string.Join("|", selection.SelectedChoiceFocusIds.OrderBy(id => id));

    /// <summary>
    /// Expansion methods build each new selection from fresh copies of these sets rather than
    /// adding to an existing one.
    /// </summary>
    private sealed record TimelineSelection(
        IReadOnlySet<Guid> IncludedFocusIds,
        IReadOnlySet<Guid> SelectedChoiceFocusIds);

}
