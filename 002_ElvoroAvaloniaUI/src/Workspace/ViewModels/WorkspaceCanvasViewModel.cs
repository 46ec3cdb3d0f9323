/*
 * Holds the observable state behind the workspace canvas: scene, focus and timestamp selection,
 * placement tools, search, palette colors, the library scene picker, command feedback and
 * undo/redo. Model edits run through one CommandManager owned here. ExecuteExternalCommand, Undo
 * and Redo wrap each call in BeginLocalMutation and EndLocalMutation, so mutation callbacks that
 * reach OnProjectionMutation during the call only set a pending flag instead of reconciling at
 * once. After the call they broadcast history and WorkspaceChanged, then
 * ConsumePendingProjectionReconcile clears that flag. Work the view model does not do itself
 * leaves through ToolbarActionRequested, and search hits leave as reveal requests that the view
 * completes with CompleteReveal.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.FileExplorer;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.VisualCore.Graph;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Themes;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// Observable canvas state for views, commands, edits, and pointer gestures.
/// </summary>
/// <remarks>
/// <para>
/// UI code should translate user intent into commands or manager operations. It should
/// not grow private model history or reconstruct focus identity from interaction state.
/// </para>
/// </remarks>
public partial class WorkspaceCanvasViewModel : UndoableViewModelBase, ICanvasPaneViewModel, ICanvasPaneServices, IAmbientRendererSource, IHistoryViewModel
{
    /// <summary>
    /// Shown by ShowCommandFeedback whenever the caller passes a null, empty or whitespace-only
    /// message, so the feedback banner never appears blank.
    /// </summary>
    private const string DefaultCommandFeedbackMessage = "Action not allowed here.";
    /// <summary>
    /// Lower zoom bound given to Camera when it is created; it is internal so other canvas code can
    /// read the same limit.
    /// </summary>
    internal const double WorkspaceCameraMinimumScale = 0.02;
    /// <summary>
    /// Static logger shared by every instance; it is used for the workspace-switch record and for
    /// the before/after undo graph diagnostics.
    /// </summary>
    private static readonly ILogger<WorkspaceCanvasViewModel> Log = AppLogging.CreateLoggerSafe<WorkspaceCanvasViewModel>();
    /// <summary>
    /// Any workspace change triggers a projection reconcile. So does any timeline change.
    /// </summary>
    internal static readonly MutationInterest ProjectionInterest = new(
    [
        new MutationClause(EntityKinds.Workspace, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Timeline, ChangeAspects.Everything)
    ]);
    /// <summary>
    /// A null kind means "no filter": Includes accepts every kind when the filter is null. The same
    /// instance is the default of SelectedSearchType and the first entry of SearchTypeChoices.
    /// </summary>
    private static readonly WorkspaceSearchTypeChoice AllSearchTypes = new(null, "All", "magnifying-glass");
    /// <summary>
    /// Fallback for ResolveNewWorkspaceFitBounds when the camera's FitBoundsProvider is missing or
    /// returns null; it is a 1024 by 520 rectangle at the world origin.
    /// </summary>
    private static readonly Rect DefaultEmptyWorkspaceFitBounds = new(0, 0, 1024, 520);
    /// <summary>
    /// Created in the constructor and returned by the CommandManager override, so undo history
    /// belongs to this view model and is not replaced when SwitchWorkspace changes the workspace.
    /// </summary>
    private readonly CommandManager _commandManager;
    /// <summary>
    /// Nesting depth of local mutations. While it is above zero, OnProjectionMutation defers
    /// reconciliation instead of running it.
    /// </summary>
    private int _localMutationDepth;
    /// <summary>
    /// Set when a mutation callback arrives during local-mutation suppression; cleared only by
    /// ConsumePendingProjectionReconcile. Several deferred callbacks collapse into this single
    /// flag.
    /// </summary>
    private bool _projectionReconcilePending;
    /// <summary>
    /// Search cursor used by NavigateSearch to find the current position; null means navigation
    /// starts at the first match going forward or the last going backward.
    /// </summary>
    private WorkspaceSearchTarget? _currentSearchTarget;
    /// <summary>
    /// Most recent reveal request, kept until CompleteReveal receives the same target so a view
    /// that attaches after the event fired can still read PendingRevealTarget.
    /// </summary>
    private WorkspaceSearchTarget? _pendingRevealTarget;
    private bool _pendingRevealIncludesContext;
    /// <summary>
    /// Scene edit routes. ConfigureSceneEditRoutes fills them once, and the FromSurface methods
    /// throw while they are still null.
    /// </summary>
    private Action<SceneData, string>? _renameScene;
    private Action<SceneData, string>? _replaceSceneSummary;

    [ObservableProperty]
    private WorkspaceEditVm? _activeEdit;

    [ObservableProperty]
    private WorkspacePotentialsVm? _activePotentials;

    /// <summary>
    /// Created lazily on the first ShowCommandFeedback call and reused afterwards.
    /// </summary>
    private DispatcherTimer? _commandFeedbackTimer;

    /// <summary>
    /// Changing this also raises PropertyChanged for CommandFeedbackOpacity, which is computed from
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CommandFeedbackOpacity))]
    private bool _commandFeedbackVisible;

    [ObservableProperty]
    private string _commandFeedbackMessage = string.Empty;

    [ObservableProperty]
    private Point _cursorWorld;

    [ObservableProperty]
    private HoverTarget _hoveredTarget = HoverTarget.None;

    /// <summary>
    /// Changing the area re-notifies the page flags, the toggle tooltip and CanConnectFocus, and
    /// re-queries StartConnectFocusCommand, because connecting focuses is only allowed on the story
    /// page. The partial hook below clears placement tools that do not belong to the new area.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStoryPageActive))]
    [NotifyPropertyChangedFor(nameof(IsBackgroundPageActive))]
    [NotifyPropertyChangedFor(nameof(WorkspaceAreaToggleTooltip))]
    [NotifyPropertyChangedFor(nameof(CanConnectFocus))]
    [NotifyCanExecuteChangedFor(nameof(StartConnectFocusCommand))]
    private WorkspaceTimestampArea _activeWorkspaceArea = WorkspaceTimestampArea.Story;

    public bool IsStoryPageActive => ActiveWorkspaceArea == WorkspaceTimestampArea.Story;

    public bool IsBackgroundPageActive => ActiveWorkspaceArea == WorkspaceTimestampArea.Background;

    public string WorkspaceAreaToggleTooltip => IsStoryPageActive ? "Show background workspace" : "Show story workspace";

    /// <summary>
    /// Changes run OnPlacementToolChanged, which raises the two derived IsXPlacementArmed flags.
    /// </summary>
    [ObservableProperty]
    private WorkspacePlacementTool _placementTool;

    public bool IsScenePlacementArmed => PlacementTool == WorkspacePlacementTool.Scene;

    public bool IsBackgroundFocusPlacementArmed => PlacementTool == WorkspacePlacementTool.BackgroundFocus;

    /// <summary>
    /// Merge is offered for a timestamp selection or for a focus selection. Focuses need at least
    /// two ids that are either all background or all story; a mixed set is never mergeable. When
    /// timestamps and focuses are both selected, the focus merge only counts if every focus lies on
    /// the same side as the selected timestamp area. For example, two background focuses with
    /// selected story timestamps give false unless the timestamps themselves are mergeable.
    /// </summary>
    public bool CanMergeSelectedFocuses
    {
        get
        {
            // Timestamps are only considered when at least one is selected; otherwise the area is
            // treated as null and timestampMergeable stays false.
            WorkspaceTimestampArea? timestampArea = SelectedTimestampIds.Count > 0
                ? SelectedTimestampArea
                : null;
            bool timestampMergeable = timestampArea is not null
                && TimestampMergeCommand.IsMergeable(
                    Workspace,
                    timestampArea.Value,
                    SelectedTimestampIds.Select(timestampId => timestampId.Value).ToArray());

            bool focusMergeable = false;
            if (SelectedFocusIds.Count >= 2)
            {
                List<FocusId> selectedFocusIds = SelectedFocusIds.ToList();
                if (selectedFocusIds.All(Workspace.IsBackgroundFocus))
                {
                    focusMergeable = MergeBackgroundFocusesCommand.IsMergeable(Workspace, selectedFocusIds);
                }
                else if (!selectedFocusIds.Any(Workspace.IsBackgroundFocus))
                {
                    focusMergeable = MergeFocusesCommand.IsMergeable(Workspace, selectedFocusIds);
                }
            }

            if (SelectedTimestampIds.Count > 0 && SelectedFocusIds.Count > 0)
            {
                bool selectionSideMatchesTimestampSide = SelectedTimestampArea is { } selectedArea
                    && SelectedFocusIds.All(focusId =>
                        Workspace.IsBackgroundFocus(focusId) == (selectedArea == WorkspaceTimestampArea.Background));
                return timestampMergeable || (focusMergeable && selectionSideMatchesTimestampSide);
            }

            return timestampMergeable || focusMergeable;
        }
    }

    /// <summary>
    /// Computed from the region-span flag and the three id sets. The selection raise methods and
    /// the HasRegionSpanSelection property announce changes to it.
    /// </summary>
    public bool HasWorkspaceSelection =>
        HasRegionSpanSelection ||
        SelectedSceneIds.Count > 0 ||
        SelectedFocusIds.Count > 0 ||
        SelectedTimestampIds.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWorkspaceSelection))]
    private bool _hasRegionSpanSelection;

    [ObservableProperty]
    private SnippetColorTheme _selectedSceneTheme;

    /// <summary>
    /// Selection is held as id sets, so adding the same id twice has no effect and the Toggle
    /// methods can use the result of Add to decide whether to remove instead.
    /// </summary>
    private readonly HashSet<FocusId> _selectedFocusIds = [];
    private readonly HashSet<WorkspaceSceneId> _selectedSceneIds = [];
    private readonly HashSet<TimestampId> _selectedTimestampIds = [];
    /// <summary>
    /// Fixed end of a shift-style timestamp range; it is valid only while SelectedTimestampArea is
    /// set and is cleared together with it.
    /// </summary>
    private TimestampId? _timestampSelectionAnchorId;

    /// <summary>
    /// Replacing the workspace raises CanConnectFocus and re-queries StartConnectFocusCommand, then
    /// runs OnWorkspaceChanged for the remaining refreshes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnectFocus))]
    [NotifyCanExecuteChangedFor(nameof(StartConnectFocusCommand))]
    private WorkspaceManager _workspace;

    [ObservableProperty]
    private bool _workspaceDebugOverlayVisible;

    [ObservableProperty]
    private string _workspaceDebugText = "workspace debug: idle";

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private string _searchResultText = string.Empty;

    /// <summary>
    /// Changing the filter resets the search cursor and reruns the search through
    /// OnSelectedSearchTypeChanged.
    /// </summary>
    [ObservableProperty]
    private WorkspaceSearchTypeChoice _selectedSearchType = AllSearchTypes;

    /// <summary>
    /// Picker entries for the search filter; only the first entry has a null kind, and it is the
    /// one that disables filtering.
    /// </summary>
    public IReadOnlyList<WorkspaceSearchTypeChoice> SearchTypeChoices { get; } =
    [
        AllSearchTypes,
        new(WorkspaceSearchTargetKind.Scene, "Scenes", "note"),
        new(WorkspaceSearchTargetKind.Connection, "Connectors", "link"),
        new(WorkspaceSearchTargetKind.Focus, "Focuses", "git-branch"),
        new(WorkspaceSearchTargetKind.Timestamp, "Timestamps", "clock")
    ];

    public ObservableCollection<WorkspaceSearchResult> SearchResults { get; } = [];

    [ObservableProperty]
    private WorkspaceSearchResult? _selectedSearchResult;

    public ObservableCollection<WorkspaceScenePickerNodeVm> LibraryScenePickerRoots { get; } = [];

    public ObservableCollection<ItemColor> PaletteColors { get; } = [];

    /// <summary>
    /// The camera instance is fixed for the view model's lifetime; only its bounds and provider
    /// change.
    /// </summary>
    public Camera Camera { get; } = new() { MinScale = WorkspaceCameraMinimumScale };

    public WorkspaceCanvasViewModel(
        WorkspaceManager workspace,
        ISettingsService settings,
        IThemeService themeService,
        IMutationEvents mutationEvents,
        AmbientRenderer ambientRenderer,
        RecycleBin? recycleBin = null,
        LibraryManager? library = null,
        IStatusNotificationService? statusNotifications = null,
        IUndoHistoryRegistry? undoHistoryRegistry = null,
        RecycleBin? libraryRecycleBin = null,
        Func<IEnumerable<WorkspaceManager>>? resolveAllWorkspaces = null,
        ProjectQuarantine? quarantine = null,
        TimelineManager? timelineManager = null)
    {
        // mutationEvents is checked before use because the CommandManager below needs it; the
        // other required services are checked as they are assigned.
        ArgumentNullException.ThrowIfNull(mutationEvents);
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ThemeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        MutationEvents = mutationEvents;
        AmbientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
        // A new quarantine is supplied when none is passed, so the command manager always has one.
        _commandManager = new CommandManager(mutationEvents, quarantine ?? new ProjectQuarantine());
        // The registry, when given, learns about this command manager immediately so shared undo
        // history can include it.
        if (undoHistoryRegistry is not null)
            undoHistoryRegistry.Register(_commandManager);
        UndoHistoryRegistry = undoHistoryRegistry;
        _workspace = workspace;
        RecycleBin = recycleBin;
        LibraryRecycleBin = libraryRecycleBin;
        Library = library;
        // The definition resolver exists only when a library is supplied; callers must handle a
        // null LibraryDefinitions.
        LibraryDefinitions = library is null
            ? null
            : new LibraryDefinitionResolver(library, libraryRecycleBin, undoHistoryRegistry);
        StatusNotifications = statusNotifications;
        // The default lambda reads the Workspace property each time it runs, so after
        // SwitchWorkspace it returns the new workspace rather than the one passed here.
        ResolveAllWorkspaces = resolveAllWorkspaces ?? (() => [Workspace]);
        TimelineManager = timelineManager;
        // The backing field is written directly so that OnSelectedSceneThemeChanged does not send
        // a SetSceneTheme toolbar request while the object is still being built.
        _selectedSceneTheme = workspace.ActiveSceneTheme;
        // Both calls read Workspace and Library, so they must come after those are assigned above.
        ReconcileLibraryScenePicker();
        RebuildPalette();
    }

    public ISettingsService Settings { get; }

    public IThemeService ThemeService { get; }

    public IMutationEvents MutationEvents { get; }

    public IStatusNotificationService? StatusNotifications { get; }

    public IUndoHistoryRegistry? UndoHistoryRegistry { get; }

    /// <summary>Resolves every currently loaded workspace for library-reference scans.</summary>
    public Func<IEnumerable<WorkspaceManager>> ResolveAllWorkspaces { get; }

    public TimelineManager? TimelineManager { get; }

    /// <summary>
    /// Counts every projection mutation callback, including deferred ones; ReconciliationCount
    /// below counts reconciliations actually carried out, so the two can be compared.
    /// </summary>
    internal int MutationCallbackCount { get; private set; }

    internal int ReconciliationCount { get; private set; }

    public AmbientRenderer AmbientRenderer { get; }

    /// <summary>
    /// Lets the view fade the feedback banner by binding opacity to the visibility flag.
    /// </summary>
    public double CommandFeedbackOpacity => CommandFeedbackVisible ? 1.0 : 0.0;

    /// <summary>Shared command owner for document undo/redo. UI code should translate user intent into commands, then refresh presentation state from the model.</summary>
    public override CommandManager CommandManager => _commandManager;

    public RecycleBin? RecycleBin { get; }
    public RecycleBin? LibraryRecycleBin { get; }

    public LibraryManager? Library { get; }
    public LibraryDefinitionResolver? LibraryDefinitions { get; }

    /// <summary>
    /// May be called only once: a second call throws even if it passes the same delegates, so a
    /// configured route is never silently replaced.
    /// </summary>
    internal void ConfigureSceneEditRoutes(
        Action<SceneData, string> renameScene,
        Action<SceneData, string> replaceSceneSummary)
    {
        ArgumentNullException.ThrowIfNull(renameScene);
        ArgumentNullException.ThrowIfNull(replaceSceneSummary);
        if (_renameScene is not null || _replaceSceneSummary is not null)
            throw new InvalidOperationException("Workspace scene edit routes are already configured.");

        _renameScene = renameScene;
        _replaceSceneSummary = replaceSceneSummary;
    }

    /// <summary>
    /// Passes the edit to the configured rename route; without ConfigureSceneEditRoutes it throws
    /// instead of editing the scene directly.
    /// </summary>
    internal void RenameSceneFromSurface(SceneData scene, string title) =>
        (_renameScene ?? throw new InvalidOperationException("Workspace scene title editing requires a canonical scene owner."))
            .Invoke(scene, title);

    internal void ReplaceSceneSummaryFromSurface(SceneData scene, string summary) =>
        (_replaceSceneSummary ?? throw new InvalidOperationException("Workspace scene summary editing requires a canonical document owner."))
            .Invoke(scene, summary);

    /// <summary>
    /// True while at least one library root folder still holds a scene that is not placed on any
    /// loaded workspace; ReconcileLibraryScenePicker raises this after each rebuild.
    /// </summary>
    public bool HasUnplacedLibraryScenes => LibraryScenePickerRoots.Count > 0;
    public IReadOnlyList<SnippetColorTheme> SceneThemes => SnippetColorTheme.BuiltIn;
    public IReadOnlyCollection<WorkspaceSceneId> SelectedSceneIds => _selectedSceneIds;
    public IReadOnlyCollection<FocusId> SelectedFocusIds => _selectedFocusIds;
    public IReadOnlyCollection<TimestampId> SelectedTimestampIds => _selectedTimestampIds;
    public WorkspaceTimestampArea? SelectedTimestampArea { get; private set; }
    /// <summary>
    /// Connecting needs the story page and at least two focuses. OnHistoryChanged and the area and
    /// workspace property changes re-announce it.
    /// </summary>
    public bool CanConnectFocus =>
        ActiveWorkspaceArea == WorkspaceTimestampArea.Story &&
        Workspace.GetAllFocuses().Count >= 2;

    public void ShowCommandFeedback(string? message)
    {
        // The message is replaced on every call, so the latest feedback wins.
        CommandFeedbackMessage = string.IsNullOrWhiteSpace(message) ? DefaultCommandFeedbackMessage : message;
        CommandFeedbackVisible = true;
        // Stopping and restarting the timer begins a fresh three-second window, so repeated
        // feedback keeps the banner visible until three seconds after the last call.
        DispatcherTimer timer = _commandFeedbackTimer ??= CreateCommandFeedbackTimer();
        timer.Stop();
        timer.Start();
    }

    private DispatcherTimer CreateCommandFeedbackTimer()
    {
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // One tick hides the banner; the timer stops itself so it does not fire again until
        // ShowCommandFeedback restarts it.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            CommandFeedbackVisible = false;
        };
        return timer;
    }

    public event Action<WorkspaceToolbarRequest>? ToolbarActionRequested;
    internal event Action<WorkspaceSearchTarget>? SearchRevealRequested;

    /// <summary>
    /// The target is stored before the event is raised, so handlers and later readers of
    /// PendingRevealTarget see the same request.
    /// </summary>
    public void RequestReveal(WorkspaceSearchTarget target, bool includeContext = false)
    {
        _pendingRevealTarget = target;
        _pendingRevealIncludesContext = includeContext;
        SearchRevealRequested?.Invoke(target);
    }

    internal WorkspaceSearchTarget? PendingRevealTarget => _pendingRevealTarget;
    internal bool PendingRevealIncludesContext => _pendingRevealIncludesContext;

    /// <summary>
    /// Clears the pending reveal only when the completed target equals the stored one by ==, so
    /// completing an older request does not erase a newer pending one.
    /// </summary>
    internal void CompleteReveal(WorkspaceSearchTarget target)
    {
        if (_pendingRevealTarget == target)
        {
            _pendingRevealTarget = null;
            _pendingRevealIncludesContext = false;
        }
    }

    public event Action? SceneSelectionChanged;
    public event Action? FocusSelectionChanged;

    /// <summary>
    /// Replaces the whole focus selection with one id and always raises the change, even if that id
    /// was already the only one selected.
    /// </summary>
    public void SelectOnlyFocus(Focus focus)
    {
        ArgumentNullException.ThrowIfNull(focus);
        _selectedFocusIds.Clear();
        _selectedFocusIds.Add(focus.Id);
        RaiseFocusSelectionChanged();
    }

    /// <summary>
    /// Add returns false for an id already in the set, which is the signal to remove it instead.
    /// </summary>
    public void ToggleFocusSelection(Focus focus)
    {
        ArgumentNullException.ThrowIfNull(focus);
        if (!_selectedFocusIds.Add(focus.Id))
            _selectedFocusIds.Remove(focus.Id);

        RaiseFocusSelectionChanged();
    }

    /// <summary>
    /// Duplicates in focusIds collapse in the set. The change is raised even when the new selection
    /// equals the old one.
    /// </summary>
    public void ReplaceFocusSelection(IEnumerable<FocusId> focusIds)
    {
        ArgumentNullException.ThrowIfNull(focusIds);
        _selectedFocusIds.Clear();
        foreach (FocusId focusId in focusIds)
            _selectedFocusIds.Add(focusId);
        RaiseFocusSelectionChanged();
    }

    public void ClearFocusSelection()
    {
        // Returns without notifying when nothing is selected, so listeners are not woken for a
        // no-op clear.
        if (_selectedFocusIds.Count == 0)
            return;

        _selectedFocusIds.Clear();
        RaiseFocusSelectionChanged();
    }

    /// <summary>
    /// Merge availability depends on the focus selection, so the merge command is re-queried
    /// together with the selection properties before the event fires.
    /// </summary>
    private void RaiseFocusSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedFocusIds));
        OnPropertyChanged(nameof(HasWorkspaceSelection));
        OnPropertyChanged(nameof(CanMergeSelectedFocuses));
        MergeSelectedFocusesCommand.NotifyCanExecuteChanged();
        FocusSelectionChanged?.Invoke();
    }

    public event Action? TimestampSelectionChanged;

    public void SelectOnlyTimestamp(Timestamp timestamp, WorkspaceTimestampArea area)
    {
        ArgumentNullException.ThrowIfNull(timestamp);
        // The clicked timestamp becomes both the whole selection and the range anchor.
        ReplaceTimestampSelection(area, [timestamp.Id], timestamp.Id);
    }

    public void ToggleTimestampSelection(Timestamp timestamp, WorkspaceTimestampArea area)
    {
        ArgumentNullException.ThrowIfNull(timestamp);
        // A selection spans only one area; toggling a timestamp on the other page restarts the
        // selection there.
        if (SelectedTimestampArea != area)
        {
            SelectOnlyTimestamp(timestamp, area);
            return;
        }

        if (!_selectedTimestampIds.Add(timestamp.Id))
            _selectedTimestampIds.Remove(timestamp.Id);
        // An existing anchor is kept; only the first toggle into an empty anchor makes the toggled
        // timestamp the anchor.
        TimestampId anchorId = _timestampSelectionAnchorId ?? timestamp.Id;
        _timestampSelectionAnchorId = anchorId;
        // Toggling off the last timestamp clears the area and the anchor so a later range starts
        // over.
        if (_selectedTimestampIds.Count == 0)
        {
            SelectedTimestampArea = null;
            _timestampSelectionAnchorId = null;
        }

        RaiseTimestampSelectionChanged();
    }

    public void SelectTimestampRange(Timestamp timestamp, WorkspaceTimestampArea area)
    {
        ArgumentNullException.ThrowIfNull(timestamp);
        SpanTrack<Timestamp> track = Workspace.TimestampTrack(area);
        // Falls back to a single selection when the area differs, there is no anchor, or the
        // anchor has since been removed from the track.
        if (SelectedTimestampArea != area ||
            _timestampSelectionAnchorId is not { } anchorId ||
            !track.Contains(anchorId.Value))
        {
            SelectOnlyTimestamp(timestamp, area);
            return;
        }

        // Both ends are found by position in the track. With the anchor at index 5 and the target
        // at index 2, startIndex is 2 and count is 4, so items 2 through 5 are selected, and the
        // anchor stays at 5 for the next range.
        int anchorIndex = track.IndexOf(track.GetById(anchorId.Value));
        int targetIndex = track.IndexOf(timestamp);
        int startIndex = Math.Min(anchorIndex, targetIndex);
        int count = Math.Abs(targetIndex - anchorIndex) + 1;
        ReplaceTimestampSelection(
            area,
            track.Items.Skip(startIndex).Take(count).Select(item => item.Id),
            anchorId);
    }

    public void ReplaceTimestampSelection(
        WorkspaceTimestampArea area,
        IEnumerable<TimestampId> timestampIds,
        TimestampId? anchorId = null)
    {
        ArgumentNullException.ThrowIfNull(timestampIds);
        _selectedTimestampIds.Clear();
        foreach (TimestampId timestampId in timestampIds)
            _selectedTimestampIds.Add(timestampId);
        // An empty id list clears the area and anchor rather than leaving an area with nothing
        // selected.
        SelectedTimestampArea = _selectedTimestampIds.Count > 0 ? area : null;
        // Without an explicit anchor, the first id enumerated from the set becomes the anchor.
        _timestampSelectionAnchorId = SelectedTimestampArea is null
            ? null
            : anchorId ?? _selectedTimestampIds.First();
        RaiseTimestampSelectionChanged();
    }

    public void ClearTimestampSelection()
    {
        // No notification when the selection is already empty.
        if (_selectedTimestampIds.Count == 0)
            return;

        _selectedTimestampIds.Clear();
        SelectedTimestampArea = null;
        _timestampSelectionAnchorId = null;
        RaiseTimestampSelectionChanged();
    }

    /// <summary>
    /// Timestamp selection feeds CanMergeSelectedFocuses as well, so the merge command is
    /// re-queried here too.
    /// </summary>
    private void RaiseTimestampSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedTimestampIds));
        OnPropertyChanged(nameof(SelectedTimestampArea));
        OnPropertyChanged(nameof(HasWorkspaceSelection));
        OnPropertyChanged(nameof(CanMergeSelectedFocuses));
        MergeSelectedFocusesCommand.NotifyCanExecuteChanged();
        TimestampSelectionChanged?.Invoke();
    }

    public bool IsSceneSelected(WorkspaceSceneId sceneId) => _selectedSceneIds.Contains(sceneId);

    /// <summary>
    /// Goes through ReplaceSceneSelection so the single path that raises the change is reused.
    /// </summary>
    public void SelectOnlyScene(WorkspaceScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ReplaceSceneSelection([scene.Id]);
    }

    public void ToggleSceneSelection(WorkspaceScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (!_selectedSceneIds.Add(scene.Id))
            _selectedSceneIds.Remove(scene.Id);

        RaiseSceneSelectionChanged();
    }

    /// <summary>
    /// Extends the selection between scenes of the clicked scene's focus, ordered by Start. A scene
    /// without a focus, or one missing from its focus list, or a focus with no selected scene,
    /// gives a single selection instead.
    /// </summary>
    public void SelectSceneRange(WorkspaceScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        Focus? focus = Workspace.GetSceneFocus(scene);
        if (focus is null)
        {
            SelectOnlyScene(scene);
            return;
        }

        List<WorkspaceScene> ordered = focus.Scenes.Items.OrderBy(s => s.Start).ToList();
        int targetIndex = ordered.FindIndex(s => s.Id.Equals(scene.Id));
        if (targetIndex < 0)
        {
            SelectOnlyScene(scene);
            return;
        }

        // The anchor is the earliest selected scene by Start, not the last one clicked. With
        // ordered scenes A to E and C selected, clicking E selects C, D and E. With B and D
        // selected, clicking A selects A and B and drops D. Selected scenes in other focuses are
        // always dropped.
        int anchorIndex = ordered.FindIndex(s => _selectedSceneIds.Contains(s.Id));
        if (anchorIndex < 0)
        {
            SelectOnlyScene(scene);
            return;
        }
        int start = Math.Min(anchorIndex, targetIndex);
        int end = Math.Max(anchorIndex, targetIndex);
        ReplaceSceneSelection(ordered.Skip(start).Take(end - start + 1).Select(s => s.Id));
    }

    public void ClearSceneSelection()
    {
        if (_selectedSceneIds.Count == 0)
            return;

        _selectedSceneIds.Clear();
        RaiseSceneSelectionChanged();
    }

    public void ReplaceSceneSelection(IEnumerable<WorkspaceSceneId> sceneIds)
    {
        ArgumentNullException.ThrowIfNull(sceneIds);
        _selectedSceneIds.Clear();
        foreach (WorkspaceSceneId id in sceneIds)
            _selectedSceneIds.Add(id);
        RaiseSceneSelectionChanged();
    }

    private void RaiseSceneSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedSceneIds));
        OnPropertyChanged(nameof(HasWorkspaceSelection));
        SceneSelectionChanged?.Invoke();
    }

    public event Action<WorkspaceScene>? SceneEditRequested;

    public void RequestEditScene(WorkspaceScene scene) => SceneEditRequested?.Invoke(scene);
    public event Action<SceneId>? SceneDataEditRequested;
    public void RequestEditSceneData(SceneId sceneDataId) => SceneDataEditRequested?.Invoke(sceneDataId);
    /// <summary>
    /// Scene data changes are announced through the same WorkspaceChanged event that command
    /// execution uses, so listeners need only one subscription.
    /// </summary>
    public void NotifySceneDataChanged() => WorkspaceChanged?.Invoke();

    /// <summary>
    /// Runs a command on behalf of other surfaces through the same path as local edits. Mutation
    /// callbacks during execution are deferred by the local-mutation depth, and the finally block
    /// restores the depth even if Execute throws.
    /// </summary>
    internal CommandResult ExecuteExternalCommand(Command command)
    {
        ArgumentNullException.ThrowIfNull(command);
        BeginLocalMutation();
        CommandResult result;
        try
        {
            result = CommandManager.Execute(command);
        }
        finally
        {
            EndLocalMutation();
        }

        // A failed command shows its error as feedback and returns early without broadcasting
        // history or WorkspaceChanged.
        if (!result.Success)
        {
            ShowCommandFeedback(result.Error?.Message);
            return result;
        }

        NotifyHistoryChanged();
        WorkspaceChanged?.Invoke();
        // Both flags are true because the two broadcasts just ran; the consume then only clears
        // the pending flag and counts the reconciliation.
        ConsumePendingProjectionReconcile(historyAlreadyRefreshed: true, workspaceAlreadyRefreshed: true);
        return result;
    }

    public event Action? WorkspaceChanged;

    [RelayCommand]
    private void AddScene()
    {
        if (IsScenePlacementArmed)
        {
            ClearPlacementTool();
            return;
        }

        ArmNewScenePlacement();
    }

    [RelayCommand(CanExecute = nameof(CanConnectFocus))]
    private void StartConnectFocus()
    {
        // The CanExecute guard keeps this tool to the story page with at least two focuses.
        PlacementTool = WorkspacePlacementTool.ConnectFocus;
    }

    [RelayCommand]
    private void StartBackgroundFocus()
    {
        // Switching to the background page first lets OnActiveWorkspaceAreaChanged clear a
        // connect-focus tool, and then the background-focus tool is toggled.
        ActiveWorkspaceArea = WorkspaceTimestampArea.Background;
        if (PlacementTool == WorkspacePlacementTool.BackgroundFocus)
        {
            ClearPlacementTool();
            return;
        }

        ArmPlacementTool(WorkspacePlacementTool.BackgroundFocus);
    }

    [RelayCommand]
    private void ToggleWorkspaceArea()
    {
        ActiveWorkspaceArea = IsStoryPageActive
            ? WorkspaceTimestampArea.Background
            : WorkspaceTimestampArea.Story;
    }

    [RelayCommand(CanExecute = nameof(CanMergeSelectedFocuses))]
    private void MergeSelectedFocuses()
    {
        // The merge itself is left to a ToolbarActionRequested handler; this command only raises
        // the request.
        RequestToolbarAction(WorkspaceToolbarAction.MergeSelectedFocuses);
    }

    public void SwitchWorkspace(WorkspaceManager workspace)
    {
        // RuntimeHelpers.GetHashCode gives an identity-based hash that ignores any Equals
        // override, so the log can tell the two workspace instances apart.
        int fromWorkspaceInstance = RuntimeHelpers.GetHashCode(Workspace);
        int toWorkspaceInstance = RuntimeHelpers.GetHashCode(workspace);
        ClearFocusSelection();
        ClearSceneSelection();
        ClearTimestampSelection();
        // The setter runs OnWorkspaceChanged, including the merge availability and search refresh,
        // after the selection sets are cleared and before the search cursor below is reset.
        Workspace = workspace;
        // A reveal pending for the old workspace is dropped so it is not applied to the new one.
        _pendingRevealTarget = null;
        _pendingRevealIncludesContext = false;
        ResetSearchCursor();

        Log.LogInformation(
            "Workspace canvas switched (fromInstance={FromWorkspaceInstance}, toInstance={ToWorkspaceInstance}, undoDepth={UndoDepth}, nextUndoCommand={NextUndoCommand})",
            fromWorkspaceInstance,
            toWorkspaceInstance,
            CommandManager.UndoCount,
            CommandManager.UndoHistory.FirstOrDefault() ?? "(none)");
    }

    /// <summary>
    /// Generated property changes call this only when the workspace actually changes. It refreshes
    /// everything derived from the workspace: merge and connect availability, the library picker,
    /// the theme (synced without an echo request), the palette and search results.
    /// </summary>
    partial void OnWorkspaceChanged(WorkspaceManager value)
    {
        StartConnectFocusCommand.NotifyCanExecuteChanged();
        MergeSelectedFocusesCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanMergeSelectedFocuses));
        ReconcileLibraryScenePicker();
        SyncSelectedSceneTheme(value.ActiveSceneTheme);
        RebuildPalette();
        RefreshSearchResults();
    }

    /// <summary>
    /// Animates the camera to the current occupied workspace content. When no content
    /// bounds are available, default empty-workspace bounds are used.
    /// </summary>
    public void FitCameraToNewWorkspace()
    {
        // The target bounds come from ResolveNewWorkspaceFitBounds, so an empty workspace still
        // gets a sensible framing.
        Camera.AnimateToBounds(ResolveNewWorkspaceFitBounds());
    }

    internal Rect ResolveNewWorkspaceFitBounds()
    {
        // The provider is optional and may return null; either case yields the default bounds.
        return Camera.FitBoundsProvider?.Invoke() ?? DefaultEmptyWorkspaceFitBounds;
    }

    [TeardownEchoSafe]
    partial void OnSelectedSceneThemeChanged(SnippetColorTheme value)
    {
        // Runs only when the property setter changes the value, that is, when the user picks a
        // theme; the document change is requested through the toolbar route rather than applied
        // here.
        RequestToolbarAction(WorkspaceToolbarAction.SetSceneTheme, themeName: value.Name);
    }

    // Programmatic sync records the current document value without sending a no-op
    // theme request.
    private void SyncSelectedSceneTheme(SnippetColorTheme value)
    {
        // Writing the field directly skips OnSelectedSceneThemeChanged, while raising
        // PropertyChanged by hand still updates bindings.
        _selectedSceneTheme = value;
        OnPropertyChanged(nameof(SelectedSceneTheme));
    }

    partial void OnSearchQueryChanged(string value)
    {
        // A new query invalidates the cursor position, so navigation restarts from the first or
        // last match.
        ResetSearchCursor();
        RefreshSearchResults();
    }

    partial void OnSelectedSearchTypeChanged(WorkspaceSearchTypeChoice value)
    {
        ResetSearchCursor();
        RefreshSearchResults();
    }

    partial void OnSelectedSearchResultChanged(WorkspaceSearchResult? value)
    {
        // Null appears when RefreshSearchResults drops a result that no longer matches; there is
        // nothing to reveal then.
        if (value is null)
            return;

        _currentSearchTarget = value.Target;
        int index = SearchResults.IndexOf(value);
        // The counter is one-based: the first of three results shows "1 / 3". A result missing
        // from the list clears the text.
        SearchResultText = index < 0 ? string.Empty : $"{index + 1} / {SearchResults.Count}";
        RequestReveal(value.Target);
    }

    [RelayCommand]
    private void FindNext() => NavigateSearch(forward: true);

    [RelayCommand]
    private void FindPrevious() => NavigateSearch(forward: false);

    private void NavigateSearch(bool forward)
    {
        // A blank or whitespace-only query only resets the cursor; no search runs.
        if (SearchQuery.Trim().Length == 0)
        {
            ResetSearchCursor();
            return;
        }

        // Results are rebuilt on each step so navigation reflects edits made since the last
        // search.
        RefreshSearchResults();
        if (SearchResults.Count == 0)
        {
            _currentSearchTarget = null;
            SearchResultText = "No matches";
            return;
        }

        // The current position is found by target equality; a cursor that is null or no longer in
        // the results gives -1.
        int currentIndex = _currentSearchTarget is { } currentTarget
            ? SearchResults.ToList().FindIndex(result => result.Target.Equals(currentTarget))
            : -1;
        // Forward from -1 lands on 0, and forward past the end wraps to 0. Backward from -1 or 0
        // wraps to the last result. With four results, forward from 3 gives 0 and backward from 0
        // gives 3.
        int nextIndex = forward
            ? (currentIndex + 1) % SearchResults.Count
            : currentIndex <= 0
                ? SearchResults.Count - 1
                : currentIndex - 1;

        // Navigation moves the cursor and requests a reveal but leaves SelectedSearchResult as it
        // is.
        WorkspaceSearchResult result = SearchResults[nextIndex];
        _currentSearchTarget = result.Target;
        SearchResultText = $"{nextIndex + 1} / {SearchResults.Count}";
        RequestReveal(result.Target);
    }

    private void RefreshSearchResults()
    {
        // The trimmed query is used both for the emptiness check and for matching, so surrounding
        // spaces never affect matches.
        string query = SearchQuery.Trim();
        List<WorkspaceSearchResult> results = query.Length == 0
            ? []
            : FindSearchResults(query);
        // SyncInPlace updates the bound collection instead of replacing it, so the list view keeps
        // the same collection instance.
        SearchResults.SyncInPlace(results);

        // A selection that no longer appears among the results is cleared so the list never shows
        // a stale selected item.
        if (SelectedSearchResult is not null && !SearchResults.Contains(SelectedSearchResult))
            SelectedSearchResult = null;
    }

    /// <summary>
    /// Results come in a fixed order: the story area, then the background area. In each area all
    /// timestamps come first, then for each lane and focus the focus itself, its scenes and, on the
    /// story page only, its outgoing connections.
    /// </summary>
    private List<WorkspaceSearchResult> FindSearchResults(string query)
    {
        List<WorkspaceSearchResult> results = [];
        WorkspaceSearchTargetKind? filter = SelectedSearchType.Kind;
        foreach (WorkspaceTimestampArea area in new[] { WorkspaceTimestampArea.Story, WorkspaceTimestampArea.Background })
        {
            foreach (Timestamp timestamp in Workspace.TimestampTrack(area).Items)
            {
                if (Includes(WorkspaceSearchTargetKind.Timestamp, filter) && Contains(timestamp.Text, query))
                {
                    results.Add(WorkspaceSearchResult.Create(
                        new WorkspaceSearchTarget(WorkspaceSearchTargetKind.Timestamp, timestamp.Id.Value, area),
                        timestamp.Text));
                }
            }

            // Background and story areas use separate lane collections, chosen by the area being
            // scanned.
            foreach (Lane lane in (area == WorkspaceTimestampArea.Background ? Workspace.BackgroundLanes : Workspace.Lanes).Items)
            {
                foreach (Focus focus in lane.Focuses.Items)
                {
                    if (Includes(WorkspaceSearchTargetKind.Focus, filter) && Contains(focus.Concept, query))
                    {
                        results.Add(WorkspaceSearchResult.Create(
                            new WorkspaceSearchTarget(WorkspaceSearchTargetKind.Focus, focus.Id.Value, area),
                            focus.Concept));
                    }

                    foreach (WorkspaceScene scene in focus.Scenes.Items)
                    {
                        if (Includes(WorkspaceSearchTargetKind.Scene, filter) && Contains(scene.Scene.Data.Title, query))
                        {
                            results.Add(WorkspaceSearchResult.Create(
                                new WorkspaceSearchTarget(WorkspaceSearchTargetKind.Scene, scene.Id.Value, area),
                                scene.Scene.Data.Title));
                        }
                    }

                    // Connections are only searched on the story page, so a connector search never
                    // returns background results.
                    if (area == WorkspaceTimestampArea.Story)
                    {
                        foreach (FocusConnect connection in focus.Outgoing.Items)
                        {
                            if (Includes(WorkspaceSearchTargetKind.Connection, filter) && Contains(connection.ConnectReason, query))
                            {
                                results.Add(WorkspaceSearchResult.Create(
                                    new WorkspaceSearchTarget(
                                        WorkspaceSearchTargetKind.Connection,
                                        connection.Id.Value,
                                        area),
                                    connection.ConnectReason));
                            }
                        }
                    }
                }
            }
        }

        return results;
    }

    private static bool Includes(
        WorkspaceSearchTargetKind kind,
        WorkspaceSearchTargetKind? filter) =>
        filter is null || kind == filter.Value;

    private void ResetSearchCursor()
    {
        _currentSearchTarget = null;
        SearchResultText = string.Empty;
    }

    /// <summary>
    /// Ordinal, case-insensitive substring match: "door" matches "Back Door".
    /// </summary>
    private static bool Contains(string text, string query) =>
        text.Contains(query, StringComparison.OrdinalIgnoreCase);

    public void RequestToolbarAction(WorkspaceToolbarAction action, ItemColor? color = null, string? themeName = null)
    {
        ToolbarActionRequested?.Invoke(new WorkspaceToolbarRequest(action, color, themeName));
    }

    [RelayCommand]
    private void RecolorSelection(ItemColor color)
    {
        // Only scene, focus and timestamp ids count here; a region-span selection on its own
        // raises no recolor request.
        if (SelectedSceneIds.Count == 0 && SelectedFocusIds.Count == 0 && SelectedTimestampIds.Count == 0)
            return;

        RequestToolbarAction(WorkspaceToolbarAction.RecolorSelection, color);
    }

    [RelayCommand]
    private void AddCustomColor() => RequestToolbarAction(WorkspaceToolbarAction.AddCustomColor);

    public void ClearPlacementTool()
    {
        // Resets the armed library scene as well, so a later generic scene placement cannot reuse
        // a stale library id.
        ArmedSceneDataId = null;
        PlacementTool = WorkspacePlacementTool.None;
    }

    public SceneId? ArmedSceneDataId { get; private set; }

    public void ArmNewScenePlacement()
    {
        // Null armed data means the placement creates a new scene instead of placing a library
        // scene.
        ArmedSceneDataId = null;
        PlacementTool = WorkspacePlacementTool.Scene;
    }

    public void ArmLibraryScenePlacement(SceneId sceneDataId)
    {
        // Also throws when there is no library at all, because the null-conditional lookup then
        // yields null.
        if (Library?.FindSceneData(sceneDataId) is null)
            throw new InvalidOperationException("The selected Library scene no longer exists.");
        // Placement is checked against every loaded workspace, not only the current one, so a
        // library scene can appear on at most one of them.
        if (PlacedSceneDataIds().Contains(sceneDataId))
            throw new InvalidOperationException("The selected Library scene is already on the Workspace.");

        ArmedSceneDataId = sceneDataId;
        PlacementTool = WorkspacePlacementTool.Scene;
    }

    public void ArmPlacementTool(WorkspacePlacementTool tool)
    {
        // Disarming must go through ClearPlacementTool, which also resets ArmedSceneDataId; this
        // method leaves ArmedSceneDataId untouched.
        if (tool == WorkspacePlacementTool.None)
            throw new ArgumentOutOfRangeException(nameof(tool));
        PlacementTool = tool;
    }

    partial void OnPlacementToolChanged(WorkspacePlacementTool value)
    {
        OnPropertyChanged(nameof(IsScenePlacementArmed));
        OnPropertyChanged(nameof(IsBackgroundFocusPlacementArmed));
    }

    partial void OnActiveWorkspaceAreaChanged(WorkspaceTimestampArea value)
    {
        // Each page drops a tool that belongs to the other one: the background-focus tool on the
        // story page and the connect-focus tool on the background page.
        if ((value == WorkspaceTimestampArea.Story
             && PlacementTool == WorkspacePlacementTool.BackgroundFocus)
            || (value == WorkspaceTimestampArea.Background
                && PlacementTool == WorkspacePlacementTool.ConnectFocus))
        {
            ClearPlacementTool();
        }
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // The command name is read before undoing because the front of the undo history changes
        // once the undo runs.
        string commandType = CommandManager.UndoHistory.FirstOrDefault() ?? "(none)";
        int workspaceInstance = RuntimeHelpers.GetHashCode(Workspace);
        LogUndoGraphState("before", commandType, workspaceInstance, Workspace);

        // Callbacks raised while undoing are deferred, and the finally block keeps the depth
        // balanced if Undo throws.
        BeginLocalMutation();
        try
        {
            CommandManager.Undo();
        }
        finally
        {
            EndLocalMutation();
        }

        // The same instance hash is logged in both phases so the before and after entries can be
        // paired.
        LogUndoGraphState("after", commandType, workspaceInstance, Workspace);

        // Broadcast the restored state so open surfaces refresh.
        NotifyHistoryChanged();
        WorkspaceChanged?.Invoke();
        ConsumePendingProjectionReconcile(historyAlreadyRefreshed: true, workspaceAlreadyRefreshed: true);
    }

    /// <summary>
    /// Logs focus, connection and validation counts for the graph, naming only the first issue
    /// about an unknown connection source or target.
    /// </summary>
    private static void LogUndoGraphState(
        string phase,
        string commandType,
        int workspaceInstance,
        WorkspaceManager workspace)
    {
        // Any failure while capturing or validating is logged as a warning and swallowed, so
        // diagnostics cannot interrupt the undo.
        try
        {
            RootedFocusGraph graph = workspace.CaptureFocusGraph();
            FocusGraphValidationResult validation = RootedFocusGraphValidator.Validate(graph);
            FocusGraphValidationIssue? endpointIssue = validation.Issues.FirstOrDefault(issue =>
                issue.Code is FocusGraphIssueCode.UnknownConnectionSource or FocusGraphIssueCode.UnknownConnectionTarget);

            Log.LogInformation(
                "Workspace undo graph {Phase} (commandType={CommandType}, workspaceInstance={WorkspaceInstance}, focusCount={FocusCount}, connectionCount={ConnectionCount}, issueCount={IssueCount}, endpointIssue={EndpointIssue}, fromId={FromId}, toId={ToId})",
                phase,
                commandType,
                workspaceInstance,
                graph.Nodes.Length,
                graph.Edges.Length,
                validation.Issues.Length,
                endpointIssue?.Code.ToString() ?? "(none)",
                endpointIssue?.FromId?.ToString() ?? "(none)",
                endpointIssue?.ToId?.ToString() ?? "(none)");
        }
        catch (Exception ex)
        {
            Log.LogWarning(
                ex,
                "Workspace undo graph capture failed (phase={Phase}, commandType={CommandType}, workspaceInstance={WorkspaceInstance})",
                phase,
                commandType,
                workspaceInstance);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        // Same bracketing and broadcast sequence as Undo, without the graph logging.
        BeginLocalMutation();
        try
        {
            CommandManager.Redo();
        }
        finally
        {
            EndLocalMutation();
        }

        NotifyHistoryChanged();
        WorkspaceChanged?.Invoke();
        ConsumePendingProjectionReconcile(historyAlreadyRefreshed: true, workspaceAlreadyRefreshed: true);
    }

    /// <summary>
    /// Re-queries every command whose availability depends on model state, then rebuilds derived
    /// views. The theme goes through SyncSelectedSceneTheme so reading the restored document theme
    /// does not send a SetSceneTheme request back.
    /// </summary>
    protected override void OnHistoryChanged()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        StartConnectFocusCommand.NotifyCanExecuteChanged();
        MergeSelectedFocusesCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanMergeSelectedFocuses));
        OnPropertyChanged(nameof(CanConnectFocus));
        ReconcileLibraryScenePicker();
        SyncSelectedSceneTheme(Workspace.ActiveSceneTheme);
        RebuildPalette();
    }

    internal void OnProjectionMutation(ChangeSet changeSet)
    {
        // Counted before the depth check, so deferred callbacks are included in the total.
        MutationCallbackCount++;
        if (_localMutationDepth > 0)
        {
            _projectionReconcilePending = true;
            return;
        }

        // Outside local suppression, outside changes are reconciled at once.
        ReconcileProjection(recordMeasurement: true);
    }

    internal void BeginLocalMutation() => _localMutationDepth++;

    /// <summary>
    /// Each EndLocalMutation must match an earlier BeginLocalMutation; an extra call throws instead
    /// of letting the depth go negative.
    /// </summary>
    internal void EndLocalMutation()
    {
        if (_localMutationDepth == 0)
            throw new InvalidOperationException("Workspace local-mutation suppression is unbalanced.");
        _localMutationDepth--;
    }

    internal bool ConsumePendingProjectionReconcile(
        bool historyAlreadyRefreshed = false,
        bool workspaceAlreadyRefreshed = false)
    {
        // Must run after every local mutation has ended, otherwise the deferred work could run in
        // the middle of a command.
        if (_localMutationDepth != 0)
            throw new InvalidOperationException("Workspace projection reconciliation cannot run inside local-mutation suppression.");
        if (!_projectionReconcilePending)
            return false;

        // The flag is cleared before the callbacks run, so a reconcile raised from a
        // WorkspaceChanged handler is not consumed twice.
        _projectionReconcilePending = false;
        ReconciliationCount++;
        // The flags let callers that already broadcast history or WorkspaceChanged avoid repeating
        // them. With both false, the consume performs both itself.
        if (!historyAlreadyRefreshed)
            OnHistoryChanged();
        if (!workspaceAlreadyRefreshed)
            WorkspaceChanged?.Invoke();
        return true;
    }

    internal void ReconcileProjection(bool recordMeasurement = true)
    {
        // Callers passing false do not increase ReconciliationCount.
        if (recordMeasurement) ReconciliationCount++;
        // Search is refreshed first so handlers of the later notifications see current results.
        RefreshSearchResults();
        OnHistoryChanged();
        WorkspaceChanged?.Invoke();
    }

    private void RebuildPalette()
    {
        // The active scene theme's palette followed by the workspace's custom colors.
        var colors = new List<ItemColor>(Workspace.ActiveSceneTheme.Palette.Count + Workspace.CustomColors.Count);
        colors.AddRange(Workspace.ActiveSceneTheme.Palette);
        colors.AddRange(Workspace.CustomColors);
        PaletteColors.SyncInPlace(colors);
    }

    private void ReconcileLibraryScenePicker()
    {
        // Placed ids are computed once and shared by the whole tree walk instead of scanning
        // workspaces for each folder.
        HashSet<SceneId> placedSceneDataIds = PlacedSceneDataIds();
        // Only the on-screen and off-screen root folders are offered, and only while each still
        // holds an unplaced scene somewhere below it; without a library the picker is empty.
        List<ISceneExplore> items = Library is null
            ? []
            : [.. new SceneFolder[] { Library.StoryScenePosition, Library.OffScreenScenePosition }
                .Where(folder => ContainsUnplacedScene(folder, placedSceneDataIds))];
        ReconcileScenePickerNodes(LibraryScenePickerRoots, items, placedSceneDataIds);
        if (Library is not null)
        {
            // Display labels are applied after reconciliation because the update step resets each
            // root's name to its folder name every time.
            WorkspaceScenePickerNodeVm? storyFolder = LibraryScenePickerRoots.FirstOrDefault(node =>
                node.Id == Library.StoryScenePosition.Id.Value);
            if (storyFolder is not null)
                storyFolder.Name = "On-screen";

            WorkspaceScenePickerNodeVm? offScreenFolder = LibraryScenePickerRoots.FirstOrDefault(node =>
                node.Id == Library.OffScreenScenePosition.Id.Value);
            if (offScreenFolder is not null)
                offScreenFolder.Name = "Off-screen";
        }
        // Raised by hand because HasUnplacedLibraryScenes is computed from the roots collection.
        OnPropertyChanged(nameof(HasUnplacedLibraryScenes));
    }

    public void ExpandLibraryScenePicker()
    {
        foreach (WorkspaceScenePickerNodeVm node in LibraryScenePickerRoots)
            ExpandScenePickerNode(node);
    }

    private static void ExpandScenePickerNode(WorkspaceScenePickerNodeVm node)
    {
        // Leaf nodes have no expansion state; recursion stops at them.
        if (!node.IsFolder)
            return;

        node.IsExpanded = true;
        foreach (WorkspaceScenePickerNodeVm child in node.Children)
            ExpandScenePickerNode(child);
    }

    private HashSet<SceneId> PlacedSceneDataIds()
    {
        // Collects scene data ids from every loaded workspace; a scene placed in several
        // workspaces appears once in the set.
        return [.. ResolveAllWorkspaces()
            .SelectMany(w => w.GetAllScenes())
            .Select(scene => scene.Scene.Data.Id)];
    }

    /// <summary>
    /// Recursive: a folder counts only if some scene below it, at any depth, is unplaced. Empty
    /// folders and folders holding only placed scenes count as false, as do items of any other
    /// type.
    /// </summary>
    private static bool ContainsUnplacedScene(
        SceneFolder folder,
        IReadOnlySet<SceneId> placedSceneDataIds) =>
        folder.Items.Items.Any(item => item switch
        {
            SceneData data => !placedSceneDataIds.Contains(data.Id),
            SceneFolder child => ContainsUnplacedScene(child, placedSceneDataIds),
            _ => false
        });

    /// <summary>
    /// Filters one level of a folder with the same rule, keeping unplaced scenes and subfolders
    /// that still lead to one.
    /// </summary>
    private static List<ISceneExplore> VisibleScenePickerItems(
        SceneFolder folder,
        IReadOnlySet<SceneId> placedSceneDataIds) =>
        [.. folder.Items.Items.Where(item => item switch
        {
            SceneData data => !placedSceneDataIds.Contains(data.Id),
            SceneFolder child => ContainsUnplacedScene(child, placedSceneDataIds),
            _ => false
        })];

    private static void ReconcileScenePickerNodes(
        ObservableCollection<WorkspaceScenePickerNodeVm> nodes,
        IReadOnlyList<ISceneExplore> items,
        IReadOnlySet<SceneId> placedSceneDataIds)
    {
        // Rows are matched to items by id: missing items get a new node from the factory, and
        // matched nodes are updated in place so expansion state survives a rebuild.
        nodes.ReconcileById(
            items,
            item => item.Id,
            node => node.Id,
            item => CreateScenePickerNode(item, placedSceneDataIds),
            (item, node) =>
            {
                // Existing nodes pick up renamed titles and folder names; an item that is neither
                // a scene nor a folder throws.
                node.Name = item switch
                {
                    SceneData data => data.Title,
                    SceneFolder folder => folder.Name,
                    _ => throw new InvalidOperationException("Unsupported Library scene-tree item.")
                };
                // Folder children are reconciled recursively with the same placed-id set, so
                // placed scenes disappear from nested folders too.
                if (item is SceneFolder sceneFolder)
                    ReconcileScenePickerNodes(node.Children, VisibleScenePickerItems(sceneFolder, placedSceneDataIds), placedSceneDataIds);
                return node;
            });
    }

    private static WorkspaceScenePickerNodeVm CreateScenePickerNode(
        ISceneExplore item,
        IReadOnlySet<SceneId> placedSceneDataIds)
    {
        // Scene nodes carry the scene data id used for placement; folder nodes carry none.
        WorkspaceScenePickerNodeVm node = item switch
        {
            SceneData data => new(data.Id.Value, data.Title, data.Id),
            SceneFolder folder => new(folder.Id.Value, folder.Name),
            _ => throw new InvalidOperationException("Unsupported Library scene-tree item.")
        };

        // A new folder node starts with no children and is filled through the same reconcile path
        // that later updates use.
        if (item is SceneFolder sceneFolder)
            ReconcileScenePickerNodes(node.Children, VisibleScenePickerItems(sceneFolder, placedSceneDataIds), placedSceneDataIds);
        return node;
    }
}
