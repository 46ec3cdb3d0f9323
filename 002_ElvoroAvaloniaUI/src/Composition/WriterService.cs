using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Tracks the open Writer windows — one per scene — and enforces single instance per scene by
/// reactivating an existing window instead of creating a quiet duplicate. Raises
/// <see cref="PaneActivated"/> / <see cref="PaneClosed"/> for the docked-pane shell.
/// </summary>
internal sealed class WriterService : IWriterService, IDisposable
{
    private readonly IWindowFactory _windowFactory;
    private readonly ISceneSwitchService _switchService;
    /// <summary>
    /// Never null: a no-op subscription stands in when no mutation events are given, so Dispose
    /// needs no check.
    /// </summary>
    private readonly IDisposable _mutationSubscription;

    /// <summary>The Background Notes catalog Reference pages flow from — nothing attached for tests.</summary>
    private IBackgroundNoteReferenceCatalog? _backgroundNotes;

    /// <summary>The panel-reference editor documents Reference satellite windows open — nothing attached for tests.</summary>
    private IEditorPanelReferenceCatalog? _editorPanelReferences;

    /// <summary>Exposes currently open writers for unit tests.</summary>
    internal IReadOnlyDictionary<Guid, Window> OpenWindowsForTests => _openWindows;

    /// <summary>
    /// The application's scene-editing session, read at switch time. Shared, never owned.
    /// </summary>
    internal SceneEditSession? EditSession { get; set; }

    /// <summary>
    /// The application's current workspace, for the beat-timeline scope each window opens.
    /// Shared, never owned.
    /// </summary>
    internal WorkspaceManager? Workspace { get; set; }

    /// <summary>
    /// The library the open windows read against. Shared, never owned.
    /// </summary>
    internal LibraryViewModel? Library { get; set; }

    // The manager that owns Workspace's timelines, handed to each window as it opens.
    internal TimelineManager? TimelineManager { get; set; }

    /// <summary>
    /// Keyed by entity id, which may be a scene, a tag or a background note; one window per id.
    /// </summary>
    private readonly Dictionary<Guid, Window> _openWindows = new();

    /// <summary>
    /// Floating references staying live across docking. Separate from
    /// <see cref="_openWindows"/> by design, but both tables can hold one note at once, so a
    /// dead note must be closed from either.
    /// </summary>
    private readonly Dictionary<Guid, BackgroundNoteReferenceWindow> _floatingReferences = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="WriterService"/> class.
    /// </summary>
    /// <param name="windowFactory">Creates writer windows.</param>
    /// <param name="switchService">Opens other scenes from the shell's scene switcher.</param>
    /// <param name="mutationEvents">Publishes work mutations for teardown. Optional so tests can
    /// construct the service without a wired command host.</param>
    internal WriterService(
        IWindowFactory windowFactory,
        ISceneSwitchService switchService,
        IMutationEvents? mutationEvents = null)
    {
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        _switchService = switchService ?? throw new ArgumentNullException(nameof(switchService));
        // Any mutation at all triggers a full sweep of both tables, closing windows whose subject
        // no longer resolves.
        _mutationSubscription = mutationEvents?.Subscribe(
                MutationInterest.Everything,
                _ => CloseWindowsForDeadSubjects())
            ?? NullSubscription.Instance;
    }

    private void CloseWindowsForDeadSubjects()
    {
        // Snapshots with ToList, because Close fires Closed handlers that remove entries from the
        // tables being walked.
        foreach ((Guid entityId, Window window) in _openWindows.ToList())
        {
            if (!EntityStillExists(entityId))
                window.Close();
        }

        foreach ((Guid noteId, BackgroundNoteReferenceWindow window) in _floatingReferences.ToList())
        {
            if (!EntityStillExists(noteId))
                window.Close();
        }
    }

    /// <summary>
    /// The same Guid is tried as a scene, recycled scene, tag and background note in turn; any hit
    /// counts as alive.
    /// </summary>
    private bool EntityStillExists(Guid entityId)
    {
        var sceneId = new SceneId(entityId);
        if (Library?.Manager.FindSceneData(sceneId) is not null)
            return true;

        // With no Library attached, only the background-notes catalog can vouch for the entity.
        if (Library is { } library)
        {
            // `FindSceneData` reads the workspace store only, so a scene sitting in the
            // recycle bin needs its own check to count as still existing.
            if (Elvoro.Commands.AppDomain.Recycle.RecycledSceneDataScan.AllSceneData(library.RecycleBin)
                .Any(scene => scene.Id == sceneId))
            {
                return true;
            }

            if (library.Definitions.FindTag(new TagId(entityId)) is not null)
                return true;

            if (library.Definitions.FindBackgroundNote(new BackgroundNoteId(entityId)) is not null)
                return true;
        }

        // Last resort: a note the catalog can still open counts as existing even when the
        // definitions no longer list it.
        return _backgroundNotes?.Open(entityId) is not null;
    }

