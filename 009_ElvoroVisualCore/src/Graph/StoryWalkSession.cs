/*
 * Walks one route through a rooted focus graph step by step, stopping at each fork until an option
 * is picked. Recompute rebuilds the route from scratch whenever the chosen options change:
 * FocusTimelineRouteEnumerator resolves the included nodes, they are sorted by Start then Id, and
 * Path takes them up to the first unchosen member of a fork group with more than one option.
 * FocusIndex moves along Path, and Stage tells callers whether to show a focus, offer fork
 * options, or show the ending. Choices made through Choose are recorded with their FocusIndex so
 * RetreatFocus can undo them in reverse order.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

public sealed class StoryWalkSession
{
    private readonly RootedFocusGraph _graph;
    private readonly IReadOnlyDictionary<Guid, FocusGraphNode> _nodeById;
    private readonly IReadOnlyDictionary<Guid, ImmutableArray<Guid>> _forkSiblingsByChoiceId;
    /// <summary>
    /// Chosen fork options in order: pre-answered ones first, then those added by Choose.
    /// </summary>
    private readonly List<Guid> _explicitChoiceFocusIds = new();
    /// <summary>
    /// One entry per Choose call, holding FocusIndex at that moment; pre-answered choices get no
    /// entry, so retreating never removes them.
    /// </summary>
    private readonly List<int> _choiceBoundaries = new();

    public ImmutableArray<Guid> Path { get; private set; } = ImmutableArray<Guid>.Empty;
    public ImmutableArray<Guid> ForkOptionFocusIds { get; private set; } = ImmutableArray<Guid>.Empty;
    public ImmutableArray<Guid> ResolvedIncludedFocusIds { get; private set; } = ImmutableArray<Guid>.Empty;

    public StoryWalkSession(
        RootedFocusGraph graph,
        IEnumerable<Guid>? preAnsweredChoiceFocusIds = null)
    {
        ArgumentNullException.ThrowIfNull(graph);

        _graph = graph;
        // ToDictionary throws if two nodes share an Id.
        _nodeById = graph.Nodes.ToDictionary(node => node.Id);
        _forkSiblingsByChoiceId = BuildForkSiblingLookup(graph);

        if (preAnsweredChoiceFocusIds is not null)
        {
            // Ids not present in the graph are dropped.
            _explicitChoiceFocusIds.AddRange(preAnsweredChoiceFocusIds.Where(id => _nodeById.ContainsKey(id)));
        }

        Recompute();
    }

    public bool IsValid { get; private set; }
    public int FocusIndex { get; private set; }

    public StoryWalkStage Stage
    {
        get
        {
            if (!IsValid)
            {
                return StoryWalkStage.Invalid;
            }

            if (FocusIndex < Path.Length)
            {
                return StoryWalkStage.Focus;
            }

            return ForkOptionFocusIds.Length > 0
                ? StoryWalkStage.Fork
                : StoryWalkStage.Ending;
        }
    }

    public Guid? CurrentFocusId => FocusIndex < Path.Length
        ? Path[FocusIndex]
        : null;

    /// <summary>
    /// Returns a copy, so later choices do not alter an array already handed out.
    /// </summary>
    public ImmutableArray<Guid> ChoicesMade => _explicitChoiceFocusIds.ToArray().ToImmutableArray();

    public bool CanAdvanceFocus => IsValid && FocusIndex < Path.Length;
    public bool CanRetreatFocus => IsValid && FocusIndex > 0;

    /// <summary>
    /// Validates that startFocusId is not a choice node and that the trimmed sub-graph passes
    /// RootedFocusGraphValidator. Returns null if either gate fails.
    /// </summary>
    public static StoryWalkSession? TryStartFrom(
        RootedFocusGraph graph,
        Guid startFocusId,
        IEnumerable<Guid>? preAnsweredChoiceFocusIds = null)
    {
        ArgumentNullException.ThrowIfNull(graph);

        if (!graph.Nodes.Any(node => node.Id == startFocusId))
        {
            return null;
        }

        var startNode = graph.Nodes.First(node => node.Id == startFocusId);
        if (startNode.IsChoice)
        {
            return null;
        }

        // Keeps every node whose Start is not before the start node's, including nodes at the same
        // Start, and only edges with both ends kept; the start node becomes the new root.
        var trimmedNodes = graph.Nodes.Where(node => node.Start >= startNode.Start).ToList();
        var trimmedIds = trimmedNodes.Select(node => node.Id).ToHashSet();
        var trimmedEdges = graph.Edges.Where(edge =>
            trimmedIds.Contains(edge.FromId) && trimmedIds.Contains(edge.ToId));

        var trimmedGraph = new RootedFocusGraph(
            startFocusId,
            graph.TimelineEnd,
            trimmedNodes,
            trimmedEdges);

        var validation = RootedFocusGraphValidator.Validate(trimmedGraph);
        if (!validation.IsValid)
        {
            return null;
        }

        return new StoryWalkSession(trimmedGraph, preAnsweredChoiceFocusIds);
    }

    public void AdvanceFocus()
    {
        if (!CanAdvanceFocus)
        {
            return;
        }

        FocusIndex++;
    }

    public void RetreatFocus()
    {
        if (!CanRetreatFocus)
        {
            return;
        }

        // At a choice boundary, stepping back undoes the latest choice instead of moving. Example:
        // Path [A, B], fork {C, D}, FocusIndex 2; choosing C records boundary 2, and retreating at
        // index 2 removes C and recomputes with FocusIndex still 2.
        if (_choiceBoundaries.Count > 0 && FocusIndex == _choiceBoundaries[^1])
        {
            _explicitChoiceFocusIds.RemoveAt(_explicitChoiceFocusIds.Count - 1);
            _choiceBoundaries.RemoveAt(_choiceBoundaries.Count - 1);
            Recompute();
            return;
        }

        FocusIndex--;
    }

    public void Choose(Guid choiceFocusId)
    {
        // Only an option of the fork currently offered is accepted; anything else is ignored.
        if (Stage != StoryWalkStage.Fork || !ForkOptionFocusIds.Contains(choiceFocusId))
        {
            return;
        }

        _explicitChoiceFocusIds.Add(choiceFocusId);
        _choiceBoundaries.Add(FocusIndex);
        Recompute();
    }

    public void Restart()
    {
        _explicitChoiceFocusIds.Clear();
        _choiceBoundaries.Clear();
        FocusIndex = 0;
        Recompute();
    }

    private void Recompute()
    {
        var route = FocusTimelineRouteEnumerator.Resolve(_graph, _explicitChoiceFocusIds);
        // An unresolvable route makes the session invalid and empties all three arrays.
        if (route is null)
        {
            IsValid = false;
            Path = ImmutableArray<Guid>.Empty;
            ForkOptionFocusIds = ImmutableArray<Guid>.Empty;
            ResolvedIncludedFocusIds = ImmutableArray<Guid>.Empty;
            return;
        }

        IsValid = true;
        ResolvedIncludedFocusIds = route.IncludedFocusIds;

        var chosenChoiceIds = _explicitChoiceFocusIds.ToHashSet();
        var orderedNodes = route.IncludedFocusIds
            .Select(id => _nodeById[id])
            .OrderBy(node => node.Start)
            .ThenBy(node => node.Id)
            .ToList();

        var pathBuilder = ImmutableArray.CreateBuilder<Guid>();
        ImmutableArray<Guid> nextForkOptions = ImmutableArray<Guid>.Empty;

        foreach (var node in orderedNodes)
        {
            // Nodes already chosen pass through, and a group with a single option is not treated
            // as a fork.
            if (!chosenChoiceIds.Contains(node.Id) &&
                _forkSiblingsByChoiceId.TryGetValue(node.Id, out var siblings) &&
                siblings.Length > 1)
            {
                // The walk stops before this node, so Path never holds an unchosen fork option.
                nextForkOptions = siblings;
                break;
            }

            pathBuilder.Add(node.Id);
        }

        Path = pathBuilder.ToImmutable();
        ForkOptionFocusIds = nextForkOptions;
    }

    private static IReadOnlyDictionary<Guid, ImmutableArray<Guid>> BuildForkSiblingLookup(RootedFocusGraph graph)
    {
        var lookup = new Dictionary<Guid, ImmutableArray<Guid>>();
        foreach (var group in FocusTimelineRouteEnumerator.GetForkGroups(graph))
        {
            var optionIds = group.Options.Select(node => node.Id).ToImmutableArray();
            foreach (var optionId in optionIds)
            {
                // Each option maps to its whole group; if an option appears in several groups, the
                // last group wins.
                lookup[optionId] = optionIds;
            }
        }

        return lookup;
    }
}
