using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Verdict side of the focus decision filter — what a DM sees when
/// choosing at a fork, over the Focus↔Focus projection. Per option the verdict is
/// <c>Picked</c> when already taken, <c>Available</c> when some route completes under
/// the picks taken so far plus this option (bounded probes; searching is not proving),
/// else <c>RuledOut</c> — annotated with a blocking pick when one can be named.
/// </summary>
public sealed record FocusOptionVerdict(
    Guid OptionFocusId,
    FocusOptionState State,
    Guid? BlockedByPickFocusId);

public sealed record FocusDecisionFilterResult(
    IReadOnlyDictionary<Guid, FocusOptionVerdict> VerdictByOptionFocusId,
    IReadOnlyList<Guid> UndecidedSourceFocusIds);

public readonly record struct FocusRouteEdge(
    Guid FromFocusId,
    Guid ToFocusId);

public sealed record FocusRouteCompatibility(
    IReadOnlySet<Guid> FocusIds,
    IReadOnlySet<FocusRouteEdge> Edges);

public static class FocusDecisionFilter
{
	public const int DefaultProbeBudget = 4000;

	public static FocusDecisionFilterResult Evaluate(
		RootedFocusGraph graph,
		IReadOnlyCollection<Guid> pickedFocusIds,
		int probeBudget = DefaultProbeBudget)
	{
		ArgumentNullException.ThrowIfNull(graph);
		ArgumentNullException.ThrowIfNull(pickedFocusIds);
		// A zero budget would make every probe exhaust at once and report every option Available.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(probeBudget);

		var groups = FocusTimelineRouteEnumerator.GetForkGroups(graph);
		var picks = pickedFocusIds.ToHashSet();
		var verdicts = new Dictionary<Guid, FocusOptionVerdict>();

		foreach (var node in groups.SelectMany(group => group.Options))
		{
			// Every option is judged against the whole pick set, including picks from its own
			// fork.
			verdicts[node.Id] = Judge(graph, node.Id, picks, probeBudget);
		}

		// Un-picked forks where 2+ options are still available — picking further narrows.
		var undecided = groups
			.Where(group => group.Options.Count(option => verdicts[option.Id].State == FocusOptionState.Available) > 1)
			.Select(group => group.SourceFocusId)
			.ToList();

		return new FocusDecisionFilterResult(verdicts, undecided);
	}

	public static FocusRouteCompatibility EvaluateRouteCompatibility(
		RootedFocusGraph graph,
		IReadOnlyCollection<Guid> selectedChoiceFocusIds)
	{
		return EvaluateRouteCompatibility(graph, selectedChoiceFocusIds, Array.Empty<Guid>());
	}

