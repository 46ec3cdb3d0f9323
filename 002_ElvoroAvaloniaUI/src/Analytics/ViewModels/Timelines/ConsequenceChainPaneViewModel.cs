/*
 * Turns the consequence chains built for each ending into grouped view models for a canvas pane,
 * and tracks which node has keyboard focus. Reconcile and RebuildRoutes call the chain builder
 * again and cache its unfiltered result. ReprojectSharedSettings reuses that cache when only the
 * tag-type or axis setting has changed. RebuildPresentation filters entries by the selected tag
 * type, flags consequences that not every ending shares, groups entries by scene and replaces
 * Endings wholesale. The navigation methods find the focused node by reference inside Endings, so
 * every rebuild drops focus.
 */
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Analysis;
using Elvoro.AvaloniaUI.Analytics.Views.Timelines;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;

public sealed partial class ConsequenceChainPaneViewModel : ObservableObject, IAnalyticsPane, IMutationReconciler<AnalysisFilter>, ICanvasPaneViewModel
{
    /// <summary>
    /// Yields one (ending name, entries) pair per ending. It is called only from Reconcile and
    /// RebuildRoutes.
    /// </summary>
    private readonly Func<IReadOnlyList<(string EndingName, ImmutableArray<ConsequenceChainEntry> Entries)>> _buildChains;
    private readonly TagRegistry _registry;
    private readonly OutcomeRegistry _outcomes;
    private readonly LibraryDefinitionResolver? _definitions;
    private readonly Action<SceneId> _openScenePeek;
    private readonly Action<TagId> _openTagPeek;
    private readonly Func<TagType?> _resolveTagType;
    private readonly Func<bool> _useChronologyAxis;
    /// <summary>
    /// Cache of the builder's output before the tag-type filter. It starts empty, so a reprojection
    /// before any build shows no endings.
    /// </summary>
    private IReadOnlyList<(string EndingName, ImmutableArray<ConsequenceChainEntry> Entries)> _unfilteredEndings = Array.Empty<(string, ImmutableArray<ConsequenceChainEntry>)>();

    public MutationInterest MutationInterest { get; } = new(new MutationClause[]
    {
        new MutationClause(EntityKinds.Scene | EntityKinds.Focus | EntityKinds.Connection | EntityKinds.Timeline | EntityKinds.StoryEvent, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Map | EntityKinds.Library | EntityKinds.Tag | EntityKinds.Project, ChangeAspects.Everything)
    });
    [ObservableProperty]
    private ConsequenceChainNodeVm? _focusedNode;

    public Camera Camera { get; } = new();
    public ObservableCollection<EndingConsequenceGroupVm> Endings { get; } = new();

    /// <summary>
    /// Only resolveTagType, useChronologyAxis and openTagPeek are null-checked. The definitions
    /// resolver is optional, and lookups fall back to the registries when it is absent.
    /// </summary>
    public ConsequenceChainPaneViewModel(Func<IReadOnlyList<(string EndingName, ImmutableArray<ConsequenceChainEntry> Entries)>> buildChains, TagRegistry registry, OutcomeRegistry outcomes, Func<TagType?> resolveTagType, Func<bool> useChronologyAxis, Action<SceneId> openScenePeek, Action<TagId> openTagPeek, LibraryDefinitionResolver? definitions = null)
    { _buildChains = buildChains; _registry = registry; _outcomes = outcomes; _definitions = definitions; _resolveTagType = resolveTagType ?? throw new ArgumentNullException(nameof(resolveTagType)); _useChronologyAxis = useChronologyAxis ?? throw new ArgumentNullException(nameof(useChronologyAxis)); _openScenePeek = openScenePeek; _openTagPeek = openTagPeek ?? throw new ArgumentNullException(nameof(openTagPeek)); }

    public bool HasEndings => Endings.Count > 0;
    /// <summary>
    /// True only when there are two or more endings and at least one node is flagged as a
    /// difference.
    /// </summary>
    public bool HasComparison => Endings.Count > 1 && Endings.Any(ending => ending.Nodes.Any(node => node.IsComparisonDifference));
    /// <summary>
    /// The filter argument is not read; the chains are rebuilt from the builder delegate.
    /// </summary>
    public void Reconcile(AnalysisFilter filter) { _unfilteredEndings = _buildChains(); RebuildPresentation(); OnPropertyChanged(nameof(OrderLabel)); }

