/*
 * Carries out Save As for one open ProjectScope. It pauses session tracking and autosave, builds a
 * SQLite destination from the live project, and repeats snapshot refresh and reload until the
 * destination's committed revision matches the live mutation generation. It then switches asset
 * paths, the scope's store context and the presentation, applying them in order and committing in
 * reverse, with rollback if any step fails. After a successful install it disposes the source
 * context and retires a rootless source, logging those failures rather than throwing. The finally
 * block disposes the staged pieces, abandons a destination that was never installed, and resumes
 * only what was running before.
 */
using Microsoft.Extensions.Logging;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Owns the SQLite work and same-manager presentation rebind for Save As. The
/// caller is responsible for the modal coordinator lease and completes presenter
/// retargeting only after this transaction succeeds.
/// </summary>
internal sealed class ProjectSaveAsTransaction
{
    private readonly SqliteProjectStoreCoordinator _storeCoordinator;
    private readonly ILogger _logger;
    private readonly string _destinationRoot;
    /// <summary>
    /// Called once with the destination root to stage the presentation installation that is applied
    /// together with the two store-side rebinds.
    /// </summary>
    private readonly Func<string, IProjectScopeInstallation> _stagePresentation;
    private readonly Action _onInstalled;
    /// <summary>
    /// When set, it is awaited after the candidate is created and before its context is taken, so
    /// the transaction pauses at that exact point.
    /// </summary>
    private readonly Func<Task>? _candidateAdmissionBarrier;
    /// <summary>
    /// Invoked inside the rootless retirement try block, so anything it throws is logged the same
    /// way as a failed retirement.
    /// </summary>
    private readonly Action? _rootlessRetirementFault;

    public ProjectSaveAsTransaction(
        SqliteProjectStoreCoordinator storeCoordinator,
        ILogger logger,
        string destinationRoot,
        Func<string, IProjectScopeInstallation> stagePresentation,
        Action onInstalled,
        Func<Task>? candidateAdmissionBarrier = null,
        Action? rootlessRetirementFault = null)
    {
        _storeCoordinator = storeCoordinator;
        _logger = logger;
        _destinationRoot = destinationRoot;
        _stagePresentation = stagePresentation;
        _onInstalled = onInstalled;
        _candidateAdmissionBarrier = candidateAdmissionBarrier;
        _rootlessRetirementFault = rootlessRetirementFault;
    }

