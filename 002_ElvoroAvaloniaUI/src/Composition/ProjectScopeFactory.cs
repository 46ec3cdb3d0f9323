/*
 * Builds ProjectScope candidates that pair one project domain graph and its own MutationEvents hub
 * with shared services that the factory receives once and passes to every scope. The entry points
 * differ only in how the ProjectManager is produced: blank, starter template, imported manuscript,
 * a graph the caller already built, or a project loaded from SQLite. New graphs go through
 * CreateNewProductionCandidate and CreateNewCandidate, which create a fresh hub, build the graph
 * around it and attach a rootless store context. Every path ends in the internal CreateCandidate,
 * which checks that the hub and store context belong to the project before constructing the scope.
 * If construction fails, the hub and store context are disposed.
 */
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>Creates isolated project graph scopes around shared UI environment services.</summary>
public sealed class ProjectScopeFactory
{
    /// <summary>
    /// The factory receives these services from its caller and hands the same instances to every
    /// scope; it never creates or disposes them.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly IThemeService _themeService;
    private readonly ISpellChecker _spellChecker;
    private readonly AmbientRenderer _ambientRenderer;
    private readonly DockedEditorSlot _dockedEditorSlot;
    private readonly IStatusNotificationService? _statusNotifications;

    public ProjectScopeFactory(
        ISettingsService settings,
        IThemeService themeService,
        ISpellChecker spellChecker,
        AmbientRenderer ambientRenderer,
        DockedEditorSlot dockedEditorSlot,
        IStatusNotificationService? statusNotifications = null)
    {
        // Null checks run at construction so a scope never receives a missing required service;
        // statusNotifications is the only optional one and stays null when omitted.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _spellChecker = spellChecker ?? throw new ArgumentNullException(nameof(spellChecker));
        _ambientRenderer = ambientRenderer ?? throw new ArgumentNullException(nameof(ambientRenderer));
        _dockedEditorSlot = dockedEditorSlot ?? throw new ArgumentNullException(nameof(dockedEditorSlot));
        _statusNotifications = statusNotifications;
    }

    /// <summary>
    /// The graph and hub come from the caller, and no store context is attached, so the resulting
    /// scope has no SQLite backing; a null backupTick is passed through unchanged.
    /// </summary>
    public ProjectScope CreateCandidate(
        ProjectManager project,
        MutationEvents mutationEvents,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? backupTick = null)
    {
        return CreateCandidate(project, mutationEvents, autoSaveTick, backupTick, storeContext: null);
    }

    /// <summary>
    /// The delegate receives the hub that CreateNewCandidate creates and must build the graph from
    /// that exact instance, or CreateNewCandidate rejects it.
    /// </summary>
    internal ProjectScope CreateBlankCandidate(
        SqliteProjectStoreCoordinator storeCoordinator,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? periodicBackupTick = null)
    {
        ArgumentNullException.ThrowIfNull(storeCoordinator);
        return CreateNewProductionCandidate(
            mutationEvents => new ProjectManager(mutationEvents),
            storeCoordinator,
            autoSaveTick,
            periodicBackupTick);
    }

    /// <summary>
    /// Same as the blank path, except the graph is seeded from the template, which defaults to
    /// Screenplay.
    /// </summary>
    internal ProjectScope CreateStarterCandidate(
        SqliteProjectStoreCoordinator storeCoordinator,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? periodicBackupTick = null,
        ProjectTemplate template = ProjectTemplate.Screenplay)
    {
        ArgumentNullException.ThrowIfNull(storeCoordinator);
        return CreateNewProductionCandidate(
            mutationEvents => ProjectManager.CreateWithStarterContent(mutationEvents, template),
            storeCoordinator,
            autoSaveTick,
            periodicBackupTick);
    }

