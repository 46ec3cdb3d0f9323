/*
 * This is the construction and wiring part of the Library view-model. There are two construction
 * paths. The project path takes the library, workspace, recycle bin, undo history, map, corkboard
 * and timeline manager from a ProjectManager. The standalone path works over one LibraryManager
 * with its own workspace and recycle bin and no map or corkboard. Both paths check the injected
 * services for null, create the view-state and expansion stores, and subscribe to mutation events
 * through one subscription bag that Teardown releases. Timeline, focus and connection mutations
 * rebuild the timeline chooser, and the previous selection is carried over by matching its id. The
 * file also holds scene creation, delete eligibility and the start of an inline rename.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Naming;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Library.ViewModels.Tree;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    public partial class LibraryViewModel : UndoableViewModelBase,
        IBackgroundNoteReferenceCatalog, IHistoryViewModel,
        IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget,
        IFocusSceneSwitchHost
    {
        internal ILiveEditCommitRegistry? LiveEditCommits { get; }
        /// <summary>
        /// With no delegate supplied this reads as live (true); when a delegate is given, it is
        /// invoked on every read, so the value can change over the instance's lifetime.
        /// </summary>
        internal bool IsLive => _isLive?.Invoke() ?? true;
        internal MapManager? ProjectMap => _map;
        /// <summary>
        /// Copies the field into a local, so the returned delegate yields the instance seen at call
        /// time. With no corkboard it returns null rather than a delegate that yields null, so
        /// callers can test for absence directly.
        /// </summary>
        private Func<CorkboardManager?>? ResolveCorkboardOrNull()
        {
            var corkboard = _corkboard;
            return corkboard is null ? null : () => corkboard;
        }
        /// <summary>
        /// Same snapshot pattern as the corkboard resolver: null when the map field is null,
        /// otherwise a delegate that returns the captured map.
        /// </summary>
        private Func<MapManager?>? ResolveMapOrNull()
        {
            var map = _map;
            return map is null ? null : () => map;
        }

        // -------------------------------------------------------------------
        // Observable state
        // -------------------------------------------------------------------

        /// <summary>
        /// Bound to the Timeline drawer's chooser. Rebuilt whenever the
        /// project's timeline set changes so the Timeline drawer's
        /// dropdown tracks without leaving the Library.
        /// </summary>
        public TimelineChooserVm? TimelineChooser { get; private set; }

        /// <summary>
        /// Derived from SelectedTimeline on every read; it has no backing field.
        /// </summary>
        public bool HasSelectedTimeline => SelectedTimeline is not null;

        /// <summary>
        /// Delegates to the Guid overload with a freshly generated id for the expansion-state
        /// store, so each instance built this way gets its own store key.
        /// </summary>
        public LibraryViewModel(
            ProjectManager project,
            ISettingsService settings,
            IThemeService themeService,
            IMutationEvents mutationEvents,
            IWriterService writerService,
            IWindowFactory windowFactory,
            ISpellChecker spellChecker,
            // Project-owned render service passed in by the host.
            AmbientRenderer ambientRenderer,
            DraftDocumentStore? draftDocumentStore = null,
            ILiveEditCommitRegistry? liveEditCommits = null,
            IStatusNotificationService? statusNotifications = null,
            Func<bool>? isLive = null) : this(
                project, settings, themeService, mutationEvents, writerService, windowFactory, spellChecker,
                ambientRenderer, Guid.NewGuid(), draftDocumentStore, liveEditCommits, statusNotifications, isLive)
        {
        }
        /// <summary>
        /// Project-based constructor. Unlike the standalone constructor, it does not build roots,
        /// notify history, refresh filter presets or update trait filter results here.
        /// </summary>
        public LibraryViewModel(
            ProjectManager project,
            ISettingsService settings,
            IThemeService themeService,
            IMutationEvents mutationEvents,
            IWriterService writerService,
            IWindowFactory windowFactory,
            ISpellChecker spellChecker,
            AmbientRenderer ambientRenderer,
            Guid expansionStateStoreId,
            DraftDocumentStore? draftDocumentStore = null,
            ILiveEditCommitRegistry? liveEditCommits = null,
            IStatusNotificationService? statusNotifications = null,
            Func<bool>? isLive = null)
        {
            // A null project fails here with a NullReferenceException, before any of the explicit
            // argument checks below run.
            Manager = project.LibraryManager;
            _workspace = project.WorkspaceManager;
            RecycleBin = project.LibraryRecycleBin;
            _undoHistory = project.UndoHistory;
            // The resolver receives the project's undo history; the standalone path passes null
            // instead.
            Definitions = new LibraryDefinitionResolver(Manager, RecycleBin, _undoHistory);
            // Select is deferred and the lambda captures the project, so each call enumerates the
            // project's current workspaces, including any added after construction.
            _resolveAllWorkspaces = () => project.Workspaces.Select(entry => entry.Workspace);
            // Gathers SceneData from every workspace, concatenating each workspace's story
            // positions and off-screen positions; like the workspace resolver, this is
            // re-evaluated on each call.
            _resolveAllStorySceneData = () => project.Workspaces
                .SelectMany(entry => entry.StoryScenePosition.GetAllOfType<SceneData>()
                    .Concat(entry.OffScreenScenePosition.GetAllOfType<SceneData>()));
            _map = project.Map;
            _corkboard = project.Corkboard;
            // The caller-supplied id keys the expansion store. The convenience constructor above
            // always supplies a new random one.
            _uiStateStore = new LibraryExpansionStateStore(expansionStateStoreId);
            // Each service argument is checked immediately; the first null one throws
            // ArgumentNullException named after that parameter.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
            _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
            _writerService = writerService ?? throw new ArgumentNullException(nameof(writerService));
            _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
            _spellChecker = spellChecker ?? throw new ArgumentNullException(nameof(spellChecker));
            // Project-owned render service.
            AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
            // In this path the view-state store receives both the undo history and the project's
            // quarantine; the standalone path passes null for both.
            ViewStateStore = new LibraryViewStateStore(_mutationEvents, _undoHistory, project.Quarantine);
            _draftDocumentStore = draftDocumentStore;
            LiveEditCommits = liveEditCommits;
            _statusNotifications = statusNotifications;
            _isLive = isLive;
            // This must be assigned before the subscription and reconcile calls below. Both read
            // _timelineManager, and both do nothing useful when it is still null.
            _timelineManager = project.TimelineManager;
            // The read-feedback adapter. Argument order: (localStore, metrics,
            // workspaceIdProvider, projectRootProvider, commandManager).
            _readerFeedbackSource = new SceneFeedbackSource(
                project.BetaFeedback, Manager.MetricRegistry,
                () => project.ActiveWorkspaceId,
                () => ProjectRoot,
                Manager.CommandManager);
            // Field initializers run before this body, so _mutationSubscriptions already exists
            // when these calls track their subscriptions. ReconcileTimelineChooser runs once here
            // so the chooser is populated before any mutation arrives.
            SubscribeToForkGraphChanges();
            SubscribeToTreeMutations();
            ReconcileTimelineChooser();
        }

        // Library-wide disposable subscription bag; Teardown unsubscribes all.
        private readonly SubscriptionBag _mutationSubscriptions = new();

        // Bin (recycle-bin) drawer sizing.
        [ObservableProperty] private GridLength _binDrawerWidth = new(0);
        /// <summary>
        /// Starts at 220 while the drawer itself starts collapsed at width 0.
        /// </summary>
        private GridLength _lastBinWidth = new(220);

        public ObservableCollection<LibraryCategory> Categories { get; } = new();

        /// <summary>
        /// All three search scopes start enabled, and SearchText starts empty, so IsSearching is
        /// false initially.
        /// </summary>
        [ObservableProperty] private bool _searchInScenes = true;
        [ObservableProperty] private bool _searchInTags = true;
        [ObservableProperty] private bool _searchInTagTypes = true;
        [ObservableProperty] private string _searchText = string.Empty;

        // Navigation history: (node id, node type) entries and the cursor into them.
        private readonly List<(Guid Id, Type Type)> _navHistory = new();
        /// <summary>
        /// Starts at -1, which is before the first entry of the empty history list.
        /// </summary>
        private int _navHistoryIndex = -1;

        public ObservableCollection<TraitFilterCriterionRowVm> FilterCriteria { get; } = new();

        public ObservableCollection<TraitFilterPresetRowVm> FilterPresets { get; } = new();

        /// <summary>
        /// Changing the preset name re-raises CanExecuteChanged on the save-preset command, so its
        /// enabled state is re-evaluated as the name is typed.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SaveCurrentTraitFilterAsPresetCommand))]
        private string _traitFilterPresetName = string.Empty;

        /// <summary>
        /// Initialised to empty arrays, so bindings never see null before the choices are first
        /// computed.
        /// </summary>
        public IReadOnlyList<TraitFilterScopeChoice> TraitFilterScopeChoices { get; private set; }
            = Array.Empty<TraitFilterScopeChoice>();

        public IReadOnlyList<TagPeekChoice> TraitFilterTargetChoices { get; private set; }
            = Array.Empty<TagPeekChoice>();

        /// <summary>
        /// Convenience constructor: composes a fresh workspace and recycle bin
        /// and no timeline manager, then delegates.
        /// </summary>
        public LibraryViewModel(
            LibraryManager manager,
            ISettingsService settings,
            IThemeService themeService,
            IMutationEvents mutationEvents,
            IWriterService writerService,
            IWindowFactory windowFactory,
            ISpellChecker spellChecker,
            AmbientRenderer ambientRenderer)
            : this(manager, new WorkspaceManager(), new RecycleBin(), settings, themeService,
                   mutationEvents, writerService, windowFactory, spellChecker, ambientRenderer,
                   timelineManager: null)
        { }

        /// <summary>
        /// Constructor over a single library manager, workspace and recycle
        /// bin, without map or corkboard; builds the tree immediately.
        /// </summary>
        public LibraryViewModel(
            LibraryManager manager,
            WorkspaceManager workspace,
            RecycleBin recycle,
            ISettingsService settings,
            IThemeService themeService,
            IMutationEvents mutationEvents,
            IWriterService writerService,
            IWindowFactory windowFactory,
            ISpellChecker spellChecker,
            AmbientRenderer ambientRenderer,
            TimelineManager? timelineManager = null)
        {
            // The standalone path uses the given manager, workspace and recycle bin directly;
            // there is no ProjectManager here.
            Manager = manager;
            _workspace = workspace;
            RecycleBin = recycle;
            // There is no undo history in this path, so the resolver receives null for it.
            Definitions = new LibraryDefinitionResolver(Manager, RecycleBin, null);
            // The lambda reads the _workspace field at call time and always yields a one-element
            // sequence.
            _resolveAllWorkspaces = () => new[] { _workspace };
            // Scene data here comes from the library manager's own story and off-screen positions,
            // not from any workspace.
            _resolveAllStorySceneData = () =>
                Manager.StoryScenePosition.GetAllOfType<SceneData>()
                    .Concat(Manager.OffScreenScenePosition.GetAllOfType<SceneData>());
            // This constructor accepts no map or corkboard.
            _map = null;
            // Because the map and corkboard are null, both ResolveMapOrNull and
            // ResolveCorkboardOrNull return null for instances built this way.
            _corkboard = null;
            // Each standalone instance gets a new random expansion-store id.
            _uiStateStore = new LibraryExpansionStateStore(Guid.NewGuid());
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
            _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
            _writerService = writerService ?? throw new ArgumentNullException(nameof(writerService));
            _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
            _spellChecker = spellChecker ?? throw new ArgumentNullException(nameof(spellChecker));
            AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
            // The view-state store is created without an undo history or quarantine.
            ViewStateStore = new LibraryViewStateStore(_mutationEvents, null, null);
            // Null-tolerant: without a timeline manager the Timeline toolbar
            // stays hidden.
            _timelineManager = timelineManager;
            SubscribeToForkGraphChanges();
            SubscribeToTreeMutations();
            ReconcileTimelineChooser();
            // This path builds the tree, history state, presets and trait-filter results
            // immediately after subscribing. It therefore starts fully populated.
            BuildRoots();
            NotifyHistoryChanged();
            RefreshFilterPresets();
            UpdateTraitFilterResults();
        }

        /// <summary>
        /// Subscribe to the project-level mutation spine for the timeline,
        /// choice and fork-graph kinds; every change rebuilds the
        /// TimelineChooser.
        /// </summary>
        private void SubscribeToForkGraphChanges()
        {
            // With no timeline manager nothing is subscribed, so timeline-related mutations never
            // trigger a rebuild.
            if (_timelineManager is null) return;
            // Track stores the returned handle so that Teardown can release it. The mutation
            // argument is ignored: any change of the combined Timeline, Focus or Connection kinds,
            // with any aspect, rebuilds the whole chooser.
            _mutationSubscriptions.Track(_mutationEvents.Subscribe(
                new MutationInterest(
                    EntityKinds.Timeline      |
                    EntityKinds.Focus         |
                    EntityKinds.Connection,
                    ChangeAspects.Everything),
                _ => ReconcileTimelineChooser()));
        }

        // The Library tree reconciles on the spine's tree-shaped mutations.
        private void SubscribeToTreeMutations()
        {
            // Any mutation matching TreeReconcileInterest triggers a full Refresh, and the payload
            // is ignored. This subscription is made in both constructors, with or without a
            // timeline manager.
            _mutationSubscriptions.Track(_mutationEvents.Subscribe(
                TreeReconcileInterest,
                _ => Refresh()));
        }

        /// <summary>
        /// Single rebuild path for the TimelineChooser. Picking a timeline in
        /// the Timeline drawer replaces SelectedTimeline through the
        /// chooser's sink.
        /// </summary>
        private void ReconcileTimelineChooser()
        {
            // Without a timeline manager, the chooser, the HasTimelines flag and the selection are
            // all cleared. TimelineChooser is a plain auto-property, so its change notification is
            // raised by hand.
            if (_timelineManager is null)
            {
                TimelineChooser = null;
                HasTimelines = false;
                SelectedTimeline = null;
                OnPropertyChanged(nameof(TimelineChooser));
                return;
            }

            // Only the id is kept, because the rebuild produces new timeline instances and the old
            // SelectedTimeline object will not appear in the new set.
            var previouslySelectedId = SelectedTimeline?.Id;

            // Building syncs no selection; the reconciling sync is the explicit
            // call below.
            var rebuilt = TimelineChooserVm.BuildWithForkGroups(
                _workspace,
                _timelineManager,
                timeline => SelectedTimeline = timeline,
                emptyLabel: "No timeline",
                allowPresetDeletion: false,
                hasBaseEntry: true);

            // Re-sync to the previous selection against the freshly-built set.
            // The previous TimelineView instance is replaced on every rebuild;
            // resolve its entry from the refreshed set and sync to that (or to
            // none when there was no previous selection).
            TimelineEntry? priorEntry = previouslySelectedId is { } previousId
                ? _timelineManager.Entries.FirstOrDefault(e => e.Id == previousId)
                : null;
            // Example: suppose timeline X was selected and its entry still exists. The view is
            // rebuilt from the entry's picked focus ids and synced into the new chooser. If X was
            // deleted, priorEntry is null and the chooser is synced to null.
            var resolvedView = priorEntry is null
                ? null
                : _timelineManager.Resolve(_workspace, priorEntry.PickedChoiceFocusIds);
            // The sync runs after building, because building deliberately leaves the selection
            // untouched.
            rebuilt.SyncSelection(resolvedView);

            // The chooser is assigned and announced before SelectedTimeline is set, so anything
            // reacting to the selection already sees the new chooser.
            TimelineChooser = rebuilt;
            // The flag is taken from the rebuilt chooser's saved-timeline count, not from the base
            // entry that is always present.
            HasTimelines = rebuilt.HasSavedTimelines;
            OnPropertyChanged(nameof(TimelineChooser));
            // The final selection comes from the chooser after its sync rather than from
            // resolvedView, so the view-model and the dropdown agree.
            SelectedTimeline = rebuilt.SelectedTimeline;
        }

        /// <summary>
        /// "Show all scenes" — clears the timeline-prune so every matching
        /// scene participates again.
        /// </summary>
        private bool CanShowAllScenes() => SelectedTimeline is not null;
        /// <summary>
        /// The command is disabled while no timeline is selected, since then there is no prune to
        /// clear.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanShowAllScenes))]
        private void ShowAllScenes()
        {
            // Sync the chooser so its dropdown selection matches, then clear
            // the selected timeline.
            TimelineChooser?.SyncSelection(null);
            SelectedTimeline = null;
        }

        /// <summary>
        /// Per-project teardown: dispose all subscription-bag subscriptions.
        /// </summary>
        public void Teardown()
        {
            // Releases both the tree-refresh subscription and the timeline subscription, if one
            // was made. After this, mutations no longer refresh the tree or rebuild the chooser.
            _mutationSubscriptions.UnsubscribeAll();
        }

        /// <summary>Per-view state store.</summary>
        internal LibraryViewStateStore ViewStateStore { get; }

        // Backing collection for the right pane's search mode.
        public ObservableCollection<LibraryNodeViewModel> SearchResults { get; } = new();

        // Backing collection for the right pane's traits mode.
        public ObservableCollection<LibraryNodeViewModel> FilteredTagResults { get; } = new();

        /// <summary>
        /// Top-level tree nodes. The standalone constructor fills them through BuildRoots.
        /// </summary>
        public ObservableCollection<LibraryNodeViewModel> Roots { get; } = new();

        public ISettingsService Settings => _settings;
        public IThemeService ThemeService => _themeService;
        public IMutationEvents MutationEvents => _mutationEvents;
        public IWriterService WriterService => _writerService;
        public IWindowFactory WindowFactory => _windowFactory;
        public ISpellChecker SpellChecker => _spellChecker;
        /// <summary>
        /// Always null for standalone instances, which never assign the field; in the project path
        /// it is optional.
        /// </summary>
        public IStatusNotificationService? StatusNotifications => _statusNotifications;
        public AmbientRenderer AmbientRenderer { get; }

        /// <summary>
        /// True when a search string is currently set.
        /// </summary>
        public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

        /// <summary>
        /// Forwards to the library manager's command manager instead of holding a separate one.
        /// </summary>
        public override CommandManager CommandManager => Manager.CommandManager;

        /// <summary>
        /// The library graph for the workspace this view-model was hosted
        /// with.
        /// </summary>
        public LibraryManager Manager { get; }
        /// <summary>
        /// Forwards to the library manager's tag registry.
        /// </summary>
        public TagRegistry Registry => Manager.Registry;

        /// <summary>
        /// Definition resolution for this workspace — inherited trait
        /// definition projections for views, recycle-aware opt-out checks.
        /// </summary>
        public LibraryDefinitionResolver Definitions { get; }
        /// <summary>
        /// In the project path this is the project's recycle bin; in the standalone path it is the
        /// bin passed in, or a new one from the convenience constructor.
        /// </summary>
        internal RecycleBin RecycleBin { get; }

        /// <summary>
        /// Reads only the hosted workspace. By contrast, _resolveAllStorySceneData spans every
        /// workspace in the project path.
        /// </summary>
        internal IEnumerable<SceneData> AllSceneData => _workspace.GetAllSceneData();

        /// <summary>
        /// True when the node resolves to a scene insert target.
        /// </summary>
        public bool CanAddScene(LibraryNodeViewModel? node) =>
            node is not null && ResolveSceneFolderInsertTarget(node) is not null;

        /// <summary>
        /// Adds a uniquely named scene at the insert target resolved from the
        /// given node, then reveals it and starts an inline rename.
        /// </summary>
        [RelayCommand]
        private void AddScene(LibraryNodeViewModel node)
        {
            // When no insert target resolves from the node, nothing happens and no command runs.
            // The tuple carries the position, the folder and a final argument for the command.
            if (ResolveSceneFolderInsertTarget(node) is not { } target) return;

            // A candidate name counts as free when the target folder holds no SceneData with that
            // name.
            var title = UniqueName("New Scene",
                candidate => !target.Item2.IsNamePresent(candidate, typeof(SceneData), false, null));
            // OnScreen is true only when the target position is, by reference, the manager's story
            // position; any other position gives false.
            var scene = new SceneData
            {
                Title = title,
                OnScreen = ReferenceEquals(target.Item1, Manager.StoryScenePosition),
            };
            // The command receives a predicate that, given scene ids, checks every workspace, the
            // library and the recycle bin for references to them.
            var command = new SceneDataAddFolderCommand(
                target.Item1,
                target.Item2,
                new ISceneExplore[] { scene },
                RecycleBin,
                ids => SceneDataCreationReferenceScrub.HasReferences(
                    _resolveAllWorkspaces(), Manager, ids, RecycleBin, _undoHistory),
                target.Item3);
            // The command runs first, so the expand, lookup and rename steps below all target the
            // newly added scene.
            Execute(command);
            ExpandAncestorsOf(scene.Id.Value);
            // FindNode may return null; BeginInlineRename ignores null, so a scene that is not
            // found simply gets no rename.
            BeginInlineRename(this.FindNode(scene.Id.Value, null));
        }

        /// <summary>Tag types offered when adding a folder under the Tags group.</summary>
        public IReadOnlyList<TagTypeNodeViewModel> AddFolderTagTypeChoices(LibraryNodeViewModel node)
        {
            // Only the group whose id is TagsGroupId offers choices. Any other node, or any other
            // group, gets a new empty list.
            if (node is not GroupNodeViewModel group || group.Id != TagsGroupId)
                return new List<TagTypeNodeViewModel>();
            // ToList takes a snapshot of the tag-type children present at call time.
            return group.Children.OfType<TagTypeNodeViewModel>().ToList();
        }

        /// <summary>
        /// Example: a GroupNodeViewModel, or a SceneFolderNodeViewModel that is the scene root,
        /// returns false. A TagNodeViewModel not in read-only inspection returns true.
        /// </summary>
        public static bool CanDelete(LibraryNodeViewModel node)
        {
            // Read-only inspection nodes are rejected first, whatever their type. A null node
            // fails every pattern here and below, so it yields false.
            if (node is { IsReadOnlyInspection: true }) return false;
            if (node is SceneFolderNodeViewModel folder) return !folder.IsSceneRoot;
            return node is TagTypeNodeViewModel
                or TagNodeViewModel
                or TagFolderNodeViewModel
                or TraitKeyNodeViewModel
                or TraitKeyFolderNodeViewModel
                or SceneNodeViewModel
                or LibraryDefinitionFolderNodeViewModel
                or BackgroundNoteFolderNodeViewModel
                or BackgroundNoteNodeViewModel
                or AssetFolderNodeViewModel
                or AssetNodeViewModel
                or MetricKeyNodeViewModel
                or MarkerNodeViewModel
                or OutcomeNodeViewModel
                or RecycledNodeViewModel;
        }

        /// <summary>
        /// The availability check is left to the caller's predicate; the generator also receives
        /// FirstNameSuffix.
        /// </summary>
        private static string UniqueName(string baseName, Func<string, bool> isFree)
            => UniqueNameGenerator.Generate(baseName, isFree, FirstNameSuffix);

        /// <summary>
        /// Order matters: the node is selected and revealed first, and only then is the rename
        /// event raised. A null node or an event with no subscribers does nothing.
        /// </summary>
        private void BeginInlineRename(LibraryNodeViewModel? node)
        {
            if (node is null) return;
            Selected = node;
            RevealInNavigator(node);
            InlineRenameRequested?.Invoke(node);
        }
    }
}
