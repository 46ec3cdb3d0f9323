/*
 * Scans a rooted focus graph for choice-path problems and returns them as review findings.
 * Calculate first indexes focus, connection and node facts by id. It then adds per-edge findings
 * for connectors with no reason and for sources whose only outgoing edge leads to a choice. For
 * each decision fork it reports a non-choice option that lets the story skip the choice, finds the
 * nearest node where all options meet again, and uses breadth-first searches for two checks: a
 * route from the root to that node that avoids the fork, and choice branches that add no unique
 * scene and no consequence.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

public static class ChoicePathWarningCalculator
{
    /// <summary>
    /// Result of CollectBranch: the foci a choice reaches before the rejoin, starting with the
    /// option itself, and the consequences summed over the distinct edges walked, including the
    /// edges from the fork source into the option.
    /// </summary>
    private readonly record struct BranchFacts(IReadOnlySet<Guid> NodeIds, int ConsequenceCount);

    public static ImmutableArray<ReviewFinding> Calculate(
        RootedFocusGraph graph,
        IReadOnlyCollection<ChoicePathFocusFacts> focusFacts,
        IReadOnlyCollection<ChoicePathConnectionFacts> connectionFacts)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(focusFacts);
        ArgumentNullException.ThrowIfNull(connectionFacts);

        // ToDictionary throws ArgumentException when two entries share an id, so each focus,
        // connection and graph node must appear once in its input.
        var focusById = focusFacts.ToDictionary(focus => focus.FocusId);
        var connectionById = connectionFacts.ToDictionary(connection => connection.ConnectionId);
        var nodesById = graph.Nodes.ToDictionary(node => node.Id);
        var findings = ImmutableArray.CreateBuilder<ReviewFinding>();
        // Edge-level findings are added first, so they come before every fork finding in the
        // returned array.
        AddConnectorsWithoutReason(graph, focusById, connectionById, findings);
        AddForcedChoicePaths(graph, focusById, findings);

        foreach (var group in FocusTimelineRouteEnumerator.GetForkGroups(graph))
        {
            // Groups that IsDecisionFork rejects get no bypass, rejoin or empty-path check at all.
            if (!FocusTimelineRouteEnumerator.IsDecisionFork(group.Options))
                continue;

            var choices = group.Options.Where(option => option.IsChoice).ToArray();
            // Only the first non-choice option is reported, so a fork with several pacing options
            // still yields one ChoiceBypass finding from this step.
            var pacing = group.Options.FirstOrDefault(option => !option.IsChoice);
            if (pacing != default
                && focusById.TryGetValue(group.SourceFocusId, out var scenePath)
                && focusById.TryGetValue(pacing.Id, out var pacingPath))
            {
                findings.Add(new ReviewFinding(
                    ReviewFindingKind.ChoiceBypass,
                    $"«{DisplayConcept(scenePath.Concept)}»: the story can continue through «{DisplayConcept(pacingPath.Concept)}» without choosing a Choice branch.",
                    Target: new ReviewFindingTarget(
                        PaneTarget.Path,
                        DivergenceFocusId: group.SourceFocusId,
                        GraphFocusIds: [group.SourceFocusId, .. group.Options.Select(option => option.Id)],
                        GraphScope: TimelineTreeScope.AllThreads)));
            }

            // Rejoin and empty-branch analysis compare choices with each other, so they need at
            // least two.
            if (choices.Length < 2)
                continue;

            // If no node is reachable from every option, the branches have no common end and the
            // fork is skipped.
            var rejoinId = FindRejoin(group, graph, nodesById);
            if (rejoinId is null)
                continue;

            // Choices without focus facts are dropped here, so they get no EmptyChoicePath finding
            // and add no scenes to the comparison for the others.
            var branches = choices
                .Where(option => focusById.ContainsKey(option.Id))
                .Select(option => (option, Facts: CollectBranch(group.SourceFocusId, option.Id, rejoinId.Value, graph, connectionById)))
                .ToArray();

            var rootId = graph.RootFocusId;
            // A route from the root to the rejoin that never enters the fork source means the
            // split can be bypassed. When the source is the root or there is no root, no search
            // runs and the path stays empty.
            var sourcePath = rootId is { } root && root != group.SourceFocusId
                ? FindPath(root, rejoinId.Value, group.SourceFocusId, graph)
                : ImmutableArray<Guid>.Empty;

            if (sourcePath.Length > 0
                && focusById.TryGetValue(group.SourceFocusId, out var sceneFacts)
                && focusById.TryGetValue(rejoinId.Value, out var rejoinFacts))
            {
                findings.Add(new ReviewFinding(
                    ReviewFindingKind.ChoiceBypass,
                    $"«{DisplayConcept(sceneFacts.Concept)}»: the story can reach «{DisplayConcept(rejoinFacts.Concept)}» without passing through this split.",
                    Target: new ReviewFindingTarget(
                        PaneTarget.Path,
                        DivergenceFocusId: group.SourceFocusId,
                        GraphFocusIds: BypassFrameFocusIds(
                            group.SourceFocusId,
                            rejoinId.Value,
                            sourcePath,
                            branches,
                            graph),
                        GraphScope: TimelineTreeScope.AllThreads)));
            }

            foreach (var (option, branch) in branches)
            {
                // Scenes of all other branches. Foci without facts, or with a default SceneIds
                // array, add none.
                var otherBranchScenes = branches
                    .Where(other => other.option.Id != option.Id)
                    .SelectMany(other => other.Facts.NodeIds)
                    .SelectMany(focusId => !focusById.TryGetValue(focusId, out var otherFocus) || otherFocus.SceneIds.IsDefault
                        ? ImmutableArray<Guid>.Empty
                        : otherFocus.SceneIds)
                    .ToHashSet();
                // A branch is empty when each scene it touches also appears in another branch and
                // its edges carry zero consequences. Example: branches A {1,2} and B {2,3} each
                // have a unique scene, but a third branch C {2} with no consequences is reported.
                if (branch.NodeIds
                    .SelectMany(focusId => !focusById.TryGetValue(focusId, out var branchFocus) || branchFocus.SceneIds.IsDefault
                        ? ImmutableArray<Guid>.Empty
                        : branchFocus.SceneIds)
                    .ToHashSet()
                    .Count(sceneId => !otherBranchScenes.Contains(sceneId)) == 0
                    && branch.ConsequenceCount == 0
                    && focusById.TryGetValue(group.SourceFocusId, out var decisionFocus)
                    && focusById.TryGetValue(option.Id, out var optionFocus))
                {
                    findings.Add(new ReviewFinding(
                        ReviewFindingKind.EmptyChoicePath,
                        $"«{DisplayConcept(optionFocus.Concept)}»: one of {group.Options.Count} options at «{DisplayConcept(decisionFocus.Concept)}».",
                        Target: new ReviewFindingTarget(
                            PaneTarget.Path,
                            DivergenceFocusId: group.SourceFocusId,
                            GraphFocusIds: ForkFrameFocusIds(group.SourceFocusId, rejoinId.Value, branches))));
                }
            }
        }

        return findings.ToImmutable();
    }

    /// <summary>
    /// Fallback label so a focus with a blank concept is still named in finding text.
    /// </summary>
    private static string DisplayConcept(string concept) => string.IsNullOrWhiteSpace(concept) ? "Untitled focus" : concept;

    private static void AddForcedChoicePaths(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, ChoicePathFocusFacts> focusById,
        ImmutableArray<ReviewFinding>.Builder findings)
    {
        // Duplicate edges count separately in a group, so a focus with two edges to the same
        // choice is not reported as forced.
        foreach (var group in graph.Edges.GroupBy(edge => edge.FromId))
        {
            if (group.Count() != 1)
                continue;
            var edge = group.Single();
            // Reported only when both ends have focus facts and the single successor is a choice.
            if (focusById.TryGetValue(edge.FromId, out var source)
                && focusById.TryGetValue(edge.ToId, out var destination)
                && destination.IsChoice)
            {
                findings.Add(new ReviewFinding(
                    ReviewFindingKind.ForcedChoicePath,
                    $"«{DisplayConcept(destination.Concept)}» is forced after «{DisplayConcept(source.Concept)}».",
                    Target: new ReviewFindingTarget(
                        PaneTarget.Path,
                        DivergenceFocusId: edge.FromId,
                        GraphFocusIds: [edge.FromId, edge.ToId],
                        GraphScope: TimelineTreeScope.AllThreads)));
            }
        }
    }

    private static void AddConnectorsWithoutReason(
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, ChoicePathFocusFacts> focusById,
        IReadOnlyDictionary<Guid, ChoicePathConnectionFacts> connectionById,
        ImmutableArray<ReviewFinding>.Builder findings)
    {
        foreach (var edge in graph.Edges)
        {
            // Skips edges whose connection has no facts, whose reason has non-whitespace text, or
            // whose endpoints lack focus facts.
            if (!connectionById.TryGetValue(edge.ConnectionId, out var connection)
                || !string.IsNullOrWhiteSpace(connection.Reason)
                || !focusById.TryGetValue(edge.FromId, out var source)
                || !focusById.TryGetValue(edge.ToId, out var destination))
                continue;
            findings.Add(new ReviewFinding(
                ReviewFindingKind.ConnectorWithoutReason,
                $"«{DisplayConcept(source.Concept)}» → «{DisplayConcept(destination.Concept)}».",
                Target: new ReviewFindingTarget(
                    PaneTarget.Path,
                    DivergenceFocusId: edge.FromId,
                    GraphFocusIds: [edge.FromId, edge.ToId],
                    GraphConnectorId: edge.ConnectionId,
                    GraphScope: TimelineTreeScope.AllThreads)));
        }
    }

    /// <summary>
    /// Chooses, among nodes reachable from every option other than the options and the source, the
    /// one with the smallest longest option distance, then the earliest Start, then the smallest
    /// Guid. Example: A reaches R in 1 and C in 3, B reaches R in 2 and C in 1; R scores 2 and C
    /// scores 3, so R wins.
    /// </summary>
    private static Guid? FindRejoin(
        FocusForkGroup group,
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, FocusGraphNode> nodesById)
    {
        var distances = group.Options.Select(option => DistancesFrom(option.Id, graph, group.SourceFocusId)).ToArray();
        // With at least one option, distances[0] below exists.
        if (distances.Length == 0)
            return null;
        var shared = distances[0].Keys.ToHashSet();
        foreach (var distance in distances.Skip(1))
            shared.IntersectWith(distance.Keys);
        shared.ExceptWith(group.Options.Select(option => option.Id));
        // Searches record the source without passing through it, so it can be shared and is
        // removed here.
        shared.Remove(group.SourceFocusId);

        // Every shared candidate is a key in every distance map, so the Max lookup cannot miss.
        // Non-node candidates are dropped before Start is read.
        return shared
            .Where(nodesById.ContainsKey)
            .OrderBy(candidate => distances.Max(distance => distance[candidate]))
            .ThenBy(candidate => nodesById[candidate].Start)
            .ThenBy(candidate => candidate)
            .Cast<Guid?>()
            .FirstOrDefault();
    }

    /// <summary>
    /// Breadth-first edge counts from startId to each reachable focus. stopAtId gets a distance,
    /// but its outgoing edges are not followed, so nodes reachable only through it are absent.
    /// </summary>
    private static Dictionary<Guid, int> DistancesFrom(Guid startId, RootedFocusGraph graph, Guid stopAtId)
    {
        var outgoing = graph.Edges.GroupBy(edge => edge.FromId).ToDictionary(group => group.Key, group => group.ToArray());
        var distances = new Dictionary<Guid, int>
        {
            [startId] = 0,
        };
        var queue = new Queue<Guid>();
        queue.Enqueue(startId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var edge in outgoing.GetValueOrDefault(current, []))
            {
                // TryAdd keeps the first distance found, which is the shortest in breadth-first
                // order, and prevents revisits.
                if (!distances.TryAdd(edge.ToId, distances[current] + 1))
                    continue;
                if (edge.ToId != stopAtId)
                    queue.Enqueue(edge.ToId);
            }
        }
        return distances;
    }

    /// <summary>
    /// Shortest path by edge count from startId to destinationId that never enters excludedId,
    /// inclusive of both ends, or empty when unreachable.
    /// </summary>
    private static ImmutableArray<Guid> FindPath(
        Guid startId,
        Guid destinationId,
        Guid excludedId,
        RootedFocusGraph graph)
    {
        var outgoing = graph.Edges.GroupBy(edge => edge.FromId).ToDictionary(group => group.Key, group => group.ToArray());
        var previous = new Dictionary<Guid, Guid>();
        // Marking excludedId as visited before the search keeps the path off that node.
        var visited = new HashSet<Guid> { startId, excludedId };
        var queue = new Queue<Guid>();
        queue.Enqueue(startId);
        // The search stops once the destination is discovered, because its predecessor chain is
        // already complete.
        while (queue.Count > 0 && !visited.Contains(destinationId))
        {
            var current = queue.Dequeue();
            foreach (var edge in outgoing.GetValueOrDefault(current, []))
            {
                if (!visited.Add(edge.ToId))
                    continue;
                previous[edge.ToId] = current;
                queue.Enqueue(edge.ToId);
            }
        }
        if (!visited.Contains(destinationId))
            return [];
        var path = new List<Guid> { destinationId };
        // Walks back through predecessors; each node but start got one when first visited. When
        // start equals destination, the result is that single id.
        while (path[^1] != startId)
            path.Add(previous[path[^1]]);
        path.Reverse();
        return [.. path];
    }

    private static ImmutableArray<Guid> ForkFrameFocusIds(
        Guid sourceId,
        Guid rejoinId,
        IReadOnlyList<(FocusGraphNode option, BranchFacts facts)> branches)
    {
        // Distinct keeps first occurrences, so branch foci come first, followed by the source and
        // the rejoin unless they are already present.
        return [.. branches.SelectMany(branch => branch.facts.NodeIds).Append(sourceId).Append(rejoinId).Distinct()];
    }

    /// <summary>
    /// Frames the bypass: the tail of the bypass path from the last node that could still reach the
    /// fork source, plus the source, every branch focus and the rejoin.
    /// </summary>
    private static ImmutableArray<Guid> BypassFrameFocusIds(
        Guid sourceId,
        Guid rejoinId,
        ImmutableArray<Guid> bypassPath,
        IReadOnlyList<(FocusGraphNode option, BranchFacts facts)> branches,
        RootedFocusGraph graph)
    {
        var departureIndex = 0;
        // Starts one before the end because the last path element is the rejoin. Example: for the
        // path Root, X, Y, Rejoin with the source reachable from X but not Y, departureIndex
        // becomes 1.
        for (var index = bypassPath.Length - 2; index >= 0; index--)
        {
            // The search halts at the rejoin, so reaching the source only through the rejoin does
            // not count.
            if (DistancesFrom(bypassPath[index], graph, rejoinId).ContainsKey(sourceId))
            {
                departureIndex = index;
                break;
            }
        }

        var framedIds = bypassPath
            .Skip(departureIndex)
            .Append(sourceId)
            .Concat(branches.SelectMany(branch => branch.facts.NodeIds))
            .Append(rejoinId)
            .ToHashSet();
        // Ids missing from graph.Nodes are dropped, and the result follows graph.Nodes order
        // rather than path order.
        return graph.Nodes
            .Where(node => framedIds.Contains(node.Id))
            .Select(node => node.Id)
            .ToImmutableArray();
    }

    /// <summary>
    /// Collects foci reachable from optionId without following edges into the rejoin or back
    /// through the source, and sums consequences over each distinct edge crossed.
    /// </summary>
    private static BranchFacts CollectBranch(
        Guid sourceId,
        Guid optionId,
        Guid rejoinId,
        RootedFocusGraph graph,
        IReadOnlyDictionary<Guid, ChoicePathConnectionFacts> connectionById)
    {
        var outgoing = graph.Edges.GroupBy(edge => edge.FromId).ToDictionary(group => group.Key, group => group.ToArray());
        var visited = new HashSet<Guid> { optionId };
        var countedEdges = new HashSet<(Guid From, Guid To, Guid ConnectionId)>();
        var consequenceCount = 0;

        void CountEdge(FocusGraphEdge edge)
        {
            // Deduplicates by endpoints and connection, so an edge reached twice counts once,
            // while parallel edges with different connections each count.
            if (!countedEdges.Add((edge.FromId, edge.ToId, edge.ConnectionId)))
                return;
            consequenceCount += connectionById.GetValueOrDefault(edge.ConnectionId).ConsequenceCount;
        }

        // Edges from the fork source into the option belong to the branch, so their consequences
        // count even though the walk starts at the option.
        foreach (var edge in graph.Edges.Where(edge => edge.FromId == sourceId && edge.ToId == optionId))
            CountEdge(edge);

        var queue = new Queue<Guid>();
        queue.Enqueue(optionId);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var edge in outgoing.GetValueOrDefault(current, []))
            {
                // Edges into the rejoin are neither counted nor followed, which bounds the branch.
                if (edge.ToId == rejoinId)
                    continue;

                CountEdge(edge);
                // An edge back to the source is counted, but the source is not visited or added to
                // NodeIds.
                if (edge.ToId == sourceId)
                    continue;
                if (visited.Add(edge.ToId))
                    queue.Enqueue(edge.ToId);
            }
        }

        return new BranchFacts(visited, consequenceCount);
    }
}