    /// <summary>
    /// Reuses the cached chains without calling the builder, for setting changes that only alter
    /// filtering or the order label.
    /// </summary>
    internal void ReprojectSharedSettings() { RebuildPresentation(); OnPropertyChanged(nameof(OrderLabel)); }
    internal void RebuildRoutes() { _unfilteredEndings = _buildChains(); RebuildPresentation(); OnPropertyChanged(nameof(OrderLabel)); }

    public string OrderLabel => _useChronologyAxis() ? "Chronological order" : "Narrative order";

    private void RebuildPresentation()
    {
        // Focus is cleared first because every node is about to be replaced. FocusedLocation
        // matches by reference, so a stale node would never be found.
        FocusedNode = null;
        Endings.Clear();
        var routes = new List<(string EndingName, IReadOnlyList<ConsequenceChainEntry> Entries)>();
        foreach (var (name, entries) in _unfilteredEndings)
            routes.Add((name, entries.Where(MatchesSelectedType).ToArray()));
        // Computed from the filtered routes, so a consequence hidden by the type filter cannot
        // count as a difference.
        var comparisonDifferenceIds = BuildComparisonDifferenceIds(routes);
        foreach (var (endingName, entries) in routes)
        {
            var scenes = new List<SceneConsequenceGroupVm>();
            var byScene = new Dictionary<Guid, SceneConsequenceGroupVm>();
            foreach (var entry in entries)
            {
                // The entry's own scene is used when present, otherwise its destination scene.
                // Entries with neither are dropped and never become nodes.
                var sceneId = entry.SceneId ?? entry.DestinationSceneId;
                if (sceneId is null) continue;
                if (!byScene.TryGetValue(sceneId.Value, out var scene))
                {
                    // The title comes from the same field the id came from. A blank title becomes
                    // "Untitled scene".
                    scene = new SceneConsequenceGroupVm(sceneId.Value, string.IsNullOrWhiteSpace(entry.SceneId is null ? entry.DestinationSceneTitle : entry.SceneTitle) ? "Untitled scene" : (entry.SceneId is null ? entry.DestinationSceneTitle : entry.SceneTitle)!, _openScenePeek);
                    byScene.Add(sceneId.Value, scene);
                    // The list keeps scenes in order of first appearance; the dictionary only
                    // merges entries that share a scene.
                    scenes.Add(scene);
                }
                scene.Add(BuildNode(entry, comparisonDifferenceIds.Contains(entry.ConsequenceId)));
            }
            Endings.Add(new EndingConsequenceGroupVm(endingName, scenes));
        }
        OnPropertyChanged(nameof(HasEndings));
        OnPropertyChanged(nameof(HasComparison));
        OnPropertyChanged(nameof(Endings));
    }

    /// <summary>
    /// Returns the consequence ids missing from at least one route. For example, routes {1,2} and
    /// {2,3} give {1,3}. Guid.Empty ids are excluded, so they are never flagged. With fewer than
    /// two routes nothing is flagged.
    /// </summary>
    private static HashSet<Guid> BuildComparisonDifferenceIds(IReadOnlyList<(string EndingName, IReadOnlyList<ConsequenceChainEntry> Entries)> routes)
    {
        if (routes.Count < 2) return new HashSet<Guid>();
        var idsPerRoute = routes
            .Select(route => route.Entries.Select(entry => entry.ConsequenceId).Where(id => id != Guid.Empty).ToHashSet())
            .ToArray();
        // An id is kept when any route's set lacks it, which means it is not common to all routes.
        return idsPerRoute
            .SelectMany(ids => ids)
            .Where(id => idsPerRoute.Any(routeIds => !routeIds.Contains(id)))
            .ToHashSet();
    }

    private bool MatchesSelectedType(ConsequenceChainEntry entry)
    {
        // Resolved on each call, so it runs once per entry. A null type means no filtering.
        var selectedType = _resolveTagType();
        if (selectedType is null) return true;
        // The entry is kept if any of its subject tags resolves to a tag of the selected type.
        // Unresolved tags are ignored, and an entry with no tags fails whenever a type is
        // selected.
        return entry.SubjectTagIds.Select(id => FindTag(new TagId(id))).Any(tag => tag?.Type.Id == selectedType.Id);
    }

