/*
 * Composes the Analytics page. The constructor wires a project, settings and mutation events into
 * one shared AnalysisService, a tag peek session and a scene edit session (built here when none is
 * injected), and eighteen panes kept in _panes. Panes get callbacks back into this class, such as
 * the x-axis group builders, the drill-in apply and retire actions and live reads of the selector
 * properties, so they see the current choices each time they query. The builders read
 * _currentFilter, so they expect a recompute to have run first. Construction order matters: panes
 * exist before the mutation subscription, and _initialized turns true just before the first
 * Recompute(true).
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Stats;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Tension;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Threads;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon.Scope;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Analytics.Metrics;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// Composer for the Analytics page: owns the shared analysis filter and the result panes,
/// plus the docked scene edit and tag peek sessions that back their previews.
/// </summary>
public partial class AnalyticsViewModel : NavigableSectionViewModel, IAmbientRendererSource
{
	private const int GuidDisplayChars = 8;

	/// <summary>Trailing-edge debounce window for recomputes.</summary>
	private const int RecomputeDebounceMs = 300;

	/// <summary>
	/// False until construction completes. The <c>On…Changed</c> re-filter handlers can fire
	/// while the <c>[ObservableProperty]</c> initial values are applied, so they guard on this.
	/// </summary>
	private readonly bool _initialized;

	/// <summary>The library-mutation fan-out this instance subscribes to.</summary>
	private readonly IMutationEvents _mutationEvents;

	/// <summary>Current backing workspace.</summary>
	private WorkspaceManager _workspace;

	/// <summary>
	/// Registration returned when OnAfterMutation is subscribed to every mutation interest in the
	/// constructor.
	/// </summary>
	private readonly IDisposable _mutationSubscription;

	/// <summary>True when <see cref="EditSession"/> was constructed here (no injected session) and
	/// so is ours to dispose.</summary>
	private readonly bool _ownsEditSession;

	/// <summary>True when <see cref="Peek"/> was constructed here (no injected session) and so is
	/// ours to dispose.</summary>
	private readonly bool _ownsPeek;
	/// <summary>
	/// Every pane built in the constructor, in registration order. It is exposed read-only as
	/// AnalyticsPanes, and its chart-pane subset gets the drill-in retire hook.
	/// </summary>
	private readonly List<IAnalyticsPane> _panes = new();

	/// <summary>
	/// A set, so a pane is held at most once however often it is marked; exposed read-only as
	/// DirtyPanes.
	/// </summary>
	private readonly HashSet<IAnalyticsPane> _dirtyPanes = new();

	private bool _canonicalSelectorsDirty;

	private readonly ProjectManager _project;

	/// <summary>
	/// Single-slot debouncer for filter recomputes: it drops the early ticks of a burst and
	/// fires once after the interaction settles <see cref="RecomputeDebounceMs"/>.
	/// </summary>
	private readonly DispatcherDebouncer _recomputeDebouncer;
	private bool _isTornDown;

	private readonly AnalysisService _service;
	private readonly ISettingsService _settings;

	/// <summary>
	/// Backing field for ActiveNavigationSection; it changes only through that setter's SetProperty
	/// call.
	/// </summary>
	private ReorderableNavigationItem? _activeNavigationSection;

	/// <summary>
	/// Index of the section whose panels are currently shown.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AxisApplies))]
	[NotifyPropertyChangedFor(nameof(SceneScopeApplies))]
	[NotifyPropertyChangedFor(nameof(TimelineScopeApplies))]
	private int _activeSectionIndex;

	[ObservableProperty]
	private int _activeArcsTabIndex;

	/// <summary>
	/// Selected tab within the Presence section.
	/// </summary>
	[ObservableProperty]
	private int _activePresenceTabIndex;

	/// <summary>
	/// Selected tab within the Timelines group.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TimelineScopeApplies))]
	[NotifyPropertyChangedFor(nameof(AxisApplies))]
	private int _activeTimelinesTabIndex;

	/// <summary>
	/// Selected tab within the Outcomes group.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AxisApplies))]
	private int _activeOutcomesTabIndex;

	/// <summary>
	/// The tag type the Outcomes group reads from; the outcome and consequence-chain panes
	/// query it through their tag-type callbacks.
	/// </summary>
	[ObservableProperty]
	private TagTypeChoice? _selectedOutcomesTagType;

	/// <summary>
	/// Selected tab within the Draft group.
	/// </summary>
	[ObservableProperty]
	private int _activeManuscriptTabIndex;

	/// <summary>
	/// Selected tab within the Goals group.
	/// </summary>
	[ObservableProperty]
	private int _activeGoalsTabIndex;

	/// <summary>
	/// When true, result-producing views restrict themselves to character tags.
	/// </summary>
	[ObservableProperty]
	private bool _charactersOnly;

	/// <summary>Last-applied filter snapshot. <c>null</c> until the first recompute runs.</summary>
	private AnalysisFilter? _currentFilter;

	private bool _isActiveSection;
	private bool _isGoalsSurfaceActive;

	/// <summary>
	/// The frequency floor for analytical surfaces.
	/// </summary>
	[ObservableProperty]
	private int _minFrequency;

	/// <summary>
	/// When true, results are restricted to what is drawn in the current viewport.
	/// </summary>
	[ObservableProperty]
	private bool _onScreenOnly;

	/// <summary>
	/// The selected tag type facet.
	/// </summary>
	[ObservableProperty]
	private TagType? _selectedTagType;

	/// <summary>
	/// Changing it also raises AxisLabel, which reads "Chronological" when true and "Narrative"
	/// when false; ConsequenceChainPane reads it live through a callback.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(AxisLabel))]
	private bool _useChronologyAxis;

	private IReadOnlyList<DrillInSurface>? _drillInSurfaces;

	private DrillInSnapshot _drillInSnapshot;

	private bool _isDrillInTransition;

	/// <summary>
	/// Read live by the heatmap and frequency-bar panes; when null they fall back to
	/// FrequencySortKey.SceneCount.
	/// </summary>
	[ObservableProperty]
	private FrequencySortChoice? _selectedFrequencySortKey;

	/// <summary>
	/// Read live by the heatmap and frequency-bar panes; when null they get a null type and false
	/// for note references.
	/// </summary>
	[ObservableProperty]
	private PresenceScopeChoice? _selectedPresenceScope;

	private Func<IPickerEntity, bool>? _presenceScopeAvailability;

	private const int MinFrequencyCeiling = 50;

	/// <summary>
	/// Seeded from TimelineChooser.SelectedTimeline in the constructor; GraphPane reads and writes
	/// the selection through its SelectedTimeline callbacks.
	/// </summary>
	private TimelineView? _selectedTimeline;

	private Func<IPickerEntity, bool>? _resultsTagTypeAvailability;

	private TimelineView? _selectedPathTimeline;

	private bool _synchronizingResultsComparisons;
	private bool _resultsTimelineSelectionInitialized;

	/// <summary>
	/// The workspace the timeline choosers were built against, recorded right after they are built.
	/// </summary>
	private WorkspaceManager _timelineChooserWorkspace;

	/// <summary>
	/// Null peek or edit sessions are created here and flagged as owned. The navigation callbacks
	/// and requestFlush may stay null. project is not null-checked, but it is dereferenced at once,
	/// so a null project throws before any pane exists.
	/// </summary>
	public AnalyticsViewModel(
			ProjectManager project,
			LibraryViewModel library,
			ISettingsService settings,
			IMutationEvents mutationEvents,
			AmbientRenderer ambientRenderer,
			TagPeekSession? peekSession = null,
			SceneEditSession? editSession = null,
			Action<SceneId>? navigateToScene = null,
			Action<TagId>? navigateToTag = null,
			Action? requestFlush = null)
		: base(new[] { "Analytics", "Workspace", "Corkboard", "Library", "Map" }, "Analytics")
	{
		_project = project;
		_workspace = project.WorkspaceManager;
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
		AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
		// Computed once here from whether the workspace has choice focuses.
		HasTimelines = project.WorkspaceManager.HasChoiceFocuses();
		BuildNavigationSections();
		Library = library;

		// Peek must exist before EditSession, which is built with Peek and Peek.Slot.
		_ownsPeek = peekSession is null;
		Peek = peekSession ?? new TagPeekSession(library, new DockedEditorSlot(_settings), _mutationEvents, library.WindowFactory);

		_ownsEditSession = editSession is null;
		EditSession = editSession ?? new SceneEditSession(project, library, Peek, () => { }, Peek.Slot, _mutationEvents);

		NavigateToScene = navigateToScene;
		NavigateToTag = navigateToTag;

		// One service instance is handed to every pane that takes one, so they all query the same
		// library manager and recycle bin.
		_service = new AnalysisService(project.LibraryManager, project.LibraryRecycleBin);
		// Gets the drill-in apply and retire callbacks and is the source of the page's
		// CommandManager override.
		CoveragePane = new CoveragePaneViewModel(
				project,
				_service,
				_settings,
				_mutationEvents,
				OpenSceneInEditor,
				Peek.OpenTagPeekForTag,
				ApplyDrillIn,
				RetireDrillIn,
				NavigateToWorkspaceTarget,
				Peek.OpenNotePeekForNote);

		// Each scheduled tick restarts the 300 ms window, and OnRecomputeDebounceElapsed runs once
		// after the last tick.
		_recomputeDebouncer = new DispatcherDebouncer(TimeSpan.FromMilliseconds(RecomputeDebounceMs), OnRecomputeDebounceElapsed);

		TimelineChooser = BuildScopeTimelineChooser();
		PathTimelineChooser = BuildPathTimelineChooser();
		_timelineChooserWorkspace = project.WorkspaceManager;
		_selectedTimeline = TimelineChooser.SelectedTimeline;
		// Filled in place, so the panes that receive AvailableTimelines below all hold this same
		// collection instance.
		CollectionSync.SyncInPlace(AvailableTimelines, project.TimelineManager.Enumerate(project.WorkspaceManager, 5000));

		// The change callback always retires any drill-in but only recomputes once _initialized is
		// true, so a change raised during construction cannot recompute before the panes exist.
		FolderPicker = new FolderScopePickerVm(
				project.LibraryManager.StoryScenePosition,
				() =>
				{
					RetireDrillIn();
					if (_initialized)
					{
						Recompute(false);
					}
				},
				false,
				false);

		// Must run before GraphPane and RelationshipPane are built, since both are handed
		// TagTypeChoices.
		PopulateSelectorChoices(project);

		GraphPane = new GraphPaneViewModel(
				project,
				_service,
				Peek,
				TagTypeChoices,
				AvailableTimelines,
				timeline => SelectedTimeline = timeline,
				() => SelectedTimeline,
				_settings);

		// Like the metric, fortune and relationship panes, it is given the _workspace instance
		// current at this point.
		ThreadTimelinePane = new ThreadTimelinePaneViewModel(
				project,
				_service,
				_workspace,
				AvailableTimelines,
				OpenSceneInEditor,
				EditSession.Dismiss,
				EditSession,
				BuildXAxisGroupsForSceneIds,
				_settings);

		// Groups its x axis per series point through BuildXAxisGroups, on the filter's axis.
		MetricPane = new MetricPaneViewModel(
				project,
				_service,
				_workspace,
				AvailableTimelines,
				OpenSceneInEditor,
				EditSession.Dismiss,
				EditSession,
				BuildXAxisGroups,
				_settings);

		// CaptureFocusGraph is bound as a method group to the workspace held at this moment.
		TimelinePane = new TimelinePaneViewModel(
				BuildTreeModel,
				Peek.OpenTagPeekForTag,
				_workspace.CaptureFocusGraph,
				true,
				"Add scenes to your workspace to map its branching timeline structure here.");

		// The two outcome panes differ only in the final flag (false here, true for
		// RelationshipOutcomesPane). Both read SelectedOutcomesTagType live, so a new choice shows
		// at their next query.
		OutcomesPane = new EndingFortunePaneViewModel(
				project,
				_service,
				ResolveOutcomeTimelines,
				() => SelectedOutcomesTagType?.Type,
				OpenSceneInEditor,
				Peek.OpenTagPeekForTag,
				false);

		RelationshipOutcomesPane = new EndingFortunePaneViewModel(
				project,
				_service,
				ResolveOutcomeTimelines,
				() => SelectedOutcomesTagType?.Type,
				OpenSceneInEditor,
				Peek.OpenTagPeekForTag,
				true);

		ConsequenceChainPane = new ConsequenceChainPaneViewModel(
				BuildConsequenceChains,
				project.LibraryManager.Registry,
				project.LibraryManager.OutcomeRegistry,
				() => SelectedOutcomesTagType?.Type,
				() => UseChronologyAxis,
				OpenSceneInEditor,
				Peek.OpenTagPeekForTag,
				new LibraryDefinitionResolver(project.LibraryManager, project.LibraryRecycleBin, null));

		// Uses the narrative builder, so its axis stays SceneAxis.Discourse whatever
		// UseChronologyAxis is.
		NonlinearOrderPane = new NonlinearOrderPaneViewModel(
				_service,
				OpenSceneInEditor,
				BuildNarrativeXAxisGroupsForSceneIds,
				_settings);

		FortunePane = new FortunePaneViewModel(
				project,
				_service,
				_workspace,
				AvailableTimelines,
				OpenSceneInEditor,
				EditSession.Dismiss,
				EditSession,
				BuildXAxisGroupsForBeats,
				_settings);

		RelationshipPane = new RelationshipPaneViewModel(
				project,
				_service,
				_workspace,
				AvailableTimelines,
				TagTypeChoices,
				OpenSceneInEditor,
				EditSession.Dismiss,
				EditSession,
				BuildXAxisGroupsForBeats,
				_settings);

		// Its callbacks read SelectedPresenceScope and SelectedFrequencySortKey each time they are
		// called, so it always sees the current choice.
		HeatmapPane = new HeatmapPaneViewModel(
				_service,
				() => SelectedPresenceScope?.Type,
				() => SelectedPresenceScope?.IsNoteReferences ?? false,
				() => SelectedFrequencySortKey?.Key ?? FrequencySortKey.SceneCount,
				OpenSceneInEditor,
				Peek.OpenTagPeekForTag);

		FrequencyBarsPane = new FrequencyBarsPaneViewModel(
				_service,
				() => SelectedPresenceScope?.Type,
				() => SelectedPresenceScope?.IsNoteReferences ?? false,
				() => SelectedFrequencySortKey?.Key ?? FrequencySortKey.SceneCount,
				Peek.OpenTagPeekForTag);

		UsagePane = new UsagePaneViewModel(project);
		StatsPane = new StatsOverviewPaneViewModel(project);
		// requestFlush is passed through as given and may be null.
		GoalsPane = new GoalsPaneViewModel(project, requestFlush, _mutationEvents);

		DraftPane = new DraftOverviewPaneViewModel(
				_service,
				project.LibraryManager,
				new LibraryDefinitionResolver(project.LibraryManager, project.LibraryRecycleBin, null),
				OpenSceneInEditor,
				EditSession.Dismiss,
				BuildXAxisGroupsForSceneIds,
				_settings);

		TagPassagesPane = new TagPassagesPaneViewModel(project, _service, Peek, OpenSceneInEditor);

		// Eighteen panes are registered; this order is the order AnalyticsPanes exposes.
		_panes.Add(GraphPane);
		_panes.Add(ThreadTimelinePane);
		_panes.Add(MetricPane);
		_panes.Add(TimelinePane);
		_panes.Add(OutcomesPane);
		_panes.Add(RelationshipOutcomesPane);
		_panes.Add(ConsequenceChainPane);
		_panes.Add(NonlinearOrderPane);
		_panes.Add(FortunePane);
		_panes.Add(RelationshipPane);
		_panes.Add(DraftPane);
		_panes.Add(TagPassagesPane);
		_panes.Add(HeatmapPane);
		_panes.Add(FrequencyBarsPane);
		_panes.Add(UsagePane);
		_panes.Add(StatsPane);
		_panes.Add(GoalsPane);
		_panes.Add(CoveragePane);

		// The four panes not covered by the chart-pane loop are hooked explicitly, so a manual
		// selector change in any of them retires the drill-in.
		GraphPane.ManualSelectorChanged = RetireDrillIn;
		TimelinePane.ManualSelectorChanged = RetireDrillIn;
		DraftPane.ManualSelectorChanged = RetireDrillIn;
		TagPassagesPane.ManualSelectorChanged = RetireDrillIn;
		foreach (ChartPaneViewModelBase chartPane in _panes.OfType<ChartPaneViewModelBase>())
		{
			chartPane.ManualSelectorChanged = RetireDrillIn;
		}

		// Runs after all panes exist and before the subscription, so mutation callbacks never see
		// half-built choices.
		RefreshResultsTimelineChoices();
		// Subscribed only once every pane is built, so OnAfterMutation never meets a partly wired
		// page.
		_mutationSubscription = _mutationEvents.Subscribe(MutationInterest.Everything, OnAfterMutation);
		// Set after all wiring so the guarded change handlers and the folder-picker callback start
		// acting only from here; the first recompute follows at once.
		_initialized = true;
		Recompute(true);
	}

	public AmbientRenderer AmbientRenderer { get; }

	public ObservableCollection<ReorderableNavigationItem> NavigationSections { get; } = new();

	public IReorderTarget NavigationSectionReorderTarget { get; private set; }

	/// <summary>
	/// The navigation item of the shown section; setting it also moves
	/// <see cref="ActiveSectionIndex"/> to the item's content index.
	/// </summary>
	public ReorderableNavigationItem? ActiveNavigationSection
	{
		get => _activeNavigationSection;
		set
		{
			// Returns when the value is unchanged or null, so a null selection leaves
			// ActiveSectionIndex where it was.
			if (!SetProperty(ref _activeNavigationSection, value) || value is null)
			{
				return;
			}

			// Moving the index also raises AxisApplies, SceneScopeApplies and TimelineScopeApplies
			// through its notify attributes.
			ActiveSectionIndex = value.ContentIndex;
		}
	}

	public TagPeekSession Peek { get; }

	/// <summary>
	/// The page's command manager is the coverage pane's.
	/// </summary>
	public override CommandManager CommandManager => CoveragePane.CommandManager;

	public string AxisLabel => UseChronologyAxis ? "Chronological" : "Narrative";

	/// <summary>
	/// True for sections 1 and 2. Section 3 also needs timelines tab 1 and outcomes tab 2 together.
	/// Example: section 3, timelines tab 1, outcomes tab 0 gives false.
	/// </summary>
	public bool AxisApplies
	{
		get
		{
			var sec = ActiveSectionIndex;
			var applies = sec is 1 or 2
					|| (sec == 3 && ActiveTimelinesTabIndex == 1 && ActiveOutcomesTabIndex == 2);

			return applies;
		}
	}

	/// <summary>
	/// False only for sections 3 and 6. Example: section 5 gives true and section 6 gives false.
	/// </summary>
	public bool SceneScopeApplies
	{
		get
		{
			var sec = ActiveSectionIndex;
			var applies = sec != 3 && sec != 6;

			return applies;
		}
	}

	/// <summary>
	/// Mirrors SceneScopeApplies. ActiveTimelinesTabIndex raises it, though its value does not
	/// depend on that tab.
	/// </summary>
	public bool TimelineScopeApplies => SceneScopeApplies;

	public Action<SceneId>? NavigateToScene { get; set; }

	public Action<TagId>? NavigateToTag { get; set; }

	public SceneEditSession EditSession { get; }

	internal LibraryManager LibraryManager => _project.LibraryManager;

	internal LibraryViewModel Library { get; }

	public GraphPaneViewModel GraphPane { get; }

	public ThreadTimelinePaneViewModel ThreadTimelinePane { get; }

	public MetricPaneViewModel MetricPane { get; }

	public FortunePaneViewModel FortunePane { get; }

	public RelationshipPaneViewModel RelationshipPane { get; }

	public HeatmapPaneViewModel HeatmapPane { get; }

	public FrequencyBarsPaneViewModel FrequencyBarsPane { get; }

	public UsagePaneViewModel UsagePane { get; }

	public StatsOverviewPaneViewModel StatsPane { get; }

	public GoalsPaneViewModel GoalsPane { get; }

	public CoveragePaneViewModel CoveragePane { get; }

	public DraftOverviewPaneViewModel DraftPane { get; }

	public TagPassagesPaneViewModel TagPassagesPane { get; }

	public FolderScopePickerVm FolderPicker { get; }

	/// <summary>
	/// The metric x-stretch is bounded between 0.5 and 6.0.
	/// </summary>
	public double MetricXStretchMin => 0.5;

	public double MetricXStretchMax => 6.0;

	internal IReadOnlyList<IAnalyticsPane> AnalyticsPanes => _panes;

	internal IReadOnlySet<IAnalyticsPane> DirtyPanes => _dirtyPanes;

	/// <summary>Axis groups for a metric series: each point spans its own x slot.</summary>
	private IReadOnlyList<XAxisSpan>? BuildXAxisGroups(IReadOnlyList<MetricPoint> series, int maxLayers)
	{
		// An empty series yields null rather than an empty group list.
		if (series.Count == 0)
		{
			return null;
		}

		var spans = new Dictionary<SceneId, (int First, int Last)>(series.Count);
		for (int i = 0; i < series.Count; i++)
		{
			// TryAdd keeps only a scene's first index. Example: scenes A, B, A give A (0,0) and B
			// (1,1), while series.Count of 3 is still passed as the total.
			spans.TryAdd(new SceneId(series[i].SceneId), (i, i));
		}

		// _currentFilter is dereferenced here, so it has to be set by a recompute before any pane
		// calls this.
		return XAxisSpanBuilder.Build(
				spans,
				_project.LibraryManager.StoryScenePosition,
				_project.WorkspaceManager,
				_currentFilter!.Axis,
				series.Count,
				maxLayers);
	}

	/// <summary>Axis groups for development beats: each scene spans the first to the last
	/// beat that falls on it.</summary>
	private IReadOnlyList<XAxisSpan>? BuildXAxisGroupsForBeats(IReadOnlyList<DevelopmentShift>? beats, int maxLayers)
	{
		// A null or empty beat list yields null.
		if (beats is null || beats.Count == 0)
		{
			return null;
		}

		// Beat SceneIndex values index into the scene order produced under the current filter.
		var orderedScenes = _service.OrderedSceneIds(_currentFilter);
		var spans = new Dictionary<SceneId, (int First, int Last)>();
		for (int i = 0; i < beats.Count; i++)
		{
			int sceneIndex = beats[i].SceneIndex;
			// Out-of-range scene indices are skipped, but those beats still count in beats.Count
			// and keep their positions.
			if (sceneIndex < 0 || sceneIndex >= orderedScenes.Count)
			{
				continue;
			}

			var sceneId = new SceneId(orderedScenes[sceneIndex]);
			// Widens an existing span to cover beat i. Example: beats on scene indices 2, 2, 5
			// give the scene at 2 the span (0,1) and the scene at 5 the span (2,2).
			spans[sceneId] = spans.TryGetValue(sceneId, out var span)
					? (Math.Min(span.First, i), Math.Max(span.Last, i))
					: (i, i);
		}

		return XAxisSpanBuilder.Build(
				spans,
				_project.LibraryManager.StoryScenePosition,
				_project.WorkspaceManager,
				_currentFilter!.Axis,
				beats.Count,
				maxLayers);
	}

	/// <summary>
	/// Uses the current filter's axis, so it also needs a recompute to have set _currentFilter.
	/// </summary>
	private IReadOnlyList<XAxisSpan>? BuildXAxisGroupsForSceneIds(IReadOnlyList<SceneId> sceneIds, int maxLayers)
	{
		return BuildXAxisGroupsForSceneIds(sceneIds, maxLayers, _currentFilter!.Axis);
	}

	/// <summary>
	/// Always groups on SceneAxis.Discourse, whatever axis the filter holds.
	/// </summary>
	private IReadOnlyList<XAxisSpan>? BuildNarrativeXAxisGroupsForSceneIds(IReadOnlyList<SceneId> sceneIds, int maxLayers)
	{
		return BuildXAxisGroupsForSceneIds(sceneIds, maxLayers, SceneAxis.Discourse);
	}

	private IReadOnlyList<XAxisSpan>? BuildXAxisGroupsForSceneIds(IReadOnlyList<SceneId> sceneIds, int maxLayers, SceneAxis axis)
	{
		// An empty list yields null.
		if (sceneIds.Count == 0)
		{
			return null;
		}

		var spans = new Dictionary<SceneId, (int First, int Last)>(sceneIds.Count);
		for (int i = 0; i < sceneIds.Count; i++)
		{
			// As with metric series, a repeated scene keeps the span of its first position only.
			spans.TryAdd(sceneIds[i], (i, i));
		}

		return XAxisSpanBuilder.Build(
				spans,
				_project.LibraryManager.StoryScenePosition,
				_project.WorkspaceManager,
				axis,
				sceneIds.Count,
				maxLayers);
	}
}