    /// <summary>
    /// Must be attached before the first Reference page opens — attaching later
    /// leaves windows already shown with no catalog.
    /// </summary>
    internal void AttachBackgroundNotes(IBackgroundNoteReferenceCatalog catalog) =>
        _backgroundNotes = catalog ?? throw new ArgumentNullException(nameof(catalog));

    /// <summary>The attached Background Notes catalog, if any.</summary>
    public IBackgroundNoteReferenceCatalog? BackgroundNotes => _backgroundNotes;

    /// <summary>Must land before the first Reference satellite window opens — see <see cref="AttachBackgroundNotes"/>.</summary>
    internal void AttachEditorPanelReferences(IEditorPanelReferenceCatalog catalog) =>
        _editorPanelReferences = catalog ?? throw new ArgumentNullException(nameof(catalog));

    public IEditorPanelReferenceCatalog? References => _editorPanelReferences;

    /// <summary>Fires when a floating reference asks to open its note in the Library.</summary>
    public event Action<Guid>? OpenBackgroundNoteInLibraryRequested;

    public void RequestOpenBackgroundNoteInLibrary(Guid noteId)
    {
        // The request is raised only for a note that still resolves through the catalog or the
        // definitions, so listeners never receive a dead id.
        if (_backgroundNotes?.Open(noteId) is not null ||
            Library?.Definitions.FindBackgroundNote(new BackgroundNoteId(noteId)) is not null)
        {
            OpenBackgroundNoteInLibraryRequested?.Invoke(noteId);
        }
    }

    public void RegisterFloatingReference(Guid noteId, BackgroundNoteReferenceWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A second registration for the same note replaces the first window in the table without
        // closing it.
        _floatingReferences[noteId] = window;
    }

    public void UnregisterFloatingReference(Guid noteId) => _floatingReferences.Remove(noteId);

    public BackgroundNoteReferenceWindow? FloatingReference(Guid noteId) =>
        _floatingReferences.GetValueOrDefault(noteId);

    /// <summary>Raised when the pane for a scene becomes active (its writer opened or reactivated).</summary>
    public event Action<Guid>? PaneActivated;

    /// <summary>Raised when a scene's writer closes, so its pane can be removed.</summary>
    public event Action<Guid>? PaneClosed;

    /// <inheritdoc />
    public Window OpenWriter(
        DraftPaneViewModel pane,
        Visual launchSource,
        bool fullscreen,
        PixelPoint? position = null,
        double width = 0,
        double height = 0)
    {
        ArgumentNullException.ThrowIfNull(pane);
        ArgumentNullException.ThrowIfNull(launchSource);

        Guid sceneId = pane.EntityId;
        // Single instance per scene: an open writer is surfaced and returned, and the new launch
        // arguments are ignored.
        if (_openWindows.TryGetValue(sceneId, out Window? existing))
        {
            ActivateExistingWindow(existing);
            PaneActivated?.Invoke(sceneId);
            return existing;
        }

        var owner = TopLevel.GetTopLevel(launchSource) as Window;
        WriterWindow window = _windowFactory.CreateWriterWindow(
            pane, this, fullscreen, owner, launchSource, position, width, height);
        // These attachments run after creation, since the factory builds the window without
        // service-specific wiring.
        window.AttachSceneSwitch(_switchService);
        window.AttachTimelineScope(Workspace, TimelineManager, Library?.SelectedTimeline);
        // Dragging to a screen edge docks the scene only for a windowed writer; a fullscreen one
        // has no edge to drag to.
        window.AttachRedock(EditSession, edgeDocking: !fullscreen);

        // Claim comes last so a throw during attachment leaves no entry for a half-built window.
        Claim(sceneId, window);
        PaneActivated?.Invoke(sceneId);
        return window;
    }

    /// <summary>
    /// Surfaces an already-open writer for <paramref name="entityId"/> (fullscreen, entity
    /// workspace) without the dock's activate-event round trip, which is re-entrant there.
    /// </summary>
    public bool TryActivateExisting(Guid entityId)
    {
        if (!_openWindows.TryGetValue(entityId, out Window? existing))
            return false;

        ActivateExistingWindow(existing);
        PaneActivated?.Invoke(entityId);
        return true;
    }

    public bool TryCloseExisting(Guid entityId)
    {
        if (!_openWindows.TryGetValue(entityId, out Window? existing))
            return false;

        existing.Close();
        return true;
    }