    internal ConsequenceChainNodeVm? MoveWithinEnding(int direction)
    {
        var location = FocusedLocation();
        // With no focus, navigation starts in the first ending that has nodes. A focused ending
        // always contains the focused node, so its node count is non-zero.
        var ending = location is { } value ? Endings[value.endingIndex] : Endings.FirstOrDefault(candidate => candidate.HasNodes);
        if (ending is null) return null;
        // -1 is passed when nothing is focused, and SequentialNav picks the starting node from
        // there.
        var currentIndex = location is { } positioned ? positioned.nodeIndex : -1;
        var nextIndex = direction < 0
            ? SequentialNav.Previous(currentIndex, ending.Nodes.Count)
            : SequentialNav.Next(currentIndex, ending.Nodes.Count);
        return FocusedNode = ending.Nodes[nextIndex];
    }

    internal ConsequenceChainNodeVm? MoveAcrossEndings(int direction)
    {
        // Endings with no nodes are skipped. The original index is kept so the focused ending can
        // be found in the filtered array.
        var populated = Endings
            .Select((ending, index) => (ending, index))
            .Where(candidate => candidate.ending.HasNodes)
            .ToArray();
        if (populated.Length == 0) return null;
        var location = FocusedLocation();
        var currentPopulatedIndex = location is null
            ? -1
            : Array.FindIndex(populated, candidate => candidate.index == location.Value.endingIndex);
        var nextPopulatedIndex = direction < 0
            ? SequentialNav.Previous(currentPopulatedIndex, populated.Length)
            : SequentialNav.Next(currentPopulatedIndex, populated.Length);
        var targetEnding = populated[nextPopulatedIndex].ending;
        // The node position carries over, clamped to the target's length. For example, index 4
        // moving into an ending of 3 nodes lands on index 2. With no focus it lands on index 0.
        var preservedNodeIndex = Math.Clamp(location?.nodeIndex ?? 0, 0, targetEnding.Nodes.Count - 1);
        return FocusedNode = targetEnding.Nodes[preservedNodeIndex];
    }

    internal void ClearFocusedNode() => FocusedNode = null;

    internal void OpenFocusedNode()
    {
        var command = FocusedNode?.OpenPeekCommand;
        // The command runs only if it reports that it can execute.
        if (command is not null && command.CanExecute(null)) command.Execute(null);
    }

    internal void OpenSubjectTag(TagId tagId) => _openTagPeek(tagId);

    private (int endingIndex, int nodeIndex)? FocusedLocation()
    {
        // A linear scan over every node, comparing by reference rather than by value.
        if (FocusedNode is null) return null;
        for (int endingIndex = 0; endingIndex < Endings.Count; endingIndex++)
            for (int nodeIndex = 0; nodeIndex < Endings[endingIndex].Nodes.Count; nodeIndex++)
                if (ReferenceEquals(Endings[endingIndex].Nodes[nodeIndex], FocusedNode))
                    return (endingIndex, nodeIndex);
        return null;
    }

    private ConsequenceChainNodeVm BuildNode(ConsequenceChainEntry entry, bool isComparisonDifference)
    {
        var outcome = FindOutcome(new OutcomeId(entry.OutcomeId));
        // Subject tag ids that resolve to no tag are dropped from the node.
        var tags = entry.SubjectTagIds.Select(id => FindTag(new TagId(id))).Where(tag => tag is not null).Select(tag => tag!).ToList();
        return new ConsequenceChainNodeVm(outcome, tags, entry.IsConnectorSourced, entry.SceneTitle, entry.ConnectReason, entry.SceneId ?? entry.DestinationSceneId, _openScenePeek, isComparisonDifference);
    }

    /// <summary>
    /// The definitions resolver is asked first. The registry is used when the resolver is absent or
    /// returns null.
    /// </summary>
    private BaseTag? FindTag(TagId tagId) => _definitions?.FindTag(tagId) ?? _registry.FindTag(tagId);
    private Outcome? FindOutcome(OutcomeId outcomeId) => _definitions?.FindOutcome(outcomeId) ?? _outcomes.FindById(outcomeId);
}
