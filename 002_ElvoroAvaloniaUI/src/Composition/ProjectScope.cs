/*
 * Builds and owns the view models and services of one open project. The constructor creates an
 * autosave scheduler that starts suspended, a draft store and a session tracker. It then builds
 * the panels in dependency order, registering each teardown in a cleanup list. Activate and
 * Deactivate attach and detach the mutation subscription and quarantine handler, and resume or
 * suspend autosave. Each mutation nudges autosave, while quarantine suspends it and blocks later
 * resumes. RebindStoreContext lets Save As swap the persistence context, and Dispose tears
 * everything down once in reverse build order. Lifecycle changes must run on the UI thread.
 */
using System;
using System.Threading;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Owns every long-lived sibling view model for one project lifetime. The
/// window manager owns exactly one instance of this type at a time.
/// </summary>
public sealed partial class ProjectScope
    : IDisposable, ILiveEditCommitRegistry
{
    /// <summary>
    /// The debounce passed to the scheduler, set at 400 ms.
    /// </summary>
    private static readonly TimeSpan AutoSaveDebounce
        = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// DisposeCore runs these from last to first, so panels are torn down before the services
    /// registered earlier.
    /// </summary>
    private readonly List<Action> _ownedCleanup = [];
    private readonly LiveEditCommitRegistry _liveEditCommits = new();
    private readonly DockedEditorSlot _dockedEditorSlot;
    private readonly MutationEvents _mutationEvents;
    private readonly ISettingsService _settings;
    private readonly IThemeService _themeService;
    private readonly IWindowFactory _windowFactory;
    private readonly ISpellChecker _spellChecker;
    private readonly AmbientRenderer _ambientRenderer;
    private readonly IStatusNotificationService? _statusNotifications;
    /// <summary>
    /// Read with Volatile and swapped with Interlocked. The scope never disposes it.
    /// </summary>
    private ProjectSqliteStoreContext? _storeContext;
    private IDisposable? _autoSaveMutationSubscription;
    private bool _activated;
    private bool _disposed;
    private bool _hasMutatedSinceAttach;
    /// <summary>
    /// Keeps AttachProject to a single call across repeated Activate and Deactivate cycles.
    /// </summary>
    private bool _sessionTrackerAttached;

    internal static MutationEvents CreateMutationEvents() => new();

    /// <summary>
    /// With a null backupTick the scheduler gets no backup interval. With a null storeContext the
    /// library receives a fresh random store instance id.
    /// </summary>
    internal ProjectScope(
        ProjectManager project,
        ISettingsService settings,
        IThemeService themeService,
        ISpellChecker spellChecker,
        AmbientRenderer ambientRenderer,
        DockedEditorSlot dockedEditorSlot,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? backupTick,
        ProjectSqliteStoreContext? storeContext = null,
        IStatusNotificationService? statusNotifications = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(themeService);
        ArgumentNullException.ThrowIfNull(spellChecker);
        ArgumentNullException.ThrowIfNull(ambientRenderer);
        ArgumentNullException.ThrowIfNull(dockedEditorSlot);
        ArgumentNullException.ThrowIfNull(autoSaveTick);
        Project = project;
        _settings = settings;
        _themeService = themeService;
        // A concrete MutationEvents is required because the window factory, session tracker and
        // panels are built on it.
        _mutationEvents = project.MutationEvents as MutationEvents
            ?? throw new ArgumentException(
                "A project scope must own a concrete project mutation hub.",
                nameof(project));
        WindowFactory windowFactory = new(settings, _mutationEvents);
        _windowFactory = windowFactory;
        _spellChecker = spellChecker;
        _ambientRenderer = ambientRenderer;
        _dockedEditorSlot = dockedEditorSlot;
        _storeContext = storeContext;
        _statusNotifications = statusNotifications;

        // If any build step throws, the partly built scope is torn down without the UI-thread
        // check, its cleanup failures are swallowed, and the original exception is rethrown.
        try
        {
            AutoSave = new SaveScheduler(
                autoSaveTick,
                AutoSaveDebounce,
                backupTick,
                backupTick is null ? null : SqliteProjectBackupService.BackupInterval,
                startSuspended: true);
            DraftDocuments = new DraftDocumentStore();
            SessionTracker = new SessionTimeTracker(
                () => AutoSave.Poke(),
                _mutationEvents);
            // Registered first, so it is disposed after every panel.
            _ownedCleanup.Add(SessionTracker.Dispose);

            // Order matters. The scene switch exists before the writer, the canvas before the
            // library that routes commands to it, and the library and edit session before the
            // panels that take them.
            BuildSceneSwitch();
            BuildWriter();
            BuildWorkspace();
            BuildLibrary();
            BuildSessions();
            BuildCorkboard();
            BuildMap();
            BuildAnalytics();
            BuildExport();
            BuildBetaReading();
            // Owned by this scope so that switching projects drops only that
            // project's peeks.
            _ownedCleanup.Add(windowFactory.CloseTagPeekWindows);
        }
        catch
        {
            DisposeCore(callerRequested: false);
            throw;
        }
    }

    public ProjectManager Project { get; }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked.Exchange in RebindStoreContext.
    /// </summary>
    internal ProjectSqliteStoreContext? StoreContext
        => Volatile.Read(ref _storeContext);

    /// <summary>
    /// Returns the context it replaced so the caller can check it and swap it back. A scope without
    /// a context throws.
    /// </summary>
    internal ProjectSqliteStoreContext RebindStoreContext(
        ProjectSqliteStoreContext replacement)
    {
        AssertUiThread();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(replacement);
        return Interlocked.Exchange(ref _storeContext, replacement)
            ?? throw new InvalidOperationException(
                "The project scope has no persistence context to replace.");
    }

    /// <summary>
    /// Called by the Save As store-context commit after the swap.
    /// </summary>
    internal void CommitExpansionStateStoreRebind(Guid storeInstanceId)
    {
        try
        {
            Library.CommitExpansionStateStoreRebind(storeInstanceId);
        }
        catch (Exception)
        {
            // A cursor failure must not strand a prepared store swap.
        }
    }

    public WorkspaceCanvasViewModel Canvas { get; private set; } = null!;
    public LibraryViewModel Library { get; private set; } = null!;
    public TagPeekSession Peek { get; private set; } = null!;
    public SceneEditSession EditSession { get; private set; } = null!;
    public CorkboardViewModel Corkboard { get; private set; } = null!;
    public MapViewModel Map { get; private set; } = null!;
    public AnalyticsViewModel Analytics { get; private set; } = null!;
    public ExportViewModel Export { get; private set; } = null!;
    public BetaReadingViewModel BetaReading { get; private set; } = null!;
    public SaveScheduler AutoSave { get; private set; } = null!;
    internal SessionTimeTracker SessionTracker { get; private set; } = null!;

    public bool HasMutatedSinceAttach => _hasMutatedSinceAttach;

    public bool IsQuarantined { get; private set; }

    public event Action<CommandQuarantineInfo>? Quarantined;

    public DraftDocumentStore DraftDocuments { get; private set; } = null!;

    internal ISceneSwitchService SceneSwitch { get; private set; } = null!;

    public IWriterService WriterService { get; private set; } = null!;

    internal bool IsDisposed => _disposed;

    internal bool IsActivated => _activated;

    /// <summary>
    /// Counts every Dispose call, including repeats that find the scope already disposed.
    /// </summary>
    internal int DisposeCallCount { get; private set; }

    /// <summary>
    /// Calling this when already active does nothing. On failure it removes the subscription and
    /// handler and re-suspends autosave, leaving the scope inactive. The session tracker stays
    /// attached.
    /// </summary>
    internal void Activate()
    {
        AssertUiThread();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_activated)
            return;

        try
        {
            if (!_sessionTrackerAttached)
            {
                SessionTracker.AttachProject(Project);
                _sessionTrackerAttached = true;
            }
            Project.Quarantine.Quarantined += OnCommandQuarantined;
            _autoSaveMutationSubscription = _mutationEvents.Subscribe(
                MutationInterest.Everything,
                OnProjectMutated);
            // A quarantined scope activates with autosave left suspended.
            if (!IsQuarantined)
                AutoSave.Resume();
            _activated = true;
        }
        catch
        {
            _autoSaveMutationSubscription?.Dispose();
            _autoSaveMutationSubscription = null;
            Project.Quarantine.Quarantined -= OnCommandQuarantined;
            AutoSave.Suspend();
            throw;
        }
    }

    /// <summary>
    /// Undoes Activate except for the session tracker attachment, which persists.
    /// </summary>
    internal void Deactivate()
    {
        AssertUiThread();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_activated)
            return;

        _activated = false;
        _autoSaveMutationSubscription?.Dispose();
        _autoSaveMutationSubscription = null;
        Project.Quarantine.Quarantined -= OnCommandQuarantined;
        AutoSave.Suspend();
    }

    public IDisposable RegisterLiveEditCommit(Action commit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _liveEditCommits.RegisterLiveEditCommit(commit);
    }

    public void CommitLiveEdits()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _liveEditCommits.CommitLiveEdits();
    }

    public void SuspendAutosave()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        AutoSave.Suspend();
    }

    /// <summary>
    /// Unlike SuspendAutosave, this returns a task that Save As awaits so no scheduled save is
    /// still running afterwards.
    /// </summary>
    internal Task SuspendAutosaveAndDrainAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return AutoSave.SuspendAndDrainAsync();
    }

    /// <summary>
    /// Quarantine turns this into a no-op.
    /// </summary>
    public void ResumeAutosave()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsQuarantined)
            AutoSave.Resume();
    }

    public void Dispose()
    {
        DisposeCallCount++;
        DisposeCore(callerRequested: true);
    }

    /// <summary>
    /// Tears the scope down once: detaches from the project as Deactivate does, stops autosave,
    /// then runs every owned cleanup in reverse order of registration (panels before the services
    /// they were built on). Each step runs even when an earlier one throws. A caller's Dispose
    /// reports the failures together; the constructor's teardown of a partly built scope swallows
    /// them so its own failure is the one rethrown. The store context is not owned here and stays
    /// open.
    /// </summary>
    private void DisposeCore(bool callerRequested)
    {
        if (_disposed)
            return;

        if (callerRequested)
            AssertUiThread();
        // Set before teardown, so a re-entrant or repeated call returns at the guard above.
        _disposed = true;

        List<Exception> failures = [];
        if (_activated)
        {
            _activated = false;
            TryCleanup(() =>
            {
                _autoSaveMutationSubscription?.Dispose();
                _autoSaveMutationSubscription = null;
                Project.Quarantine.Quarantined -= OnCommandQuarantined;
            }, failures);
        }

        // AutoSave is null when construction failed before the scheduler existed.
        if (AutoSave is { } autoSave)
            TryCleanup(autoSave.Dispose, failures);

        for (var i = _ownedCleanup.Count - 1; i >= 0; i--)
            TryCleanup(_ownedCleanup[i], failures);
        _ownedCleanup.Clear();

        // Only a caller's Dispose throws. Constructor teardown swallows failures.
        if (callerRequested && failures.Count > 0)
            throw new AggregateException("Project scope cleanup failed.", failures);
    }

    private static void TryCleanup(
        Action cleanup,
        ICollection<Exception> failures)
    {
        try
        {
            cleanup();
        }
        catch (Exception failure)
        {
            failures.Add(failure);
        }
    }

    private static void AssertUiThread()
    {
        if (!Dispatcher.UIThread.CheckAccess())
            throw new InvalidOperationException(
                "Project lifecycle changes must run on the UI thread.");
    }

    /// <summary>
    /// Every change set counts, whatever its interest, and each one nudges the scheduler.
    /// </summary>
    private void OnProjectMutated(ChangeSet _)
    {
        _hasMutatedSinceAttach = true;
        AutoSave.Poke();
    }

    /// <summary>
    /// Suspends autosave before notifying listeners, and ResumeAutosave and Activate refuse to
    /// resume while the flag is set.
    /// </summary>
    private void OnCommandQuarantined(CommandQuarantineInfo info)
    {
        IsQuarantined = true;
        AutoSave.Suspend();
        Quarantined?.Invoke(info);
    }

    private void BuildWorkspace()
    {
        Canvas = new WorkspaceCanvasViewModel(
            Project.WorkspaceManager,
            _settings,
            _themeService,
            _mutationEvents,
            _ambientRenderer,
            Project.LibraryRecycleBin,
            Project.LibraryManager,
            _statusNotifications,
            Project.UndoHistory,
            Project.LibraryRecycleBin,
            () => Project.Workspaces.Select(
                entry => entry.Workspace),
            Project.Quarantine,
            Project.TimelineManager);
    }

    private void BuildSceneSwitch()
    {
        SceneSwitch = new SceneSwitchService();
    }

    private void BuildWriter()
    {
        WriterService writer = new(_windowFactory, SceneSwitch, _mutationEvents);
        WriterService = writer;
        _ownedCleanup.Add(writer.Dispose);
    }

    private void BuildLibrary()
    {
        // The null-forgiving Value throws when a context is present but carries no store instance
        // id.
        Guid storeInstanceId
            = _storeContext?.Identity.StoreInstanceId!.Value ?? Guid.NewGuid();
        Library = new LibraryViewModel(
            Project,
            _settings,
            _themeService,
            _mutationEvents,
            WriterService,
            _windowFactory,
            _spellChecker,
            _ambientRenderer,
            storeInstanceId,
            DraftDocuments,
            this,
            _statusNotifications,
            () => !IsDisposed);
        // Wires the library and canvas to each other, which is why the canvas must be built first.
        Library.ConfigureWorkspaceCommandRoute(Canvas.ExecuteExternalCommand);
        Canvas.ConfigureSceneEditRoutes(
            Library.RenameScene,
            Library.ReplaceSceneSummary);
        Library.SceneSwitch = SceneSwitch;
        // The extra wiring applies only when the writer is the concrete WriterService built in
        // BuildWriter.
        if (WriterService is WriterService writerService)
        {
            writerService.AttachBackgroundNotes(Library);
            writerService.AttachEditorPanelReferences(Library);
            writerService.Workspace = Project.WorkspaceManager;
            writerService.Library = Library;
            writerService.TimelineManager = Project.TimelineManager;
        }
        _ownedCleanup.Add(Library.Teardown);
    }

    private void BuildSessions()
    {
        Peek = new TagPeekSession(
            Library,
            _dockedEditorSlot,
            _mutationEvents,
            _windowFactory);
        _ownedCleanup.Add(Peek.Dispose);
        EditSession = new SceneEditSession(
            Project,
            Library,
            Peek,
            () => Canvas.NotifySceneDataChanged(),
            _dockedEditorSlot,
            _mutationEvents);
        EditSession.SceneSwitch = SceneSwitch;
        _ownedCleanup.Add(EditSession.Dispose);

        // The writer built earlier gets the edit session only now, because the session depends on
        // the library.
        if (WriterService is WriterService writerService)
            writerService.EditSession = EditSession;
    }

    private void BuildCorkboard()
    {
        // Asset changes and imports from the corkboard are routed back into the library.
        Corkboard = new CorkboardViewModel(
            Project,
            EditSession,
            _themeService,
            _settings,
            _mutationEvents,
            _ambientRenderer,
            _statusNotifications) {
            AssetsChanged = () => Library.RefreshAssets(),
            RegisterAsset = Library.RegisterImportedAsset,
        };
        _ownedCleanup.Add(Corkboard.Teardown);
    }

    private void BuildMap()
    {
        Map = new MapViewModel(
            Project,
            EditSession,
            _themeService,
            _mutationEvents,
            _settings,
            _ambientRenderer,
            _statusNotifications) {
            AssetsChanged = () => Library.RefreshAssets(),
            RegisterAsset = Library.RegisterImportedAsset,
        };
        _ownedCleanup.Add(Map.Teardown);
    }

    private void BuildAnalytics()
    {
        Analytics = new AnalyticsViewModel(
            Project,
            Library,
            _settings,
            _mutationEvents,
            _ambientRenderer,
            Peek,
            EditSession,
            sceneId => Library.NavigateToScene(sceneId.Value),
            tagId => Library.NavigateToTag(tagId.Value),
            () => AutoSave.Poke());
        _ownedCleanup.Add(Analytics.Teardown);
    }

    private void BuildExport()
    {
        Export = new ExportViewModel(Project, _mutationEvents, _settings, this);
        _ownedCleanup.Add(Export.Teardown);
    }

    private void BuildBetaReading()
    {
        BetaReading = new BetaReadingViewModel(
            Project,
            _mutationEvents,
            _settings,
            () => AutoSave.Poke(),
            _statusNotifications,
            EditSession);
        _ownedCleanup.Add(BetaReading.Teardown);
    }

    private void DetachQuarantineHandler()
    {
        Project.Quarantine.Quarantined -= OnCommandQuarantined;
    }
}