    private static void ActivateExistingWindow(Window window)
    {
        // Hidden in the tray: a naked Activate can target a window the user cannot see.
        if (!window.IsVisible)
            return;

        // Restored before activation, since activating a minimized window does not bring it on
        // screen.
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        // Windows grants foreground rights only to the process holding the last input — so a
        // plain Activate from a dock toggle (not from a click IN another app) quite often
        // leaves a floating tool window behind it. The Topmost flip is the standard lift that
        // re-stacks without the deactivation side effects SetForegroundWindow workarounds have.
        window.Topmost = true;
        // Both flips are needed: leaving Topmost set would pin the window above everything.
        window.Topmost = false;
        window.Activate();
    }

    /// <inheritdoc />
    public bool IsOpenElsewhere(Guid entityId) => _openWindows.ContainsKey(entityId);

    /// <summary>
    /// Points future open-time switches at <paramref name="workspace"/> and
    /// <paramref name="timelineManager"/>. Open writers keep the beat panel they already
    /// opened with; only new opens read the new workspace and manager.
    /// </summary>
    public void SwitchWorkspace(WorkspaceManager workspace, TimelineManager timelineManager)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        TimelineManager = timelineManager ?? throw new ArgumentNullException(nameof(timelineManager));
    }

    /// <inheritdoc />
    public bool TryClaimLiveEditor(Guid entityId, Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // An existing claim is never stolen; the caller gets false and must open read-only.
        if (_openWindows.ContainsKey(entityId))
            return false;

        Claim(entityId, window);
        PaneActivated?.Invoke(entityId);
        return true;
    }

    /// <summary>Enters <paramref name="window"/> into the single-instance table and arms its teardown.</summary>
    private void Claim(Guid entityId, Window window)
    {
        _openWindows[entityId] = window;
        window.Closed += (_, _) =>
        {
            // The key is looked up at close time rather than captured, because NotifySceneChanged
            // and NotifyBackgroundNoteChanged can re-key the same window.
            Guid? closedId = null;
            foreach (KeyValuePair<Guid, Window> entry in _openWindows)
            {
                if (ReferenceEquals(entry.Value, window))
                {
                    closedId = entry.Key;
                    break;
                }
            }

            // No match means the entry was already released or replaced, so PaneClosed is not
            // raised twice.
            if (closedId is not { } key)
                return;

            _openWindows.Remove(key);
            PaneClosed?.Invoke(key);
        };
    }

    /// <inheritdoc />
    public void ReleaseLiveEditor(Guid entityId, Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Only the window holding the claim can release it, so a stale window cannot drop another
        // window's entry.
        if (!_openWindows.TryGetValue(entityId, out Window? current) || !ReferenceEquals(current, window))
            return;

        _openWindows.Remove(entityId);
        PaneClosed?.Invoke(entityId);
    }

    /// <inheritdoc />
    public void NotifySceneChanged(WriterWindow window, SceneId previousSceneId, SceneId newSceneId)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A mismatch means this window no longer owns the old id, so nothing is re-keyed.
        if (!_openWindows.TryGetValue(previousSceneId.Value, out Window? current) || !ReferenceEquals(current, window))
            return;

        _openWindows.Remove(previousSceneId.Value);
        _openWindows[newSceneId.Value] = window;

        // Closed fires before Activated so the shell removes the old pane before showing the new
        // one.
        PaneClosed?.Invoke(previousSceneId.Value);
        PaneActivated?.Invoke(newSceneId.Value);
    }

    /// <inheritdoc />
    public void NotifyBackgroundNoteChanged(WriterWindow window, Guid previousNoteId, Guid newNoteId)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!_openWindows.TryGetValue(previousNoteId, out Window? current) || !ReferenceEquals(current, window))
            return;

        _openWindows.Remove(previousNoteId);
        _openWindows[newNoteId] = window;

        PaneClosed?.Invoke(previousNoteId);
        PaneActivated?.Invoke(newNoteId);
    }

    /// <summary>Closes every open writer and floating reference.</summary>
    public void CloseAll()
    {
        foreach (Window window in _openWindows.Values.ToList())
            window.Close();
        // Cleared after the loop in case a window's Closed handler did not remove its entry.
        _openWindows.Clear();

        foreach (BackgroundNoteReferenceWindow reference in _floatingReferences.Values.ToList())
            reference.Close();
        _floatingReferences.Clear();
    }

    public void Dispose()
    {
        _mutationSubscription.Dispose();
        // The subscription is dropped first so closing windows cannot trigger another dead-subject
        // sweep mid-teardown.
        CloseAll();
    }

    private sealed class NullSubscription : IDisposable
    {
        public static readonly NullSubscription Instance = new();
        public void Dispose() { }
    }
}