    /// <summary>
    /// Requires a scope with a SQLite store context. Cancellation is checked on each
    /// synchronization pass, and any failure before install leaves the scope on its source context.
    /// </summary>
    internal async Task ExecuteAsync(
        ProjectScope scope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ProjectSqliteStoreContext sourceContext
            = scope.StoreContext
              ?? throw new InvalidOperationException(
                  "The active project has no SQLite context.");
        // Read up front because sourceContext is disposed after install, before the retirement
        // step that depends on this flag.
        bool retireRootlessSource = sourceContext.IsRootless;
        SqliteProjectCandidate? loadedCandidate = null;
        ProjectSqliteStoreContext? destinationContext = null;
        IProjectScopeInstallation? installation = null;
        VerifiedAssetPathRebind? assetPathRebind = null;
        ProjectStoreContextRebind? storeContextRebind = null;
        bool installed = false;
        // Becomes false only when the store-context or asset-path rollback throws, so a
        // destination the scope may still point at is never abandoned.
        bool destinationSafeToAbandon = true;
        // Both lifecycles are recorded before suspending them, so the finally block resumes only
        // what was active on entry.
        bool autosaveWasActive
            = scope.AutoSave.Lifecycle
              == Shell.Files.SaveSchedulerLifecycle.Active;
        bool sessionTrackerWasActive
            = scope.SessionTracker.Lifecycle
              == Shell.SessionTrackerLifecycle.Active;

        try
        {
            if (sessionTrackerWasActive)
                scope.SessionTracker.Suspend();
            // Waits for any in-flight autosave and keeps it suspended, then flushes registered
            // live edits so the candidate is built from current project state.
            await scope.SuspendAutosaveAndDrainAsync();
            scope.CommitLiveEdits();

            // A quarantined scope creates the candidate without loading library documents.
            loadedCandidate = await _storeCoordinator.CreateSaveAsCandidateAsync(
                sourceContext,
                scope.Project,
                _destinationRoot,
                loadLibraryDocuments: !scope.IsQuarantined,
                cancellationToken);
            if (_candidateAdmissionBarrier is not null)
                await _candidateAdmissionBarrier();
            // From here this method owns the destination context directly, and the candidate's own
            // project mutation hub is disposed because only the context is carried forward.
            destinationContext = loadedCandidate.TakeContext();
            (loadedCandidate.Project.MutationEvents as IDisposable)?.Dispose();

            // Each pass flushes edits and compares the destination's last committed revision with
            // the live generation. A mismatch refreshes the snapshot and retries. A match reloads,
            // then checks again. For example, with generation 12 and revision 10 it refreshes and
            // loops. On the next pass both are 12, so it reloads. An edit made during the reload
            // raises the generation to 13, so it loops and refreshes again. A null session always
            // counts as a mismatch.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                scope.CommitLiveEdits();
                long byteGeneration
                    = scope.Project.MutationEvents.MutationGeneration;
                if (destinationContext.Session?.LastCommittedMutationRevision
                    != byteGeneration)
                {
                    ProjectStoreSaveResult? persisted
                        = await _storeCoordinator.RefreshSaveAsSnapshotAsync(
                            destinationContext,
                            scope.Project,
                            cancellationToken);
                    // Any refresh that is null or unsuccessful stops Save As here.
                    if (persisted is { IsSuccess: true })
                        continue;
                    throw new InvalidOperationException(
                        "The Save As destination could not be synchronized to "
                        + "the live project.");
                }

                // The reload runs only for its effect on destinationContext, and the returned
                // candidate is disposed at once.
                using (SqliteProjectCandidate reloaded
                    = await _storeCoordinator.ReloadActiveAsync(
                        destinationContext,
                        cancellationToken))
                {
                }
                scope.CommitLiveEdits();
                long? sessionGeneration
                    = destinationContext.Session?.LastCommittedMutationRevision;
                long byteGenerationAfterReload
                    = scope.Project.MutationEvents.MutationGeneration;
                // The loop exits only when no edit landed between the reload and this check.
                if (sessionGeneration == byteGenerationAfterReload)
                    break;
            }

            assetPathRebind = _storeCoordinator.StageVerifiedAssetPathRebind(
                scope.Project,
                destinationContext);
            storeContextRebind = new ProjectStoreContextRebind(
                scope,
                sourceContext,
                destinationContext);
            installation = _stagePresentation(_destinationRoot);
            try
            {
                // Presentation callbacks may fail after a UI-owned directory
                // has been partially rebound. Once this succeeds, commit both
                // same-scope surfaces before any method with external side
                // effects. UI callbacks must escape this rollback block so a
                // scope replacement cannot be mistaken for an interrupted
                // partial installation.
                assetPathRebind.Apply();
                storeContextRebind.Apply();
                installation.Apply();
                // Commits run in reverse of apply order. The store commit pushes the new store
                // identity to the library's expansion state.
                installation.Commit();
                storeContextRebind.Commit();
                assetPathRebind.Commit();
                installed = true;
            }
            catch (Exception failure)
            {
                List<Exception> rollbackFailures = [];
                // Rollbacks run in reverse of apply order, and each one is attempted even if an
                // earlier one throws. A failed presentation rollback still lets the destination be
                // abandoned.
                CaptureRollback(installation.Rollback, rollbackFailures);
                bool storeRollbackCompleted
                    = CaptureRollback(storeContextRebind.Rollback, rollbackFailures);
                bool assetRollbackCompleted
                    = CaptureRollback(assetPathRebind.Rollback, rollbackFailures);
                destinationSafeToAbandon
                    = storeRollbackCompleted && assetRollbackCompleted;
                // The original failure goes first in the aggregate. With no rollback failures it
                // is rethrown unchanged.
                if (rollbackFailures.Count > 0)
                {
                    rollbackFailures.Insert(0, failure);
                    throw new AggregateException(
                        "Save As failed and its same-scope rollback was "
                        + "incomplete.",
                        rollbackFailures);
                }

                throw;
            }
            // Runs outside the rollback block with installed already true, so a throwing callback
            // leaves the installed destination in place.
            _onInstalled();
            try
            {
                // The source context is no longer the scope's, so a dispose failure is only
                // logged.
                sourceContext.Dispose();
            }
            catch (Exception cleanupFailure)
            {
                _logger.LogWarning(
                    cleanupFailure,
                    "Save As installed the destination, but source context "
                    + "cleanup failed");
            }

            if (retireRootlessSource)
            {
                try
                {
                    _rootlessRetirementFault?.Invoke();
                    // Arrival-source retirement is post-install cleanup. A
                    // later failure must not make the destination look like
                    // a failed Save As.
                    UnfiledStoreRetirementOutcome outcome
                        = _storeCoordinator
                            .RetireInstalledRootlessSource(sourceContext).Outcome;
                    // Removed and AlreadyAbsent both count as complete retirement, and any other
                    // outcome only logs a warning.
                    if (outcome is not UnfiledStoreRetirementOutcome.Removed
                        and not UnfiledStoreRetirementOutcome.AlreadyAbsent)
                        _logger.LogWarning(
                            "Installed Save As destination, but source "
                            + "retirement was incomplete");
                }
                catch (Exception cleanupFailure)
                {
                    _logger.LogWarning(
                        cleanupFailure,
                        "Installed Save As destination, but rootless source "
                        + "retirement failed");
                }
            }

            // The scope now holds the destination context, so clearing the local drops this
            // method's ownership.
            destinationContext = null;
        }
        finally
        {
            // Dispose on a committed rebind does nothing. On an uncommitted one it rolls back,
            // which covers failures that happen before the apply block runs.
            List<Exception> cleanupFailures = [];
            if (installation is not null)
                CaptureCleanup(installation.Dispose, cleanupFailures);
            if (storeContextRebind is not null)
                CaptureCleanup(storeContextRebind.Dispose, cleanupFailures);
            if (assetPathRebind is not null)
                CaptureCleanup(assetPathRebind.Dispose, cleanupFailures);
            if (!installed)
            {
                // A failure before TakeContext ran leaves the context inside the candidate. An
                // InvalidOperationException from TakeContext leaves nothing to abandon.
                if (destinationContext is null
                    && loadedCandidate is not null)
                {
                    try
                    {
                        destinationContext = loadedCandidate.TakeContext();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                if (destinationContext is not null && destinationSafeToAbandon)
                    CaptureCleanup(
                        () => _storeCoordinator.AbandonOwnedSaveAsDestination(
                            destinationContext),
                        cleanupFailures);
            }

            if (loadedCandidate is not null)
                CaptureCleanup(loadedCandidate.Dispose, cleanupFailures);
            // Autosave stays off when the scope has since become quarantined or was disposed.
            if (autosaveWasActive && !scope.IsDisposed && !scope.IsQuarantined)
                CaptureCleanup(scope.ResumeAutosave, cleanupFailures);
            if (sessionTrackerWasActive && !scope.IsDisposed)
                CaptureCleanup(scope.SessionTracker.Resume, cleanupFailures);
            // Cleanup failures are logged and never thrown, so any exception from the try block is
            // the one that propagates.
            foreach (Exception failure in cleanupFailures)
                _logger.LogWarning(
                    failure,
                    "Save As cleanup step failed");
        }
    }

    /// <summary>
    /// Swaps the scope's store context from an expected source to an expected destination in three
    /// phases. Both directions of the swap verify by reference that the context being replaced is
    /// the expected one.
    /// </summary>
    private sealed class ProjectStoreContextRebind : IDisposable
    {
        private readonly ProjectScope _scope;
        private readonly ProjectSqliteStoreContext _expectedSource;
        private readonly ProjectSqliteStoreContext _expectedDestination;
        private bool _applied;
        private bool _committed;

        public ProjectStoreContextRebind(
            ProjectScope scope,
            ProjectSqliteStoreContext sourceContext,
            ProjectSqliteStoreContext destinationContext)
        {
            _scope = scope;
            _expectedSource = sourceContext;
            _expectedDestination = destinationContext;
        }

        /// <summary>
        /// Applying twice is a no-op, and applying after commit throws. If the scope held something
        /// other than the expected source, that context is put back before throwing.
        /// </summary>
        internal void Apply()
        {
            if (_committed)
                throw new InvalidOperationException(
                    "A committed store context rebind cannot be applied again.");
            if (_applied)
                return;
            ProjectSqliteStoreContext previous
                = _scope.RebindStoreContext(_expectedDestination);
            if (!ReferenceEquals(previous, _expectedSource))
            {
                _scope.RebindStoreContext(previous);
                throw new InvalidOperationException(
                    "The project scope store context changed before Save As "
                    + "installation.");
            }
            _applied = true;
        }

        /// <summary>
        /// Requires a prior Apply. The destination must carry a store instance id.
        /// </summary>
        internal void Commit()
        {
            if (!_applied)
                throw new InvalidOperationException(
                    "The store context must be rebound before commit.");
            _scope.CommitExpansionStateStoreRebind(
                _expectedDestination.Identity.StoreInstanceId!.Value);
            _committed = true;
        }

        /// <summary>
        /// This does nothing once committed or when never applied. The source is swapped back
        /// before the identity check, so a mismatch throws with the source already installed.
        /// </summary>
        internal void Rollback()
        {
            if (_committed || !_applied)
                return;
            ProjectSqliteStoreContext previous
                = _scope.RebindStoreContext(_expectedSource);
            if (!ReferenceEquals(previous, _expectedDestination))
                throw new InvalidOperationException(
                    "The project scope store context changed during Save As "
                    + "installation.");
            _applied = false;
        }

        /// <summary>
        /// Because of the guards in Rollback, disposing after Commit is harmless.
        /// </summary>
        public void Dispose() => Rollback();
    }

    /// <summary>
    /// Returns whether the rollback finished, which feeds destinationSafeToAbandon.
    /// </summary>
    private static bool CaptureRollback(
        Action rollback,
        ICollection<Exception> failures)
    {
        try
        {
            rollback();
            return true;
        }
        catch (Exception failure)
        {
            failures.Add(failure);
            return false;
        }
    }

    private static void CaptureCleanup(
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
}

/// <summary>
/// Wraps an installation failure under a fixed message, keeping the cause as InnerException.
/// </summary>
internal sealed class ProjectScopeInstallationException : Exception
{
    public ProjectScopeInstallationException(Exception innerException)
        : base("The loaded project could not be installed.", innerException)
    {
    }
}