	public static FocusRouteCompatibility EvaluateRouteCompatibility(
		RootedFocusGraph graph,
		IReadOnlyCollection<Guid> selectedChoiceFocusIds,
		IReadOnlyCollection<Guid> requiredFocusIds)
	{
		ArgumentNullException.ThrowIfNull(graph);
		ArgumentNullException.ThrowIfNull(selectedChoiceFocusIds);
		ArgumentNullException.ThrowIfNull(requiredFocusIds);

		var nodeIds = graph.Nodes.Select(node => node.Id).ToHashSet();
		var sourceByOptionFocusId = FocusTimelineRouteEnumerator.GetForkGroups(graph)
			.SelectMany(group => group.Options.Select(option => (OptionId: option.Id, group.SourceFocusId)))
			.ToDictionary(pair => pair.OptionId, pair => pair.SourceFocusId);
		// Selections that are not fork options have no source and are ignored here, though they
		// still count as parcels below.
		var selectedOptionsBySource = selectedChoiceFocusIds
			.Where(sourceByOptionFocusId.ContainsKey)
			.GroupBy(optionFocusId => sourceByOptionFocusId[optionFocusId])
			.ToDictionary(group => group.Key, group => group.ToHashSet());

		// Destinations already selected OUT of a fork are exclusive: coexistence with
		// anything else is path contamination, so those edges cannot contain a parcel.
		var edges = graph.Edges
			.Where(edge => !selectedOptionsBySource.TryGetValue(edge.FromId, out var options)
				|| options.Contains(edge.ToId))
			.ToArray();

		// Parcels are the selected and required foci that exist in the graph, deduplicated; ids
		// not in the graph are dropped silently, and an empty list leaves every node and filtered
		// edge surviving.
		var parcels = selectedChoiceFocusIds
			.Concat(requiredFocusIds)
			.Where(nodeIds.Contains)
			.Distinct()
			.ToArray();

		var survivingNodes = nodeIds.ToHashSet();
		var survivingEdges = edges
			.Select(edge => new FocusRouteEdge(edge.FromId, edge.ToId))
			.ToHashSet();

		foreach (var parcel in parcels)
		{
			var downstream = GraphReachability.ReachableFrom(edges, [parcel], edge => edge.FromId, edge => edge.ToId);
			var upstream = GraphReachability.ReachableFrom(edges, [parcel], edge => edge.ToId, edge => edge.FromId);

			var nodesOnPath = new HashSet<Guid>(downstream);
			nodesOnPath.UnionWith(upstream);
			// Intersecting per parcel keeps only nodes that are an ancestor or descendant of every
			// parcel; two parcels on exclusive branches leave the node set empty.
			survivingNodes.IntersectWith(nodesOnPath);

			// An edge survives only if both ends lie on the same side of the parcel, all
			// downstream or all upstream, so an edge that crosses from an ancestor branch into an
			// unrelated descendant is dropped even when both ends survive as nodes.
			survivingEdges.RemoveWhere(edge =>
				!((downstream.Contains(edge.FromFocusId) && downstream.Contains(edge.ToFocusId)) ||
				(upstream.Contains(edge.FromFocusId) && upstream.Contains(edge.ToFocusId))));
		}

		return new FocusRouteCompatibility(survivingNodes, survivingEdges);
	}

	private static FocusOptionVerdict Judge(
		RootedFocusGraph graph,
		Guid optionFocusId,
		IReadOnlySet<Guid> picks,
		int probeBudget)
	{
		if (picks.Contains(optionFocusId))
		{
			return new FocusOptionVerdict(optionFocusId, FocusOptionState.Picked, null);
		}

		// The full pick set acts as a safe over-approximation: combinations of individual
		// picks the DM never made may be excluded from candidates, but whenever some
		// candidate is incompatible, some option is reported RuledOut — the focus
		// reprompts before empty candidates arise (the filter may say RuledOut too much).
		var probe = FocusTimelineRouteEnumerator.FindRoute(
			graph,
			[.. picks, optionFocusId],
			probeBudget);

		if (probe.Route is not null || probe.BudgetExhausted)
		{
			// A budget-exhausted probe is optimistically Available: searching is not proving.
			return new FocusOptionVerdict(optionFocusId, FocusOptionState.Available, null);
		}

		// RuledOut — locality annotation: the single pick whose removal alone frees a
		// route for this option, when such a pick exists.
		return new FocusOptionVerdict(
			optionFocusId,
			FocusOptionState.RuledOut,
			FindBlockingPick(graph, optionFocusId, picks, probeBudget));
	}

	private static Guid? FindBlockingPick(
		RootedFocusGraph graph,
		Guid optionFocusId,
		IReadOnlySet<Guid> picks,
		int probeBudget)
	{
		// Each suspect costs a full probe, so a RuledOut verdict can cost up to one probe per
		// pick.
		foreach (var suspectPick in picks)
		{
			// Removes exactly one pick and re-adds the option; with no picks the loop never runs
			// and the verdict carries no blocker.
			var withoutSuspect = picks.Where(pick => pick != suspectPick).Append(optionFocusId).ToArray();
			var probe = FocusTimelineRouteEnumerator.FindRoute(graph, withoutSuspect, probeBudget);
			// A budget-exhausted probe does not name a blocker, and the first freeing pick in set
			// order wins, so with several candidates the named one is arbitrary.
			if (probe.Route is not null)
			{
				return suspectPick;
			}
		}

		return null;
	}
}
