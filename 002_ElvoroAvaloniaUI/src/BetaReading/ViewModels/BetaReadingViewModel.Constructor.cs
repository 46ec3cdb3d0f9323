/*
 * Backs the beta-reading section. It declares the shared state for the feedback, sheets, review,
 * results and viewer tabs, and wires the command history, group drop target and folder picker. It
 * then builds choice lists, restores sheet-generation preferences and subscribes to settings and
 * mutation events. Undo, Redo and committed reorders all go through CommandManager, which prefers
 * an open review session's history over the book history. Preferences pass between the settings
 * service and the view model through RestoreGenerationPreferences and
 * PersistGenerationPreferences. Two flags stop each direction from triggering the other. Teardown
 * detaches what the constructor subscribed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon.Scope;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    private readonly BetaChartViewStateStore _chartViewStates = new();
    private readonly Dictionary<Guid, bool> _retainedSnapshots = [];
    private readonly HashSet<Guid> _uncomparedGroupIds = [];
    private readonly HashSet<Guid> _uncomparedTimelineIds = [];
    public ObservableCollection<BetaCompareGroupChoice> CompareGroupChoices { get; } = [];
    public ObservableCollection<BetaCompareTimelineChoice> CompareTimelineChoices { get; } = [];
    public ObservableCollection<BetaCompareTimelineSliceChoice> CompareTimelineSliceChoices { get; } = [];

    /// <summary>
    /// Reader names are matched case-insensitively, so hiding "A" also hides "a".
    /// </summary>
    private readonly HashSet<string> _hiddenReaders = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Guid> _resultsSelectedGroupIds = [];
    private string _resultsLevelKey = string.Empty;
    private string _commentsNodeKey = string.Empty;
    /// <summary>
    /// Defaults to the first reaction filter, so ReactionFilterChoices must hold at least one entry
    /// when this instance is built.
    /// </summary>
    private BetaReactionFilterChoice _commentsFlagFilter = BetaCommentsPageVm.ReactionFilterChoices[0];
    [ObservableProperty] private IReadOnlyList<string> _importWarnings = [];
    [ObservableProperty] private bool _includeComments = true;
    [ObservableProperty] private bool _nudgeUnansweredScenes = true;
    [ObservableProperty] private string _effectiveScopeSummary = "All scenes · whole story";

    // Feedback tab.
    public ObservableCollection<BetaFeedbackTimelineChoice> TimelineFilterChoices { get; } = [];
    [ObservableProperty] private string _summaryText = "No beta feedback imported yet";
    public ObservableCollection<BetaFeedbackSheetUnitChoice> SheetUnitChoices { get; } = [];
    public ObservableCollection<BetaFeedbackSheetLevelChoice> FeedbackLevelChoices { get; } = [];
    public ObservableCollection<BetaFeedbackGroupSummaryVm> FeedbackGroupSummaries { get; } = [];
    /// <summary>
    /// Starts true so that any PersistGenerationPreferences call made during construction returns
    /// early. The first RestoreGenerationPreferences call clears it in its finally block.
    /// </summary>
    private bool _isRestoringGenerationPreferences = true;

    // Page tabs.
    public ObservableCollection<IBetaReadingPage> Pages { get; } = [];
    /// <summary>
    /// The groups page opens on the first entry of GroupsPageTabs.
    /// </summary>
    [ObservableProperty] private BetaGroupsPageTab _activeGroupsPageTab = GroupsPageTabs[0];
    private bool _includeCutScenes = true;

    // Sheets tab.
    public ObservableCollection<BetaReaderSheetTimelineChoiceVm> ReaderSheetTimelineChoices { get; } = [];
    public ObservableCollection<BetaSheetMetricChoiceVm> SheetMetricChoices { get; } = [];
    public ObservableCollection<BetaReaderQuestionVm> SheetQuestions { get; } = [];
    public ObservableCollection<BetaReaderQuestionScopeVm> SheetQuestionScopes { get; } = [];

    // Review tab.
    private readonly Dictionary<ReviewResponseKey, BetaReviewTargetVm> _reviewResponses = [];
    private readonly Dictionary<Guid, BetaReviewAnnotationVm> _reviewAnnotations = [];
    private readonly List<Guid> _supersededResponseSetIds = [];
    /// <summary>
    /// Review editor panels default to the Feedback panel kind.
    /// </summary>
    public EditorPanelSlots ReviewPanels { get; } = new() { DefaultKind = EditorPanelKind.Feedback };
    public ObservableCollection<BetaReviewUnitVm> ReviewUnits { get; } = [];
    public ObservableCollection<BetaReviewTimelineChoice> ReviewTimelines { get; } = [];
    public ObservableCollection<BetaReviewLevelChoice> ReviewLevels { get; } = [];
    public ObservableCollection<BetaReviewTargetVm> ReviewTargets { get; } = [];
    public ObservableCollection<BetaReviewScorecardGroupVm> ReviewScorecard { get; } = [];
    public ObservableCollection<BetaReviewQuestionVm> ReviewOverallQuestions { get; } = [];
    public ObservableCollection<BetaReviewAnnotationVm> SelectedUnitAnnotations { get; } = [];
    public ObservableCollection<BetaReviewGapGroupVm> ReviewGapGroups { get; } = [];
    [ObservableProperty] private string _reviewerName = string.Empty;
    [ObservableProperty] private string _reviewProjectTitle = "No review package selected";
    [ObservableProperty] private string _reviewStatus = "Open a .thrv review package from the author.";
    [ObservableProperty] private string _reviewValidationSummary = string.Empty;

    // Receipts/results tab.
    public ObservableCollection<BetaFeedbackReceiptVm> ImportedSheets { get; } = [];
    public ObservableCollection<BetaFeedbackRecycledImportVm> RecycledImports { get; } = [];
    public IReadOnlyList<BetaResultsGroupChoice> ResultsGroupChoices { get; private set; } = [];
    public IReadOnlyList<BetaResultsReaderChoice> ResultsReaderChoices { get; private set; } = [];

    // Viewer-backed document selection.
    public ObservableCollection<BetaViewerBookChoice> ViewerBookChoices { get; } = [];
    /// <summary>
    /// Both artifact maps start empty rather than null, so lookups work before any viewer document
    /// is loaded.
    /// </summary>
    private IReadOnlyDictionary<Guid, ViewerFormattedDocument> _artifactDocuments = new Dictionary<Guid, ViewerFormattedDocument>();
    private IReadOnlyDictionary<Guid, ViewerSceneDetail> _artifactDetails = new Dictionary<Guid, ViewerSceneDetail>();
    public BetaReadingViewModel(ProjectManager project, IMutationEvents mutationEvents, ISettingsService settings,
        Action? requestFlush = null, IStatusNotificationService? statusNotifications = null, SceneEditSession? editSession = null)
        : base(["BetaReading", "Analytics", "Workspace", "Corkboard", "Library", "Map"], "BetaReading")
    {
        ArgumentNullException.ThrowIfNull(mutationEvents);
        // This is the protected book history. It is created over the same mutation events the
        // subscriptions below listen to, with a fresh ProjectQuarantine.
        _commandManager = new CommandManager(mutationEvents, new ProjectQuarantine());
        _project = project;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _requestFlush = requestFlush ?? (() => { });
        _statusNotifications = statusNotifications;
        _editSession = editSession;
        // The closure reads project.BetaFeedback on every call, so reorders always act on the
        // current aggregate. A failed command returns false and skips both the summary rebuild and
        // the flush.
        GroupReorderTarget = new BetaFeedbackOrganizeDropTarget(
            () => project.BetaFeedback,
            command =>
            {
                if (!ExecuteHistoryCommand(command).Success)
                    return false;
                RebuildSummary();
                _requestFlush();
                return true;
            }
        );
        // Changing the folder scope calls RebuildSummary, so the effective scene and folder counts
        // follow the picker.
        FolderPicker = new FolderScopePickerVm(project.LibraryManager.StoryScenePosition, RebuildSummary);
        // RestoreGenerationPreferences matches persisted values against SheetUnitChoices and
        // FeedbackLevelChoices, so the choice lists are rebuilt first. With empty lists
        // SelectedSheetUnit ends up null and no level can be selected.
        RebuildChoiceLists();
        RestoreGenerationPreferences();
        // The chooser runs before RebuildSummary so that a stored timeline id that no longer
        // resolves is cleared before the summary reads the route.
        ReconcileTimelineChooser();
        InitializeReaderSheetTimelines();
        RebuildSummary();
        InitializeReviewerWorkflow();
        // Removed again in Teardown. OnSettingsChanged ignores notifications raised by this view
        // model's own persist.
        _settings.Changed += OnSettingsChanged;
        // Any authored naming or ordering can affect the labels and sequence of visible timelines.
        _timelineMutationSubscription = mutationEvents.Subscribe(
            TimelineNamingInterest,
            _ => OnTimelineNamingMutated());
        // A reader's sheet answer can resolve or get needed without changing any other row-bearing aggregate.
        _readerQuestionSubscription = mutationEvents.Subscribe(
            ReaderQuestionInterest,
            _ => OnBetaFeedbackContentMutated());
    }

    /// <summary>Re-resolves every row-bearing question whenever the shared reader-facing Q&A changes underneath an open page.</summary>
    private void OnBetaFeedbackContentMutated()
    {
        // Scopes are rebuilt without forcing here, whereas OnActivated forces them.
        RebuildSheetQuestions(_settings.Current, forceScopeRebuild: false);
        // CollectReaderFavorites and the feedback level keys come from the project's
        // ReaderSheetSelections, which the mutation may have changed, so they are restored again.
        RestoreGenerationPreferences();
        RefreshReaderSheetTimelineSelection();
    }

    // Ribbon Undo makes NAVIGATION explicit and scoped: while a reviewer's review package is held open it is the
    // surface's own session history (one Undo unit per reorganise/correction, none of which are book mutations);
    // elsewhere it stays the protected book history. There is deliberately no silent fall-through between the two.
    public override CommandManager CommandManager => _reviewSessionHistory ?? _commandManager;

    /// <summary>
    /// Runs against whichever history CommandManager currently returns. It notifies even when the
    /// command fails, so Undo and Redo availability always reflects the latest history state.
    /// </summary>
    private CommandResult ExecuteHistoryCommand(Command command)
    {
        var result = CommandManager.Execute(command);
        NotifyHistoryChanged();
        return result;
    }

    /// <summary>
    /// After undoing, the summary is rebuilt and a flush is requested before the command states are
    /// refreshed. Redo below follows the same order.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        CommandManager.Undo();
        RebuildSummary();
        _requestFlush();
        NotifyHistoryChanged();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        CommandManager.Redo();
        RebuildSummary();
        _requestFlush();
        NotifyHistoryChanged();
    }

    /// <summary>
    /// Re-evaluates CanExecute for Undo, Redo and ClearImportedFeedback whenever the history
    /// changes.
    /// </summary>
    protected override void OnHistoryChanged()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        ClearImportedFeedbackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The platform's feedback-sheet file picker, wired by the view code-behind (the model holds no UI).</summary>
    public Func<Task<IReadOnlyList<BetaFeedbackImportFile>>>? ImportDelegate { get; set; }

    /// <summary>
    /// The writer's open book folder, for the synced contribution cache's reconcile sweep on the
    /// clear gesture. Null in a standalone reader session, where no synced cache exists — the
    /// ledger-only clear still works; the cache entries were never stored.
    /// </summary>
    public string? ProjectRoot { get; set; }

    /// <summary>Resolve and confirm where an imported set lands — supplied by the shell to its target dialog.</summary>
    public Func<BetaImportTargetRequest, Task<BetaImportTargetChoice>>? ImportTargetDelegate { get; set; }

    /// <summary>
    /// Four-word confirmation supplied by the shell before a destructive received-feedback mutation runs.
    /// Returning false cancels the command without changes. Null means the capability is not wired.
    /// </summary>
    public Func<string, string, string, Task<bool>>? DestructiveConfirm { get; set; }

    /// <summary>
    /// Derived from ImportWarnings and computed on each read.
    /// </summary>
    public bool HasImportWarnings => ImportWarnings.Count > 0;

    /// <summary>The exact group selected when Import was invoked; empty is a valid Create New promise.</summary>
    private Guid PreselectedImportGroupId => _selectedFeedbackGroupId ?? Guid.Empty;

    public FolderScopePickerVm FolderPicker { get; }
    public IReorderTarget GroupReorderTarget { get; }
    /// <summary>
    /// HasPages and HasMultiplePages are read from Pages on each access.
    /// </summary>
    public bool HasPages => Pages.Count > 0;
    public bool HasMultiplePages => Pages.Count > 1;

    /// <summary>The shell's top tabs are these same active <see cref="Pages"/>; no second page list or launch table exists.</summary>
    public IReadOnlyList<IBetaReadingPage> PageTabs => Pages;
    public bool HasFeedbackInScope { get; private set; }

    /// <summary>
    /// Re-syncs anything that may have changed while another section was active: the folder picker
    /// against the current scene positions, the timeline selection, the choice lists, the questions
    /// with a forced scope rebuild, and the summary.
    /// </summary>
    public override void OnActivated()
    {
        FolderPicker.Reconcile(_project.LibraryManager.StoryScenePosition);
        ReconcileTimelineChooser();
        RebuildChoiceLists();
        RebuildSheetQuestions(_settings.Current, forceScopeRebuild: true);
        RebuildSummary();
        ClearImportedFeedbackCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Detach the hub's cross-aggregate mutation subscriptions when this section closes.</summary>
    public override void Teardown()
    {
        // Unsubscribes settings first, then disposes both mutation subscriptions. The answer-sync
        // debounce may be null and is disposed only if present.
        _settings.Changed -= OnSettingsChanged;
        _timelineMutationSubscription.Dispose();
        _readerQuestionSubscription.Dispose();
        _reviewAnswerSyncDebounce?.Dispose();
        base.Teardown();
    }

    /// <summary>
    /// Timeline renames or reorders refresh only the reader-sheet timeline choices and the feedback
    /// timeline filter.
    /// </summary>
    private void OnTimelineNamingMutated()
    {
        ReconcileReaderSheetTimelineChoices();
        RebuildTimelineFilterChoices();
    }

    private void OnSettingsChanged(UserSettings settings)
    {
        // Skips the settings notification raised by this view model's own Apply call. Otherwise a
        // rebuild and restore would run in the middle of the user's edit.
        if (_isPersistingGenerationPreferences)
            return;
        RebuildChoiceLists();
        RestoreGenerationPreferences();
    }

    private void RestoreGenerationPreferences()
    {
        // Setting the flag makes the property assignments below leave settings untouched, because
        // PersistGenerationPreferences returns early. The finally block clears it even if an
        // assignment throws.
        _isRestoringGenerationPreferences = true;
        try
        {
            var s = _settings.Current;
            IncludeComments = s.BetaReaderSheetIncludeComments;
            NudgeUnansweredScenes = s.BetaReaderSheetNudgeUnanswered;
            // The project-local automatic correction agreement, never applied app-wide (F4.7e).
            CollectReaderFavorites = _project.BetaFeedback.ReaderSheetSelections.CollectFavorites;
            RebuildSheetMetricChoices();
            // Clamp a hand-edited out-of-range value; the live drag has its own interactive floor.
            _commentsTreeWidth = Math.Clamp(s.BetaCommentsTreeWidth, 160d, 460d);
            // An unparsable kind string falls back to EveryScene. FoldersAtDepth with a stored
            // depth of -2 becomes AtDepth(0).
            var unit = Enum.TryParse<BetaFeedbackSheetUnitKind>(s.BetaReaderSheetUnitKind, out var parsedKind)
                ? parsedKind switch
                {
                    BetaFeedbackSheetUnitKind.FoldersAtDepth => BetaFeedbackSheetUnit.AtDepth(Math.Max(0, s.BetaReaderSheetFolderDepth)),
                    BetaFeedbackSheetUnitKind.EveryFolder => BetaFeedbackSheetUnit.EveryFolder,
                    _ => BetaFeedbackSheetUnit.EveryScene
                }
                : BetaFeedbackSheetUnit.EveryScene;
            // If no choice matches the restored unit, the first choice is used, or null when the
            // list is empty.
            SelectedSheetUnit = FindChoice(SheetUnitChoices, unit) ?? SheetUnitChoices.FirstOrDefault();
            // Blank keys are dropped and the rest are compared case-insensitively. If nothing
            // remains, only the restored unit's own level key is selected.
            var persistedLevels = _project.BetaFeedback.ReaderSheetSelections.FeedbackLevelKeys
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (persistedLevels.Count == 0)
                persistedLevels.Add(unit.LevelKey);
            foreach (var choice in FeedbackLevelChoices)
                choice.IsSelected = persistedLevels.Contains(choice.Key);
            // Guarantees at least one selected level when any level choice exists.
            EnsureFeedbackLevelSelection();
        }
        finally
        {
            _isRestoringGenerationPreferences = false;
        }
    }

    /// <summary>
    /// Only comments, nudging, unit kind and folder depth go to app settings here. Level selections
    /// go to the project through PersistReaderSheetSelections instead.
    /// </summary>
    private void PersistGenerationPreferences()
    {
        if (_isRestoringGenerationPreferences)
            return;
        var updated = _settings.Current.Clone();
        updated.BetaReaderSheetIncludeComments = IncludeComments;
        updated.BetaReaderSheetNudgeUnanswered = NudgeUnansweredScenes;
        // With no selected unit, EveryScene with depth 0 is written.
        updated.BetaReaderSheetUnitKind = (SelectedSheetUnit?.Unit.Kind ?? BetaFeedbackSheetUnitKind.EveryScene).ToString();
        updated.BetaReaderSheetFolderDepth = SelectedSheetUnit?.Unit.FolderDepth ?? 0;
        // Raised around Apply so that the synchronous Changed notification is ignored by
        // OnSettingsChanged. The finally block resets it even if Apply throws.
        _isPersistingGenerationPreferences = true;
        try
        {
            _settings.Apply(updated);
        }
        finally
        {
            _isPersistingGenerationPreferences = false;
        }
    }

    /// <summary>The selected authored aggregation layers (F4.7a), covered Read-only in the result root switcher.</summary>
    private IReadOnlyList<BetaFeedbackSheetUnit> SelectedFeedbackSheetUnits() =>
        FeedbackLevelChoices.Where(choice => choice.IsSelected).Select(choice => choice.Unit).ToList();

    /// <summary>
    /// When nothing is selected, the EveryScene choice is selected, or the first choice if none
    /// matches. An empty list leaves nothing selected.
    /// </summary>
    private void EnsureFeedbackLevelSelection()
    {
        if (FeedbackLevelChoices.Any(choice => choice.IsSelected))
            return;
        var fallback = FeedbackLevelChoices.FirstOrDefault(choice => choice.Unit == BetaFeedbackSheetUnit.EveryScene)
            ?? FeedbackLevelChoices.FirstOrDefault();
        if (fallback is not null)
            fallback.IsSelected = true;
    }

    /// <summary>
    /// After a level toggle, it restores the at-least-one rule, refreshes the three texts derived
    /// from levels, force-rebuilds question scopes, and saves the selections to the project.
    /// </summary>
    private void OnFeedbackLevelSelectionChanged()
    {
        EnsureFeedbackLevelSelection();
        OnPropertyChanged(nameof(ReaderSheetUnitSummary));
        OnPropertyChanged(nameof(ReaderSheetRecapText));
        OnPropertyChanged(nameof(ReaderBurdenText));
        RebuildSheetQuestionScopes(_settings.Current, forceRebuild: true);
        PersistReaderSheetSelections();
    }

    private void ReconcileTimelineChooser()
    {
        var hasChoiceFocuses = _project.WorkspaceManager.HasChoiceFocuses();
        // HasTimelines and ReaderSheetScopeSummary are notified only when the answer actually
        // changes.
        if (_hasTimelines != hasChoiceFocuses)
        {
            _hasTimelines = hasChoiceFocuses;
            OnPropertyChanged(nameof(HasTimelines));
            OnPropertyChanged(nameof(ReaderSheetScopeSummary));
        }
        // The chooser is rebuilt every time. The previously stored id is resolved again through
        // TimelineManager, so a deleted or changed entry is dropped instead of being kept stale.
        var selectionId = _selectedTimelineId;
        var chooser = TimelineChooserVm.BuildWithForkGroups(_project.WorkspaceManager, _project.TimelineManager,
            ApplyTimeline, "All scenes");
        TimelineView? resolved = null;
        if (selectionId is { } id &&
            _project.TimelineManager.Entries.FirstOrDefault(candidate => candidate.Id.Value == id) is { } entry)
            resolved = _project.TimelineManager.Resolve(_project.WorkspaceManager, entry.PickedChoiceFocusIds);
        TimelineChooser = chooser;
        if (resolved is { } view)
        {
            chooser.SyncSelection(view);
            _selectedTimeline = view;
        }
        else
        {
            // When the id no longer matches any entry, both the view and the id are cleared and
            // the chooser shows its "All scenes" state.
            _selectedTimeline = null;
            _selectedTimelineId = null;
            chooser.SyncSelection(null);
        }
        OnPropertyChanged(nameof(SelectedRouteLabel));
    }

    /// <summary>
    /// Called by the chooser on user selection. It stores both the view and its id, so
    /// ReconcileTimelineChooser can resolve the id again later.
    /// </summary>
    private void ApplyTimeline(TimelineView? timeline)
    {
        _selectedTimeline = timeline;
        _selectedTimelineId = timeline?.Id.Value;
        OnPropertyChanged(nameof(SelectedRouteLabel));
        RebuildSummary();
    }

    public string SelectedRouteLabel => _selectedTimeline?.Title ?? "All scenes";
    public bool HasTimelines => _hasTimelines;
    public bool HasTimelineFilter => TimelineFilterChoices.Count > 0;
    public bool HasTopBarChrome => HasTimelineFilter || HasMultipleBooks;

    /// <summary>Name of the workspace this book's feedback imports land in — fixed at generation, never swapped here.</summary>
    public string ActiveFeedbackBookLabel => _project.ActiveWorkspace.Name;

    /// <summary>Whether the project holds more than one book row.</summary>
    public bool HasMultipleBooks => _project.Workspaces.Count > 1;
    public bool HasFolderRestriction => FolderPicker.HasSelection;
    /// <summary>
    /// For example, 3 checked out of 12 folders reads "3 of 12 folders".
    /// </summary>
    public string FolderScopeSummary => !HasFolderRestriction
        ? "Whole story"
        : $"{FolderPicker.CheckedFolderCount:N0} of {FolderPicker.FolderCount:N0} folders";

    /// <summary>
    /// Null means no restriction. ActiveRequiredSceneIds is recomputed from the selected timeline
    /// on every access.
    /// </summary>
    private IReadOnlySet<Guid>? ActiveFolderScope => HasFolderRestriction ? FolderPicker.SelectedFolderIds : null;
    private IReadOnlySet<Guid>? ActiveRootSceneIds => HasFolderRestriction ? FolderPicker.SelectedRootSceneIds : null;
    private IReadOnlySet<Guid>? ActiveRequiredSceneIds => _selectedTimeline is null ? null
        : _project.WorkspaceManager.SceneDataIdsForTimeline(_selectedTimeline).Select(sceneId => sceneId.Value).ToHashSet();
    public int EffectiveSceneCount { get; private set; }
    public int EffectiveFolderCount { get; private set; }
    public int RouteSceneCount { get; private set; }
    public bool HasEffectiveScope { get => EffectiveSceneCount > 0; }

    /// <summary>
    /// Sheet-aware reading coverage: per scene, the number of distinct named readers whose
    /// feedback rows target that scene. Folder-targeted and unavailable rows do not count.
    /// </summary>
    private static IReadOnlyDictionary<Guid, int> CoveredReadersByScene(IReadOnlyList<FeedbackBucket> buckets) =>
        buckets
            .Where(bucket => !bucket.FolderTargetId.HasValue && bucket.Target.IsAvailable)
            .ToDictionary(
                bucket => bucket.TargetId,
                bucket => bucket.Entries.Select(entry => entry.ReaderName).Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count());

    /// <summary>Excerpt the manuscript window a comment mark's range names, capped in length.</summary>
    private static string Excerpt(string text, int start, int length)
    {
        // A negative start, a non-positive length, or a start at or past the end of the text all
        // yield an empty excerpt.
        if (start < 0 || length <= 0 || start >= text.Length)
            return string.Empty;
        // The end is clamped to the text length, so a range running past the end is cut short
        // instead of throwing.
        var window = text[start..Math.Min(text.Length, start + length)];
        // Splitting with a null separator splits on whitespace. Dropping empty entries collapses
        // runs of spaces, tabs and newlines into single spaces.
        var collapsed = string.Join(' ', window.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text longer than ConsensusExcerptCharacterCap is cut to the cap, trailing whitespace is
        // trimmed, and an ellipsis is appended.
        return collapsed.Length > ConsensusExcerptCharacterCap
            ? collapsed[..ConsensusExcerptCharacterCap].TrimEnd() + "…"
            : collapsed;
    }
}
