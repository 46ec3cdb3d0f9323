/*
 * Turns project tag data into a node-and-edge graph for a canvas pane, using one of four link
 * modes: scene co-occurrence, relationship beats, library tag links or note links. Selector
 * changes, graph-relevant settings changes and Reconcile all lead to RebuildGraph, which
 * dispatches to one mode-specific builder. Each builder registers tags as nodes in first-seen
 * order, maps edges onto those indices, seeds positions in CreateSeededNodes and publishes through
 * FinishGraph. Callers report laid-out positions and settle or fit progress back, and that state
 * is matched by reference to the current GraphPresentation. Cached positions keyed by tag id
 * survive rebuilds, so a mostly unchanged graph can warm-start instead of reseeding.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Analytics.Graph;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Library.Graph;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.Core.Ids;
using VisualGraph = Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

public partial class GraphPaneViewModel : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane,
                                          IMutationReconciler<AnalysisFilter>
{
    /// <summary>
    /// Set only as the constructor's last step, so the generated change handlers below skip
    /// rebuilding while the constructor assigns its default selections.
    /// </summary>
    private readonly bool _initialized;
    private readonly Action<TimelineView?> _onScopeTimelineChanged;
    /// <summary>
    /// Queried during timeline reconciliation to learn which scope timeline is currently in effect
    /// outside this pane.
    /// </summary>
    private readonly Func<TimelineView?> _resolveScopeTimeline;
    private readonly TagPeekSession _peek;
    private readonly ProjectManager _project;
    private readonly AnalysisService _service;
    private readonly ISettingsService _settings;
    private readonly TraitLinkIndexService _traitLinkIndex;
    private readonly ObservableCollection<TagTypeChoice> _tagTypeChoices;
    private readonly IEnumerable<TimelineView> _availableTimelines;

    /// <summary>
    /// Co-occurrence result fetched with no type pair and no edge limit for the current filter and
    /// source layer. It feeds tag-type availability and, when no type pair is active, the displayed
    /// edges. Reconcile, a source change and a mode change null it so the next scene-tag build
    /// fetches it again.
    /// </summary>
    private (IReadOnlyList<int> frequencySteps, IReadOnlyList<TagCoOccurrence> edges)? _unfilteredCoOccurrenceGraph;
    /// <summary>
    /// The _applied* fields hold the graph settings used by the last BuildGraph, so
    /// OnUserSettingsChanged can ignore settings changes that would not alter the graph.
    /// </summary>
    private double _appliedCohesion;
    private double _appliedEdgeGamma;
    private bool _appliedAnimateLayout;
    private int _appliedMaxGraphEdges;
    private double _appliedRepulsion;
    private double _appliedSeedRadius;
    private AnalysisFilter _currentFilter;
    private GraphPresentation? _graphPresentation;
    /// <summary>
    /// Presentation that still owes a fit-to-view. It is matched by reference, so a rebuild that
    /// creates a new object loses the mark unless FinishGraph carries it over.
    /// </summary>
    private GraphPresentation? _pendingSettleFitPresentation;
    /// <summary>
    /// Presentation reported settled through MarkPresentationSettled, also compared by reference.
    /// </summary>
    private GraphPresentation? _settledPresentation;
    /// <summary>
    /// A request means fit the next published presentation. A forced request also stops FinishGraph
    /// from carrying settled or pending marks across an unchanged rebuild. FinishGraph clears both
    /// flags every time it runs.
    /// </summary>
    private bool _settleFitRequested;
    private bool _settleFitForced;
    [ObservableProperty]
    private bool _isSecondGraphTypeShown;
    [ObservableProperty]
    private GraphSourceChoice _selectedGraphSource;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMinScenesApplicable),
                              nameof(UsesProminentLinkEdges),
                              nameof(IsTraitLensApplicable))]
    private GraphModeChoice _selectedGraphMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGraphTypeFilterActive))]
    private TagTypeChoice? _selectedGraphPrimaryType;
    /// <summary>
    /// Hand-written rather than generated because its setter must also request a forced settle fit
    /// and report the chosen timeline outward.
    /// </summary>
    private TimelineChoice _selectedGraphScopeTimeline;
    [ObservableProperty]
    private TagTypeChoice? _selectedGraphSecondaryType;
    /// <summary>
    /// Both predicates start by allowing everything. Each build replaces them through
    /// UpdateTagTypeAvailability, using type sets drawn from the current edges.
    /// </summary>
    private Func<IPickerEntity, bool> _primaryTagTypeAvailability = _ => true;
    private Func<IPickerEntity, bool> _secondaryTagTypeAvailability = _ => true;

    internal Action? ManualSelectorChanged { get; set; }

    public Func<IPickerEntity, bool> PrimaryTagTypeAvailability
    {
        get => _primaryTagTypeAvailability;
        private set => SetProperty(ref _primaryTagTypeAvailability, value);
    }

    public Func<IPickerEntity, bool> SecondaryTagTypeAvailability
    {
        get => _secondaryTagTypeAvailability;
        private set => SetProperty(ref _secondaryTagTypeAvailability, value);
    }

    /// <summary>
    /// Only enabled entities can be picked in the trait lens.
    /// </summary>
    public Func<IPickerEntity, bool> TraitLensAvailability { get; } = entity => entity.IsEnabled;

    public UserSettings CurrentSettings => _settings.Current;

    internal GraphPresentation? GraphPresentation
    {
        get => _graphPresentation;
        private set
        {
            // Reference check: every rebuild creates a new presentation object and so raises these
            // notifications, while reassigning the same instance stays silent.
            if (ReferenceEquals(_graphPresentation, value)) return;
            _graphPresentation = value;
            OnPropertyChanged(nameof(GraphPresentation));
            OnPropertyChanged(nameof(HasGraphData));
            OnPropertyChanged(nameof(GraphEmptyStateText));
        }
    }

    /// <summary>
    /// A presentation with an empty node array counts as no data.
    /// </summary>
    public bool HasGraphData => GraphPresentation?.Nodes is { Length: > 0 };

    public string? GraphEmptyStateText
    {
        get
        {
            // Null whenever nodes exist. Otherwise a filter message takes priority over the mode
            // hint, and SceneTags and NoteLinks both fall through to the default hint.
            if (HasGraphData) return null;

            if (_currentFilter.IsScoped || IsGraphTypeFilterActive)
                return "No tag pairs match the current filter.";

            return CurrentGraphMode() switch
            {
                AnalyticsLinksMode.RelationshipTags => "Add relationship beats between tags to map how they connect.",
                AnalyticsLinksMode.TagLinks => "Add annotations in tag trait text to map how they connect.",
                _ => "Tag two or more entities in the same scene to map how they connect.",
            };
        }
    }

    public TimelineChoice SelectedGraphScopeTimeline
    {
        get => _selectedGraphScopeTimeline;
        set
        {
            // SetProperty returns false for an unchanged value, so reselecting the current
            // timeline neither forces a refit nor calls the scope callback. The setter is not
            // gated by _initialized, so the constructor's assignment runs both.
            if (!SetProperty(ref _selectedGraphScopeTimeline, value)) return;
            RequestSettleFitOnNextRebuild(force: true);
            _onScopeTimelineChanged(value?.Timeline);
        }
    }

    /// <summary>
    /// Lists the entity kinds this pane reacts to, each clause with ChangeAspects.Everything.
    /// </summary>
    public MutationInterest MutationInterest { get; } = new(new[]
    {
        new MutationClause(EntityKinds.Scene | EntityKinds.Annotation, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Tag | EntityKinds.Library | EntityKinds.Trait, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Project, ChangeAspects.Everything)
    });

    public Camera Camera { get; } = new();
    /// <summary>
    /// The Both entry carries a null layer and is the constructor's default selection.
    /// </summary>
    public ObservableCollection<GraphSourceChoice> GraphSourceChoices { get; } =
    [
        new(null, "Both"),
        new(AnalyticsInputLayer.Plan, "Plan"),
        new(AnalyticsInputLayer.Draft, "Manuscript")
    ];
    public ObservableCollection<TraitLensChoice> TraitLensChoices { get; } = [];
    public ObservableCollection<TimelineChoice> GraphScopeTimelineChoices { get; } = [];
    /// <summary>
    /// Maps a tag id to its index in the current tagList and nodes array. Each builder clears it at
    /// the start and RegisterNode fills it, so edge endpoints can be translated to indices.
    /// </summary>
    private readonly Dictionary<Guid, int> _nodeIndexById = new();
    /// <summary>
    /// Last published position per tag id. CachePublishedPositions writes it, CreateSeededNodes
    /// reads it for warm starts, PruneStalePositionCache trims it and a forced settle-fit request
    /// wipes it.
    /// </summary>
    private readonly Dictionary<Guid, PointD> _cachedPositionsByTagId = new();
    public ObservableCollection<GraphModeChoice> GraphModeChoices { get; } = [];
    public int[] FrequencySteps { get; private set; } = Array.Empty<int>();
    private static readonly ILogger<GraphPaneViewModel> Log = AppLogging.CreateLoggerSafe<GraphPaneViewModel>();

    public GraphPaneViewModel(
        ProjectManager project,
        AnalysisService service,
        TagPeekSession peek,
        ObservableCollection<TagTypeChoice> tagTypeChoices,
        IEnumerable<TimelineView> availableTimelines,
        Action<TimelineView?> onScopeTimelineChanged,
        Func<TimelineView?> resolveScopeTimeline,
        ISettingsService settings)
    {
        _project = project;
        _service = service;
        _peek = peek;
        // tagTypeChoices must hold at least one entry, because index 0 becomes the default primary
        // and secondary type and the fallback in ReconcileTagTypeSelections.
        _tagTypeChoices = tagTypeChoices ?? throw new ArgumentNullException(nameof(tagTypeChoices));
        _onScopeTimelineChanged = onScopeTimelineChanged;
        _resolveScopeTimeline = resolveScopeTimeline ?? throw new ArgumentNullException(nameof(resolveScopeTimeline));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _availableTimelines = availableTimelines ?? throw new ArgumentNullException(nameof(availableTimelines));
        _traitLinkIndex = new TraitLinkIndexService(_project.LibraryManager, null);

        this.GraphModeChoices.Add(new GraphModeChoice(AnalyticsLinksMode.SceneTags, "Scene Tags"));
        this.GraphModeChoices.Add(new GraphModeChoice(AnalyticsLinksMode.RelationshipTags, "Relationship Tags"));
        this.GraphModeChoices.Add(new GraphModeChoice(AnalyticsLinksMode.TagLinks, "Tag Links"));
        this.GraphModeChoices.Add(new GraphModeChoice(AnalyticsLinksMode.NoteLinks, "Note Links"));

        // The null "All timelines" entry goes first. ReconcileTimelineChoices rebuilds the list
        // with the same first entry and falls back to it.
        this.GraphScopeTimelineChoices.Add(new TimelineChoice(null, "All timelines"));
        foreach (var timeline in availableTimelines)
            this.GraphScopeTimelineChoices.Add(new TimelineChoice(timeline, timeline.Title));

        // These assignments run the generated change handlers, but with _initialized still false
        // they neither rebuild nor raise ManualSelectorChanged. No graph exists until a later
        // rebuild such as Reconcile.
        SelectedGraphPrimaryType = tagTypeChoices[0];
        SelectedGraphSecondaryType = tagTypeChoices[0];
        SelectedGraphMode = this.GraphModeChoices[0];
        SelectedGraphSource = this.GraphSourceChoices[0];
        SelectedGraphScopeTimeline = this.GraphScopeTimelineChoices[0];
        _settings.Changed += this.OnUserSettingsChanged;
        _initialized = true;
    }

    /// <summary>
    /// Also true when no mode is selected, because a null Mode does not match either excluded mode.
    /// </summary>
    public bool IsMinScenesApplicable => SelectedGraphMode?.Mode is not
        (AnalyticsLinksMode.TagLinks or AnalyticsLinksMode.NoteLinks);

    public bool IsGraphSourceApplicable => CurrentGraphMode() is
        AnalyticsLinksMode.SceneTags or AnalyticsLinksMode.RelationshipTags;

    public bool UsesProminentLinkEdges => this.CurrentGraphMode() is AnalyticsLinksMode.TagLinks;
    public bool IsTraitLensApplicable => this.CurrentGraphMode() is AnalyticsLinksMode.TagLinks;

    /// <summary>
    /// Snapshot of the checked trait lens ids in collection order. SelectTraitLensEntities accepts
    /// such a set back.
    /// </summary>
    internal IReadOnlyList<Guid> CaptureCheckedTraitLensEntityIds() =>
        this.TraitLensChoices.Where(choice => choice.IsChecked)
                             .Select(choice => choice.EntityId)
                             .ToArray();

    internal void SelectTraitLensEntities(IReadOnlyCollection<Guid> entityIds)
    {
        ArgumentNullException.ThrowIfNull(entityIds);
        // HashSet, not a list: the membership test runs once per loaded choice below.
        var selection = entityIds.ToHashSet();
        // Ids with no matching choice are ignored, and every choice absent from the set ends up
        // unchecked.
        foreach (var choice in this.TraitLensChoices)
            choice.SyncChecked(selection.Contains(choice.EntityId));
        this.RecomputeTraitLensIndeterminateStates();
        this.RebuildGraphAndSettleFit();
    }

    /// <summary>
    /// True only when the primary choice carries a concrete type; the entry with a null Type means
    /// no type filter.
    /// </summary>
    public bool IsGraphTypeFilterActive => SelectedGraphPrimaryType?.Type is not null;

    public void Reconcile(AnalysisFilter filter)
    {
        // Timeline choices are reconciled first, so the selection is restored against the current
        // list. The cached unfiltered graph is then dropped because it was computed for the old
        // filter.
        ReconcileTimelineChoices();
        _currentFilter = filter;
        _unfilteredCoOccurrenceGraph = null;
        this.RebuildGraph();
    }

    private void ReconcileTimelineChoices()
    {
        var updated = new List<TimelineChoice>
        {
            new(null, "All timelines")
        };
        updated.AddRange(_availableTimelines.Select(timeline => new TimelineChoice(timeline, timeline.Title)));
        CollectionSync.SyncInPlace(this.GraphScopeTimelineChoices, updated);

        // If the resolver returns null, or its id no longer matches any choice, the selection
        // falls back to All timelines.
        var identifier = _resolveScopeTimeline()?.Id;
        var selection = identifier is { } id
                                ? this.GraphScopeTimelineChoices.FirstOrDefault(choice => choice.Timeline?.Id == id)
                                : this.GraphScopeTimelineChoices[0];
        selection ??= this.GraphScopeTimelineChoices[0];
        // Writes the field through SetProperty rather than the public setter. Restoring the
        // selection therefore raises change notification without forcing a refit or sending the
        // timeline back through _onScopeTimelineChanged.
        SetProperty(ref _selectedGraphScopeTimeline, selection, nameof(SelectedGraphScopeTimeline));
    }

    internal void ReconcileTagTypeSelections()
    {
        // Matches the current primary and secondary selections by type id against the possibly
        // replaced choice objects. It falls back to entry 0 when a type has vanished or none was
        // selected.
        var primaryIdentifier = SelectedGraphPrimaryType?.Type?.Id;
        var secondaryIdentifier = SelectedGraphSecondaryType?.Type?.Id;
        var fallback = _tagTypeChoices[0];

        var primarySelection = primaryIdentifier is { } primaryId
                                   ? _tagTypeChoices.FirstOrDefault(choice => choice.Type?.Id == primaryId) ?? fallback
                                   : fallback;
        var secondarySelection = secondaryIdentifier is { } secondaryId
                                     ? _tagTypeChoices.FirstOrDefault(choice => choice.Type?.Id == secondaryId) ?? fallback
                                     : fallback;

        // The fields are assigned directly so the generated change handlers, which would raise
        // ManualSelectorChanged and rebuild, do not run. The dependent notifications are raised by
        // hand instead.
        if (!ReferenceEquals(_selectedGraphPrimaryType, primarySelection))
        {
            _selectedGraphPrimaryType = primarySelection;
            OnPropertyChanged(nameof(SelectedGraphPrimaryType));
            OnPropertyChanged(nameof(IsGraphTypeFilterActive));
        }

        if (!ReferenceEquals(_selectedGraphSecondaryType, secondarySelection))
        {
            _selectedGraphSecondaryType = secondarySelection;
            OnPropertyChanged(nameof(SelectedGraphSecondaryType));
        }
    }

    /// <summary>
    /// Removes the handler attached in the constructor. Without this call the settings service's
    /// event keeps this view model reachable and still rebuilding on settings changes.
    /// </summary>
    public void Teardown() => _settings.Changed -= OnUserSettingsChanged;

    private void OnUserSettingsChanged(UserSettings _)
    {
        if (!_initialized) return;
        var settings = _settings.Current;
        // Rebuilds only when one of the six graph-relevant settings differs from the values the
        // last build used. Any other settings change leaves the graph alone.
        if (settings.MaxGraphEdges == _appliedMaxGraphEdges &&
            settings.GraphRepulsion == _appliedRepulsion &&
            settings.GraphClusterCohesion == _appliedCohesion &&
            settings.GraphClusterSeedRadius == _appliedSeedRadius &&
            settings.GraphEdgeWeightGamma == _appliedEdgeGamma &&
            settings.AnimateLinksGraphLayout == _appliedAnimateLayout) return;
        // Forcing the refit also drops every cached position, so the layout is reseeded with the
        // new seed radius and forces.
        this.RebuildGraphAndSettleFit();
    }

    private void CaptureAppliedGraphSettings()
    {
        // Called at the top of BuildGraph, so the comparison baseline is always the exact settings
        // the current graph was built with, whatever triggered the rebuild.
        var settings = _settings.Current;
        _appliedMaxGraphEdges = settings.MaxGraphEdges;
        _appliedRepulsion = settings.GraphRepulsion;
        _appliedCohesion = settings.GraphClusterCohesion;
        _appliedSeedRadius = settings.GraphClusterSeedRadius;
        _appliedEdgeGamma = settings.GraphEdgeWeightGamma;
        _appliedAnimateLayout = settings.AnimateLinksGraphLayout;
    }

    public void OnGraphNodeClicked(int nodeIndex)
    {
        var nodes = this.GraphPresentation?.Nodes;
        // Casting to uint folds the negative and too-large checks into one comparison. Index -1
        // becomes 4294967295 and is rejected like any index at or past Length.
        if (nodes is null || (uint)nodeIndex >= (uint)nodes.Length) return;
        _peek.OpenTagPeekForTag(new TagId(nodes[nodeIndex].Id));
    }

    public GraphSimSettings BuildSimulationSettings() =>
        AnalyticsGraphDefaults.BuildSimulationSettings(
            this.GraphPresentation?.Nodes.Length ?? 1,
            _settings.Current.GraphRepulsion,
            _settings.Current.GraphClusterCohesion);

    private CrossTypePair? CurrentCrossType()
    {
        // Returns null when no primary type is chosen. With the second selector hidden the pair is
        // the primary type with itself, for example character with character. When it is shown, a
        // secondary choice without a type also gives null, and the builders then apply no type
        // pair.
        var primaryType = SelectedGraphPrimaryType?.Type;
        if (primaryType is null) return null;
        var secondaryType = IsSecondGraphTypeShown ? SelectedGraphSecondaryType?.Type : primaryType;
        return secondaryType is null ? null : new CrossTypePair(primaryType, secondaryType);
    }

    /// <summary>
    /// Defaults to SceneTags when no mode is selected.
    /// </summary>
    private AnalyticsLinksMode CurrentGraphMode() => SelectedGraphMode?.Mode ?? AnalyticsLinksMode.SceneTags;

    private void RebuildGraph()
    {
        // Wraps BuildGraph with timing for a debug log of mode, node count and edge count.
        var stopwatch = Stopwatch.StartNew();
        this.BuildGraph(_currentFilter, CurrentCrossType());
        stopwatch.Stop();

        Log.LogDebug(
            "Tag graph rebuilt (mode={Mode}, nodeCount={NodeCount}, edgeCount={EdgeCount}, durationMs={DurationMs})",
            CurrentGraphMode(),
            this.GraphPresentation?.Nodes.Length ?? 0,
            this.GraphPresentation?.Edges.Length ?? 0,
            stopwatch.Elapsed.TotalMilliseconds);
    }

    private void RebuildGraphAndSettleFit()
    {
        // The request must come before the rebuild so FinishGraph sees the forced flag and marks
        // the new presentation as pending a fit.
        this.RequestSettleFitOnNextRebuild(force: true);
        this.RebuildGraph();
    }

    internal void RequestSettleFitOnNextRebuild(bool force = false)
    {
        // Flags accumulate until the next FinishGraph, and the |= keeps a later unforced request
        // from downgrading a forced one. A forced request also drops settled state and every
        // cached position, so the next build seeds from scratch.
        _settleFitRequested = true;
        _settleFitForced |= force;
        if (!force) return;

        _settledPresentation = null;
        _cachedPositionsByTagId.Clear();
    }

    /// <summary>
    /// True only for the exact presentation object that FinishGraph marked pending.
    /// </summary>
    internal bool NeedsSettleFit(GraphPresentation presentation) =>
        ReferenceEquals(_pendingSettleFitPresentation, presentation);

    internal void CompleteSettleFit(GraphPresentation presentation)
    {
        // Completing a fit for a replaced presentation is ignored, so it cannot clear the pending
        // mark of the current one.
        if (ReferenceEquals(_pendingSettleFitPresentation, presentation))
            _pendingSettleFitPresentation = null;
    }

    internal void MarkPresentationSettled(GraphPresentation presentation)
    {
        // Only the currently published presentation can be marked settled; a late report for a
        // replaced one is dropped.
        if (ReferenceEquals(this.GraphPresentation, presentation))
            _settledPresentation = presentation;
    }

    internal bool IsPresentationSettled(GraphPresentation presentation) =>
        ReferenceEquals(_settledPresentation, presentation);

    private void BuildGraph(AnalysisFilter filter, CrossTypePair? crossType)
    {
        // Captured first so OnUserSettingsChanged compares against the settings this build uses,
        // including _appliedMaxGraphEdges and _appliedSeedRadius read below.
        this.CaptureAppliedGraphSettings();
        // Relationship and link modes have their own builders. Only SceneTags continues into the
        // co-occurrence path below.
        if (CurrentGraphMode() is AnalyticsLinksMode.RelationshipTags)
        {
            BuildRelationshipGraph(filter, crossType);
            return;
        }

        if (CurrentGraphMode() is AnalyticsLinksMode.TagLinks or AnalyticsLinksMode.NoteLinks)
        {
            this.FrequencySteps = [];
            BuildLibraryLinksGraph(crossType, useNoteLinks: CurrentGraphMode() is AnalyticsLinksMode.NoteLinks);
            return;
        }

        // Fetched with no type pair and an edge limit of 0, then reused until invalidated.
        // Switching tag types therefore does not refetch it.
        var unfiltered = _unfilteredCoOccurrenceGraph
                         ??= _service.TagCoOccurrenceGraph(filter, null, 0, SelectedGraphSource?.Layer);

        var edges = unfiltered.edges;
        // Availability comes from the unfiltered edges, so choosing one type does not remove the
        // other types from the pickers.
        UpdateTagTypeAvailability(edges.Select(edge => (edge.TagA.TagTypeId, edge.TagB.TagTypeId)));

        (IReadOnlyList<int> frequencySteps, IReadOnlyList<TagCoOccurrence> edges) source;
        // With a type pair, the service filters and limits the edges. Without one, the cached
        // edges are trimmed here: MaxGraphEdges 200 with 500 cached edges keeps the 200 highest
        // NormalizedWeight values, and 0 or less keeps all 500.
        if (crossType is not null)
        {
            source = _service.TagCoOccurrenceGraph(filter, crossType, _appliedMaxGraphEdges, SelectedGraphSource?.Layer);
        }
        else
        {
            IReadOnlyList<TagCoOccurrence> limited = _appliedMaxGraphEdges <= 0
                                                         ? unfiltered.edges
                                                         : unfiltered.edges
                                                                     .OrderByDescending(edge => edge.NormalizedWeight)
                                                                     .Take(_appliedMaxGraphEdges)
                                                                     .ToArray();
            source = (unfiltered.frequencySteps, limited);
        }

        // ToArray copies the steps, so the exposed array is not the service's list.
        this.FrequencySteps = source.frequencySteps.ToArray();

        // Clearing the index keeps node numbering local to this build. A tag found in many edges
        // is registered once, at its first appearance.
        _nodeIndexById.Clear();
        var tagList = new List<BaseTag>();
        // Endpoints whose tag is missing from the registry are skipped. The Where below then drops
        // any edge touching such an endpoint, so every edge index refers to a node.
        var tagsById = _project.LibraryManager.Registry.Tags.Items.ToDictionary(tag => tag.Id.Value);

        foreach (var occurrence in source.edges)
        {
            if (tagsById.TryGetValue(occurrence.TagA.TagId, out var leftTag))
                RegisterNode(leftTag, tagList);
            if (tagsById.TryGetValue(occurrence.TagB.TagId, out var rightTag))
                RegisterNode(rightTag, tagList);
        }

        // Seeding follows registration, so node i, label i and color i all describe tagList[i].
        var (nodes, warmStart) = this.CreateSeededNodes(tagList);

        var graphEdges = source.edges
                               .Where(occurrence => _nodeIndexById.ContainsKey(occurrence.TagA.TagId) &&
                                                    _nodeIndexById.ContainsKey(occurrence.TagB.TagId))
                               .Select(occurrence => new VisualGraph.GraphEdge(
                                           _nodeIndexById[occurrence.TagA.TagId],
                                           _nodeIndexById[occurrence.TagB.TagId],
                                           occurrence.NormalizedWeight))
                               .ToArray();

        // Co-occurrence weights carry no valence, so this presentation is unsigned.
        FinishGraph(tagList, nodes, graphEdges, signed: false,  warmStart: warmStart);
    }

    private void BuildRelationshipGraph(AnalysisFilter filter, CrossTypePair? crossType)
    {
        var tagsById = _project.LibraryManager.Registry.Tags.Items.ToDictionary(tag => tag.Id.Value);
        // Relationships are fetched once and the calculator runs twice. The first run, with no
        // types, feeds picker availability; the second, with the selected pair, gives the
        // displayed view. Both runs honor the filter's minimum frequency.
        var relationships = _service.RelationshipGraph(filter, SelectedGraphSource?.Layer);
        var unfiltered = AnalyticsRelationshipGraphCalculator.Calculate(relationships, null, null, filter.MinFrequency);

        this.UpdateTagTypeAvailability(unfiltered.Edges.Select(edge => (edge.From.TagTypeId, edge.To.TagTypeId)));

        var view = AnalyticsRelationshipGraphCalculator.Calculate(relationships,
                                                                  crossType?.Primary.Id.Value,
                                                                  crossType?.Secondary.Id.Value,
                                                                  filter.MinFrequency);

        this.FrequencySteps = view.FrequencySteps.ToArray();

        _nodeIndexById.Clear();
        var tagList = new List<BaseTag>();
        foreach (var relationship in view.Edges)
        {
            if (tagsById.TryGetValue(relationship.From.TagId, out var fromTag))
                RegisterNode(fromTag, tagList);
            if (tagsById.TryGetValue(relationship.To.TagId, out var toTag))
                RegisterNode(toTag, tagList);
        }

        var (nodes, warmStart) = this.CreateSeededNodes(tagList);

        var graphEdges = view.Edges
                             .Where(relationship => _nodeIndexById.ContainsKey(relationship.From.TagId) &&
                                                    _nodeIndexById.ContainsKey(relationship.To.TagId))
                             .Select(relationship => new VisualGraph.GraphEdge(
                                         _nodeIndexById[relationship.From.TagId],
                                         _nodeIndexById[relationship.To.TagId],
                                         relationship.NormalizedWeight,
                                         relationship.ValenceWeight))
                             .ToArray();

        // Signed because relationship edges also carry a ValenceWeight.
        FinishGraph(tagList, nodes, graphEdges, signed: true, warmStart: warmStart);
    }

    private void BuildLibraryLinksGraph(CrossTypePair? crossType, bool useNoteLinks)
    {
        // Trait lens choices are synced against the trait tree and link index only in TagLinks
        // mode. In NoteLinks mode they keep their state and are not applied.
        if (!useNoteLinks)
        {
            TraitLensChoiceFactory.Sync(
                this.TraitLensChoices,
                _project.LibraryManager.TraitRoot,
                _traitLinkIndex.Index(),
                this.OnTraitLensSelectionChanged);
            this.RecomputeTraitLensIndeterminateStates();
        }

        // One dataset capture serves both calculations. Without a type pair, the unfiltered view
        // is reused rather than recomputed.
        var dataset = _service.CaptureAnalyticsDataset();
        var unfiltered = useNoteLinks
                             ? AnalyticsNoteLinkGraphCalculator.Calculate(dataset, null, null)
                             : AnalyticsLibraryLinkGraphCalculator.Calculate(dataset, null, null);

        this.UpdateTagTypeAvailability(unfiltered.Edges.Select(edge => (edge.From.TagTypeId, edge.To.TagTypeId)));

        var view = crossType is { } pair
                       ? useNoteLinks
                             ? AnalyticsNoteLinkGraphCalculator.Calculate(
                                   dataset,
                                   pair.Primary.Id.Value,
                                   pair.Secondary.Id.Value)
                             : AnalyticsLibraryLinkGraphCalculator.Calculate(
                                   dataset,
                                   pair.Primary.Id.Value,
                                   pair.Secondary.Id.Value)
                       : unfiltered;

        // The trait lens narrows only TagLinks edges.
        IReadOnlyList<AnalyticsLinkGraphEdge> candidateEdges = useNoteLinks
                                 ? view.Edges
                                 : this.ApplyTraitLensFilter(view.Edges);

        var tagsById = _project.LibraryManager.Registry.Tags.Items.ToDictionary(tag => tag.Id.Value);
        _nodeIndexById.Clear();
        var tagList = new List<BaseTag>();
        foreach (var link in candidateEdges)
        {
            if (tagsById.TryGetValue(link.From.TagId, out var from)) RegisterNode(from, tagList);
            if (tagsById.TryGetValue(link.To.TagId, out var to)) RegisterNode(to, tagList);
        }

        var edges = candidateEdges
                    .Where(edge => _nodeIndexById.ContainsKey(edge.From.TagId) &&
                                   _nodeIndexById.ContainsKey(edge.To.TagId))
                    .Select(edge => new VisualGraph.GraphEdge(
                                _nodeIndexById[edge.From.TagId],
                                _nodeIndexById[edge.To.TagId],
                                edge.NormalizedWeight))
                    .ToArray();

        // Edges need only the indices RegisterNode already assigned, so here they are built before
        // the nodes are seeded.
        var (nodes, warmStart) = this.CreateSeededNodes(tagList);
        FinishGraph(tagList, nodes, edges, signed: false, warmStart: warmStart);
    }

    private void UpdateTagTypeAvailability(IEnumerable<(Guid PrimaryTypeId, Guid SecondaryTypeId)> edgeTypePairs)
    {
        // Materialized once because the pairs are enumerated twice. Primary availability is every
        // type at either end of any edge. Secondary availability is the types paired with the
        // selected primary, in either direction. Example: edges (A,B), (C,A) and (D,D) with
        // primary A allow secondary {B, C}; primary D allows only {D}; no primary allows all four.
        var pairs = edgeTypePairs.ToArray();
        var primaryTypeIds = pairs.SelectMany(pair => new[] { pair.PrimaryTypeId, pair.SecondaryTypeId })
                                  .ToHashSet();

        var primaryTypeId = this.SelectedGraphPrimaryType?.Type?.Id.Value;
        var secondaryTypeIds = primaryTypeId is { } id
                                   ? pairs.Where(pair => pair.PrimaryTypeId == id || pair.SecondaryTypeId == id)
                                          .Select(pair => pair.PrimaryTypeId == id ? pair.SecondaryTypeId : pair.PrimaryTypeId)
                                          .ToHashSet()
                                   : primaryTypeIds;

        // Entities that are not tag type choices, and choices with a null Type, always pass, so
        // the no-filter entry stays selectable.
        this.PrimaryTagTypeAvailability = entity => entity is not TagTypeChoice { Type: not null } choice ||
                                                    primaryTypeIds.Contains(choice.Type.Id.Value);
        this.SecondaryTagTypeAvailability = entity => entity is not TagTypeChoice { Type: not null } choice ||
                                                      secondaryTypeIds.Contains(choice.Type.Id.Value);
    }

    private IReadOnlyList<AnalyticsLinkGraphEdge> ApplyTraitLensFilter(IReadOnlyList<AnalyticsLinkGraphEdge> edges)
    {
        List<TraitLensChoice> selections = this.TraitLensChoices.Where(choice => choice.IsChecked).ToList();
        // With no checked lens entries there is no lens, and all edges pass unchanged.
        if (selections.Count == 0) return edges;

        var index = _traitLinkIndex.Index();
        var includedTagPairs = new HashSet<(Guid Source, Guid Target)>();
        // A folder choice contributes the edge facts for its folder, and any other kind
        // contributes those for its key. The facts of all selected choices are unioned.
        foreach (var choice in selections)
        {
            IEnumerable<TraitLinkEdgeFact> facts = choice.Kind == TraitLensEntryKind.Folder
                                                       ? index.EdgesForFolder(choice.EntityId)
                                                       : index.EdgesForKey(choice.EntityId);
            foreach (var fact in facts)
                includedTagPairs.Add(NormalizedTagPair(fact.SourceTagId, fact.TargetTagId));
        }

        return edges.Where(edge => includedTagPairs.Contains(NormalizedTagPair(edge.From.TagId, edge.To.TagId))).ToList();
    }

    private void RecomputeTraitLensIndeterminateStates()
    {
        // HashSet, not a list: each folder choice then probes its descendants
        // once each instead of rescanning the selected ids per descendant.
        var selectedIds = this.TraitLensChoices.Where(choice => choice.IsChecked)
                              .Select(choice => choice.EntityId)
                              .ToHashSet();

        foreach (var choice in this.TraitLensChoices)
        {
            if (choice.Kind != TraitLensEntryKind.Folder) continue;
            // A folder is indeterminate only when it is unchecked yet at least one descendant is
            // checked; a checked folder never is.
            choice.IsIndeterminate = !choice.IsChecked && choice.DescendantEntityIds.Any(selectedIds.Contains);
        }
    }

    /// <summary>
    /// Orders the two ids by Guid.CompareTo, so (a, b) and (b, a) yield the same tuple.
    /// </summary>
    private static (Guid Source, Guid Target) NormalizedTagPair(Guid a, Guid b) =>
        a.CompareTo(b) <= 0 ? (a, b) : (b, a);

    /// <summary>
    /// Seeds nodes on a circle clustered by tag type. Cached positions of
    /// surviving tags give a warm start.
    /// </summary>
    private (GraphNode[] Nodes, bool WarmStart) CreateSeededNodes(List<BaseTag> tagList)
    {
        // Group numbers follow the first appearance of each tag type in tagList. groupCount is at
        // least 1, so the angle division never divides by zero on an empty list.
        var typeGroups = new Dictionary<TagType, int>();
        foreach (var tag in tagList)
            if (!typeGroups.ContainsKey(tag.Type)) typeGroups[tag.Type] = typeGroups.Count;
        var groupCount = Math.Max(typeGroups.Count, 1);
        const double clusterJitter = 72;

        var nodes = new GraphNode[tagList.Count];
        // Fixed seed: the same tag list and the same cache contents seed the same positions on
        // every rebuild.
        var random = new Random(42);
        var survivedWarm = 0;
        for (var i = 0; i < tagList.Count; i++)
        {
            var tag = tagList[i];
            var group = typeGroups[tag.Type];
            // Each group gets an anchor on a circle of radius _appliedSeedRadius. Example: three
            // groups at radius 300 put group 1 at 120 degrees, with its anchor at (-150, about
            // 260).
            var angle = group / (double)groupCount * Math.PI * 2;
            var seedX = Math.Cos(angle) * _appliedSeedRadius;
            var seedY = Math.Sin(angle) * _appliedSeedRadius;
            // Character tags get mass 1.5 and every other tag gets 1.
            var cohesionMass = tag is Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag ? 0.5 : 0;

            double positionX, positionY;
            if (_cachedPositionsByTagId.TryGetValue(tag.Id.Value, out var cached))
            {
                positionX = cached.X;
                positionY = cached.Y;
                survivedWarm++;
            }
            else
            {
                // A node without a cached position lands within 36 units of its group anchor on
                // each axis, because the jitter is 72 times a value in [-0.5, 0.5).
                positionX = seedX + (random.NextDouble() - 0.5) * clusterJitter;
                positionY = seedY + (random.NextDouble() - 0.5) * clusterJitter;
            }

            nodes[i] = new GraphNode
            {
                Id = tag.Id.Value,
                X = positionX,
                Y = positionY,
                Mass = 1 + cohesionMass,
                Radius = 18,
                Weight = 0,
                Group = group,
                AnchorX = seedX,
                AnchorY = seedY
            };
        }

        // A warm start needs at least 90% of nodes to reuse cached positions. Nine of ten
        // qualifies, eight of ten does not, and an empty list never does.
        var warmStart = tagList.Count > 0 && survivedWarm / (double)tagList.Count >= 0.9;
        return (nodes, warmStart);
    }

    /// <summary>
    /// Node Weight is the weighted degree of each node.
    /// </summary>
    private void FinishGraph(
        List<BaseTag> tagList,
        GraphNode[] nodes,
        GraphEdge[] edges,
        bool signed,
        bool warmStart)
    {
        // Weights go into the nodes before the presentation is built, so HasSameLayoutInput sees
        // them and a change in degree counts as a layout change.
        var weights = GraphCentrality.WeightedDegree(edges, nodes.Length);
        for (var i = 0; i < nodes.Length; i++)
            nodes[i].Weight = weights[i];

        var betweenness = GraphCentrality.Betweenness(edges, nodes.Length);
        // Labels and colors are projected from tagList in order, so they line up with node
        // indices.
        var labels = tagList.Select(tag => tag.Name).ToArray();
        var colors = tagList.Select(tag => tag.Color.BodyColor).ToArray();
        var presentation = new GraphPresentation(nodes, edges, labels, colors, betweenness, signed, warmStart);
        var previous = this.GraphPresentation;
        // If nothing forced a refit and the rebuild reproduced the previous layout inputs, the
        // settled and pending marks move to the new object, and an identical rebuild neither
        // refits nor restarts settling. Otherwise both marks are dropped, and the new presentation
        // becomes pending only if a fit was requested.
        var preserveSettledState = !_settleFitForced &&
                                   previous is not null && HasSameLayoutInput(previous, presentation);

        if (preserveSettledState)
        {
            if (ReferenceEquals(_settledPresentation, previous))
                _settledPresentation = presentation;
            if (ReferenceEquals(_pendingSettleFitPresentation, previous))
                _pendingSettleFitPresentation = presentation;
        }
        else
        {
            _settledPresentation = null;
            _pendingSettleFitPresentation = null;
            if (_settleFitRequested)
                _pendingSettleFitPresentation = presentation;
        }

        // Requests are consumed by this build whichever branch ran.
        _settleFitRequested = false;
        _settleFitForced = false;
        this.GraphPresentation = presentation;
        // Pruning after publishing keeps cached positions only for tags in the new graph.
        this.PruneStalePositionCache(tagList);
    }

    private static bool HasSameLayoutInput(GraphPresentation previous, GraphPresentation next)
    {
        // Compares inputs in index order, node by node and edge by edge, so the same tags in a
        // different order count as different. Colors, betweenness and node X and Y are not
        // compared.
        if (previous.SignedEdges != next.SignedEdges ||
            previous.Nodes.Length != next.Nodes.Length ||
            previous.Edges.Length != next.Edges.Length ||
            previous.Labels.Length != next.Labels.Length)
            return false;

        for (var i = 0; i < previous.Nodes.Length; i++)
        {
            var previousNode = previous.Nodes[i];
            var nextNode = next.Nodes[i];
            if (previousNode.Id != nextNode.Id ||
                previousNode.Mass != nextNode.Mass ||
                previousNode.Radius != nextNode.Radius ||
                previousNode.Weight != nextNode.Weight ||
                previousNode.Group != nextNode.Group ||
                previousNode.AnchorX != nextNode.AnchorX ||
                previousNode.AnchorY != nextNode.AnchorY ||
                previous.Labels[i] != next.Labels[i])
                return false;
        }

        for (var i = 0; i < previous.Edges.Length; i++)
        {
            var previousEdge = previous.Edges[i];
            var nextEdge = next.Edges[i];
            if (previousEdge.SourceIndex != nextEdge.SourceIndex ||
                previousEdge.TargetIndex != nextEdge.TargetIndex ||
                previousEdge.Weight != nextEdge.Weight ||
                previousEdge.ValenceWeight != nextEdge.ValenceWeight)
                return false;
        }

        return true;
    }

    private void OnTraitLensSelectionChanged()
    {
        this.RebuildGraphAndSettleFit();
    }

    /// <summary>
    /// Drop cached positions for tags that have left the graph, so the cache stays
    /// proportional to what is currently plottable.
    /// </summary>
    private void PruneStalePositionCache(List<BaseTag> tagList)
    {
        if (_cachedPositionsByTagId.Count == 0) return;
        var retained = new HashSet<Guid>(tagList.Count);
        foreach (var tag in tagList) retained.Add(tag.Id.Value);

        // Stale ids are collected first, because removing from a Dictionary while enumerating its
        // Keys throws.
        List<Guid>? stale = null;
        foreach (var id in _cachedPositionsByTagId.Keys)
        {
            if (retained.Contains(id)) continue;
            (stale ??= []).Add(id);
        }

        if (stale is null) return;
        foreach (var id in stale) _cachedPositionsByTagId.Remove(id);
    }

    internal void CachePublishedPositions(GraphPresentation source, IReadOnlyList<PointD> positions)
    {
        // Positions are accepted only for the currently published presentation and only when there
        // is exactly one per node, matched by index.
        if (!ReferenceEquals(this.GraphPresentation, source) || source.Nodes.Length != positions.Count)
            return;

        for (var i = 0; i < source.Nodes.Length; i++)
        {
            var position = positions[i];
            // Each position goes into the id-keyed cache for future seeding and into the live
            // node, so the current presentation holds the published layout.
            _cachedPositionsByTagId[source.Nodes[i].Id] = position;
            source.Nodes[i].X = position.X;
            source.Nodes[i].Y = position.Y;
        }
    }

    /// <summary>True once every plottable tag has a cached position.</summary>
    internal bool HasFullyWarmedPositions
    {
        get
        {
            var nodes = this.GraphPresentation?.Nodes;
            // A missing or empty graph is never reported as warmed.
            if (nodes is null || nodes.Length == 0) return false;
            foreach (var node in nodes)
                if (!_cachedPositionsByTagId.ContainsKey(node.Id)) return false;
            return true;
        }
    }

    private void RegisterNode(BaseTag tag, List<BaseTag> tagList)
    {
        // The first registration wins. The stored index is the tag's position in tagList, which
        // keeps the two aligned.
        if (_nodeIndexById.ContainsKey(tag.Id.Value)) return;
        _nodeIndexById[tag.Id.Value] = tagList.Count;
        tagList.Add(tag);
    }

    partial void OnIsSecondGraphTypeShownChanged(bool value)
    {
        // After construction, each selector change first raises ManualSelectorChanged and then
        // rebuilds with a forced refit.
        if (_initialized) ManualSelectorChanged?.Invoke();
        if (_initialized) RebuildGraphAndSettleFit();
    }

    partial void OnSelectedGraphSourceChanged(GraphSourceChoice value)
    {
        if (_initialized) ManualSelectorChanged?.Invoke();
        // Cleared even during construction, because the cached co-occurrence graph was fetched for
        // the previous source layer.
        _unfilteredCoOccurrenceGraph = null;
        if (_initialized) RebuildGraphAndSettleFit();
    }

    partial void OnSelectedGraphModeChanged(GraphModeChoice value)
    {
        if (_initialized) ManualSelectorChanged?.Invoke();
        // IsGraphSourceApplicable is not in the generated notification list for the mode property,
        // so it is raised here.
        OnPropertyChanged(nameof(IsGraphSourceApplicable));
        _unfilteredCoOccurrenceGraph = null;
        if (_initialized) RebuildGraphAndSettleFit();
    }

    partial void OnSelectedGraphPrimaryTypeChanged(TagTypeChoice? value)
    {
        // Type changes keep _unfilteredCoOccurrenceGraph, because that cache is computed without
        // any type pair.
        if (_initialized) ManualSelectorChanged?.Invoke();
        if (_initialized) RebuildGraphAndSettleFit();
    }

    partial void OnSelectedGraphSecondaryTypeChanged(TagTypeChoice? value)
    {
        if (_initialized) ManualSelectorChanged?.Invoke();
        if (_initialized) RebuildGraphAndSettleFit();
    }
}