    internal ProjectScope CreateImportedManuscriptCandidate(
        IReadOnlyList<ManuscriptImportScene> scenes,
        ManuscriptImportDestination destination,
        SqliteProjectStoreCoordinator storeCoordinator,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? periodicBackupTick = null)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        ArgumentNullException.ThrowIfNull(storeCoordinator);
        return CreateNewProductionCandidate(
            mutationEvents => ManuscriptProjectFactory.Create(mutationEvents, scenes, destination),
            storeCoordinator,
            autoSaveTick,
            periodicBackupTick);
    }

    /// <summary>
    /// The hub must be the concrete MutationEvents type because CreateCandidate compares it by
    /// reference and disposes it on failure. All argument checks, including autoSaveTick, run
    /// before TakeContext, so an invalid argument throws before any context is taken from the
    /// loaded candidate.
    /// </summary>
    internal ProjectScope CreateLoadedCandidate(
        SqliteProjectCandidate loadedCandidate,
        SqliteProjectStoreCoordinator storeCoordinator,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? periodicBackupTick = null)
    {
        ArgumentNullException.ThrowIfNull(loadedCandidate);
        ArgumentNullException.ThrowIfNull(storeCoordinator);
        ArgumentNullException.ThrowIfNull(autoSaveTick);
        var mutationEvents = loadedCandidate.Project.MutationEvents as MutationEvents
            ?? throw new InvalidOperationException("The loaded project must carry its concrete isolated mutation hub.");
        ProjectSqliteStoreContext storeContext = loadedCandidate.TakeContext();
        return CreateProductionCandidate(
            loadedCandidate.Project,
            mutationEvents,
            storeContext,
            storeCoordinator,
            autoSaveTick,
            periodicBackupTick);
    }

    /// <summary>
    /// CreateRootless is passed as a method group and is called only after the graph exists,
    /// because the context needs the project. A caller's tick is tried first; if it is null or
    /// returns a null task, the coordinator's backup runs instead. MutationGeneration is read each
    /// time the tick fires, not when the scope is built. For example, a tick that fires at
    /// generation 7 requests a backup for generation 7.
    /// </summary>
    private ProjectScope CreateNewProductionCandidate(
        Func<MutationEvents, ProjectManager> createProject,
        SqliteProjectStoreCoordinator storeCoordinator,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? periodicBackupTick)
    {
        ArgumentNullException.ThrowIfNull(autoSaveTick);
        return CreateNewCandidate(
            createProject,
            storeCoordinator.CreateRootless,
            autoSaveTick,
            (storeContext, mutationEvents) => periodicBackupTick?.Invoke()
                ?? storeCoordinator.TryCreatePeriodicBackupAsync(storeContext, mutationEvents.MutationGeneration));
    }

    /// <summary>
    /// Unlike the new-project path, a supplied periodicBackupTick fully replaces the coordinator
    /// backup, because the null check applies to the delegate rather than to its result.
    /// </summary>
    private ProjectScope CreateProductionCandidate(
        ProjectManager project,
        MutationEvents mutationEvents,
        ProjectSqliteStoreContext storeContext,
        SqliteProjectStoreCoordinator storeCoordinator,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? periodicBackupTick)
    {
        return CreateCandidate(
            project,
            mutationEvents,
            autoSaveTick,
            periodicBackupTick ?? (() => storeCoordinator.TryCreatePeriodicBackupAsync(
                storeContext,
                mutationEvents.MutationGeneration)),
            storeContext);
    }

    /// <summary>
    /// The order matters here: the hub is created first so the factory can build the graph on it,
    /// and the store context is created only after the graph exists. The
    /// candidateOwnsTransferredHub flag is set just before CreateCandidate because CreateCandidate
    /// disposes the hub and context itself on failure. Without the flag, those objects would be
    /// disposed twice.
    /// </summary>
    internal ProjectScope CreateNewCandidate(
        Func<MutationEvents, ProjectManager> createProject,
        Func<ProjectManager, ProjectSqliteStoreContext> createStoreContext,
        Func<Task> autoSaveTick,
        Func<ProjectSqliteStoreContext, MutationEvents, Task<bool>> backupTick)
    {
        ArgumentNullException.ThrowIfNull(createProject);
        ArgumentNullException.ThrowIfNull(createStoreContext);
        ArgumentNullException.ThrowIfNull(autoSaveTick);
        ArgumentNullException.ThrowIfNull(backupTick);

        var mutationEvents = new MutationEvents();
        ProjectSqliteStoreContext? storeContext = null;
        var candidateOwnsTransferredHub = false;
        try
        {
            var project = createProject(mutationEvents)
                ?? throw new InvalidOperationException("The project factory returned no domain graph.");
            // A graph built on a different hub would leave this method disposing a hub that the
            // graph does not use.
            if (!ReferenceEquals(project.MutationEvents, mutationEvents))
            {
                throw new InvalidOperationException("The project factory must assemble the graph from its supplied mutation hub.");
            }
            storeContext = createStoreContext(project)
                ?? throw new InvalidOperationException("The store-context factory returned no context.");
            candidateOwnsTransferredHub = true;
            return CreateCandidate(
                project,
                mutationEvents,
                autoSaveTick,
                () => backupTick(storeContext, mutationEvents),
                storeContext);
        }
        catch
        {
            if (!candidateOwnsTransferredHub)
            {
                storeContext?.Dispose();
                mutationEvents.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// If either of the checks before the try fails, this method leaves the hub and context to its
    /// caller. From the try onward, any failure, including one thrown by the ProjectScope
    /// constructor, disposes both before the exception is rethrown.
    /// </summary>
    internal ProjectScope CreateCandidate(
        ProjectManager project,
        MutationEvents mutationEvents,
        Func<Task> autoSaveTick,
        Func<Task<bool>>? backupTick,
        ProjectSqliteStoreContext? storeContext)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(mutationEvents);
        ArgumentNullException.ThrowIfNull(autoSaveTick);
        if (!ReferenceEquals(project.MutationEvents, mutationEvents))
        {
            throw new ArgumentException(
                "The candidate project and transferred mutation hub must be the same isolated graph.",
                nameof(mutationEvents));
        }

        try
        {
            // A null context, as passed by the public overload, skips this check; otherwise the
            // context identity's ProjectId must equal the project's Id.
            if (storeContext is not null && storeContext.Identity.ProjectId != project.Id)
            {
                throw new ArgumentException(
                    "The candidate store context must belong to the candidate project.",
                    nameof(storeContext));
            }
            return new ProjectScope(
                project,
                _settings,
                _themeService,
                _spellChecker,
                _ambientRenderer,
                _dockedEditorSlot,
                autoSaveTick,
                backupTick,
                storeContext,
                _statusNotifications);
        }
        catch
        {
            mutationEvents.Dispose();
            storeContext?.Dispose();
            throw;
        }
    }
}
