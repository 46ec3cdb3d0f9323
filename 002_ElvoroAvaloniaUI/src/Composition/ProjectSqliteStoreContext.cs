/*
 * Represents one project's SQLite store: its identity, its root path, and a lease and session held
 * in a PersistenceState that several context objects can share. CreateRootless makes a context
 * with no lease or session, and EnsureMaterializedAsync later acquires the root lease and creates
 * the session under a semaphore. Opened wraps an existing lease and session after checking that
 * both point at the same root. CreateReloadTarget makes a non-owning sibling over the same state,
 * and TransferOwnershipTo hands ownership to that sibling once its verified asset set matches the
 * live session generation. Only the context that currently owns the resources releases the session
 * and lease and disposes the shared semaphores.
 */
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.Persistence.Assets;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Candidate-owned store identity and lazy persistence resources. No candidate
/// creates a file until the first supported durable SQLite commit.
/// </summary>
internal sealed class ProjectSqliteStoreContext : IDisposable
{
    private readonly UnfiledStoreLocator? _unfiledStoreLocator;
    private readonly PersistenceState _state;
    /// <summary>
    /// This is the asset set this particular context carries; TransferOwnershipTo compares the
    /// target's copy with the session before publishing it into the shared state.
    /// </summary>
    private VerifiedAssetFileSet? _ownershipVerifiedAssetFiles;
    /// <summary>
    /// Only the owning context exposes Session and VerifiedAssetFiles, can materialize or record
    /// assets, and disposes the shared resources.
    /// </summary>
    private bool _ownsResources;
    /// <summary>
    /// When true, this context must release PersistenceGate exactly once, either on transfer or on
    /// dispose. CreateReloadTarget sets it without acquiring the gate itself.
    /// </summary>
    private bool _holdsPersistenceGate;
    private bool _disposed;

    private ProjectSqliteStoreContext(
        ProjectStoreIdentity identity,
        string rootPath,
        bool isRootless,
        UnfiledStoreLocator? unfiledStoreLocator,
        ProjectRootLease? lease,
        ProjectStoreSession? session,
        VerifiedAssetFileSet? verifiedAssetFiles = null,
        PersistenceState? state = null,
        bool ownsResources = true,
        bool holdsPersistenceGate = false)
    {
        Identity = identity;
        // The root is stored as a full path; DatabasePath always appends the fixed file name
        // project.elvoro to it.
        RootPath = Path.GetFullPath(rootPath);
        IsRootless = isRootless;
        _unfiledStoreLocator = unfiledStoreLocator;
        // A supplied state shares its semaphores and resources with another context; otherwise a
        // new state with fresh single-count gates is created.
        _state = state ?? new PersistenceState(lease, session, verifiedAssetFiles);
        _ownershipVerifiedAssetFiles = verifiedAssetFiles;
        _ownsResources = ownsResources;
        _holdsPersistenceGate = holdsPersistenceGate;
    }

    internal ProjectStoreIdentity Identity { get; }
    internal string RootPath { get; }
    internal string DatabasePath => Path.Combine(RootPath, "project.elvoro");
    internal bool IsRootless { get; }
    /// <summary>
    /// A non-owning context reports false even when the shared state already holds a session.
    /// </summary>
    internal bool IsMaterialized => _ownsResources && _state.Session is not null;
    internal ProjectStoreSession? Session => _ownsResources ? _state.Session : null;
    internal VerifiedAssetFileSet? VerifiedAssetFiles => _ownsResources ? _state.VerifiedAssetFiles : null;
    /// <summary>
    /// The gate is exposed regardless of ownership because it belongs to the shared state.
    /// </summary>
    internal SemaphoreSlim PersistenceGate => _state.PersistenceGate;

    internal void RecordVerifiedAssets(VerifiedAssetFileSet verifiedAssetFiles)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_ownsResources)
        {
            throw new InvalidOperationException("Only the live SQLite context can record verified assets.");
        }
        // Both the shared state and this context's own copy are updated, so a later ownership
        // comparison sees the same set.
        _state.VerifiedAssetFiles = verifiedAssetFiles
            ?? throw new ArgumentNullException(nameof(verifiedAssetFiles));
        _ownershipVerifiedAssetFiles = verifiedAssetFiles;
    }

    internal static ProjectSqliteStoreContext CreateRootless(
        ProjectId projectId,
        UnfiledStoreLocator locator)
    {
        ArgumentNullException.ThrowIfNull(locator);
        // Every call creates a new StoreInstanceId, so two rootless contexts for one project get
        // distinct roots. No lease or session is attached at this point.
        var storeInstanceId = StoreInstanceId.New();
        return new ProjectSqliteStoreContext(
            new ProjectStoreIdentity(projectId, storeInstanceId),
            locator.Locate(storeInstanceId).RootPath,
            isRootless: true,
            locator,
            null,
            null);
    }

    internal static ProjectSqliteStoreContext Opened(
        string rootPath,
        ProjectRootLease lease,
        ProjectStoreSession session,
        UnfiledStoreLocator? unfiledStoreLocator = null,
        VerifiedAssetFileSet? verifiedAssetFiles = null)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(session);
        // Both roots are trimmed of a trailing separator and compared ignoring case, so, for
        // example, "C:\Proj\" matches "c:\proj".
        var normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        if (!string.Equals(
                normalizedRoot,
                Path.TrimEndingDirectorySeparator(lease.Root),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The writer lease does not protect the admitted store root.", nameof(lease));
        }
        if (!string.Equals(
                Path.Combine(normalizedRoot, "project.elvoro"),
                session.DatabasePath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The SQLite session does not belong to the admitted store root.", nameof(session));
        }

        return new ProjectSqliteStoreContext(
            session.Identity,
            normalizedRoot,
            isRootless: unfiledStoreLocator is not null,
            unfiledStoreLocator,
            lease,
            session,
            verifiedAssetFiles);
    }

    internal static ProjectSqliteStoreContext CreateReloadTarget(
        ProjectSqliteStoreContext source,
        VerifiedAssetFileSet verifiedAssetFiles)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(verifiedAssetFiles);
        ObjectDisposedException.ThrowIf(source._disposed, source);
        // The null lease and session arguments are ignored because the source's state is passed
        // in, so both contexts share one session, lease and pair of gates.
        return new ProjectSqliteStoreContext(
            source.Identity,
            source.RootPath,
            source.IsRootless,
            source._unfiledStoreLocator,
            null,
            null,
            verifiedAssetFiles,
            source._state,
            ownsResources: false,
            holdsPersistenceGate: true);
    }

    internal void TransferOwnershipTo(ProjectSqliteStoreContext target)
    {
        ArgumentNullException.ThrowIfNull(target);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ObjectDisposedException.ThrowIf(target._disposed, target);
        // All checks run before any field changes, so a rejected transfer leaves both contexts
        // exactly as they were.
        if (!ReferenceEquals(_state, target._state)
            || Identity != target.Identity
            || !string.Equals(RootPath, target.RootPath, StringComparison.OrdinalIgnoreCase)
            || IsRootless != target.IsRootless)
        {
            throw new InvalidOperationException("SQLite ownership can transfer only between the same store.");
        }
        if (!_ownsResources || _state.Session is null || _state.Lease is null)
        {
            throw new InvalidOperationException("The ownership source has no live SQLite resources.");
        }
        if (target._ownsResources)
        {
            throw new InvalidOperationException("The ownership target already owns SQLite resources.");
        }
        // The target's asset set must match the live session's identity and expected save
        // generation. For example, if a save moves ExpectedSaveGeneration from 4 to 5 after the
        // target was built at 4, the transfer throws.
        if (target._ownershipVerifiedAssetFiles is null
            || target._ownershipVerifiedAssetFiles.Identity != _state.Session.Identity
            || target._ownershipVerifiedAssetFiles.SaveGeneration != _state.Session.ExpectedSaveGeneration)
        {
            throw new InvalidOperationException("The reload candidate no longer represents the active committed generation.");
        }

        _state.Session.MarkSafeAfterStrictReload();
        // After this point, the source's Dispose returns without touching the session, lease or
        // gates, because it no longer owns them.
        _ownsResources = false;
        target._ownsResources = true;
        _state.VerifiedAssetFiles = target._ownershipVerifiedAssetFiles;
        if (target._holdsPersistenceGate)
        {
            target._holdsPersistenceGate = false;
            _state.PersistenceGate.Release();
        }
    }

    internal async Task<ProjectStoreSession> EnsureMaterializedAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_ownsResources)
        {
            throw new InvalidOperationException("The SQLite context no longer owns the active store.");
        }
        // This fast path returns an existing session without taking the gate.
        if (_state.Session is not null)
        {
            return _state.Session;
        }
        if (!IsRootless || _unfiledStoreLocator is null)
        {
            throw new InvalidOperationException("An opened project store cannot be materialized again.");
        }

        await _state.MaterializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The checks are repeated inside the gate because, while this call waited, another
            // caller may have materialized the store, moved ownership elsewhere or disposed the
            // context.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_ownsResources)
            {
                throw new InvalidOperationException("The SQLite context no longer owns the active store.");
            }
            if (_state.Session is not null)
            {
                return _state.Session;
            }

            UnfiledStoreLayout layout = _unfiledStoreLocator.CreateForDurableMutation(Identity.StoreInstanceId);
            ProjectRootLease? lease = null;
            ProjectStoreSession? session = null;
            try
            {
                lease = await ProjectRootLease.AcquireAsync(layout.RootPath, cancellationToken).ConfigureAwait(false);
                session = ProjectStoreSession.CreateNew(layout.DatabasePath, Identity);
                // The state is assigned only after both the lease and the session succeed. On
                // failure, partial objects are disposed and Session stays null, so a later call
                // can retry.
                _state.Lease = lease;
                _state.Session = session;
                return session;
            }
            catch
            {
                session?.Dispose();
                lease?.Dispose();
                throw;
            }
        }
        finally
        {
            _state.MaterializationGate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // The gate is released before the ownership check, so a non-owning reload target returns
        // its gate even though it then does nothing else.
        if (_holdsPersistenceGate)
        {
            _holdsPersistenceGate = false;
            _state.PersistenceGate.Release();
        }
        if (!_ownsResources)
        {
            return;
        }

        var failures = new List<Exception>();
        // The owner waits for PersistenceGate and then MaterializationGate, so cleanup cannot
        // overlap a save or a materialization. A reload target still holding PersistenceGate must
        // be transferred or disposed first, or this Wait blocks.
        _state.PersistenceGate.Wait();
        try
        {
            _state.MaterializationGate.Wait();
            try
            {
                // Each resource is disposed in its own try block, so a failing session still lets
                // the lease be released; both fields are cleared in finally blocks even on
                // failure.
                try { _state.Session?.Dispose(); }
                catch (Exception exception) { failures.Add(exception); }
                finally { _state.Session = null; }
                _state.VerifiedAssetFiles = null;
                try { _state.Lease?.Dispose(); }
                catch (Exception exception) { failures.Add(exception); }
                finally { _state.Lease = null; }
            }
            finally
            {
                _state.MaterializationGate.Release();
            }
        }
        finally
        {
            _state.PersistenceGate.Release();
        }
        // The semaphores are disposed only after both have been released, and collected disposal
        // failures are thrown together afterwards.
        _state.MaterializationGate.Dispose();
        _state.PersistenceGate.Dispose();

        if (failures.Count > 0)
        {
            throw new AggregateException("SQLite context resource cleanup failed.", failures);
        }
    }

    /// <summary>
    /// Both gates allow one holder at a time. Lease, Session and VerifiedAssetFiles are mutable
    /// here so that materialization, transfer and dispose change them for every context sharing
    /// this instance.
    /// </summary>
    private sealed class PersistenceState
    {
        public PersistenceState(
            ProjectRootLease? lease,
            ProjectStoreSession? session,
            VerifiedAssetFileSet? verifiedAssetFiles)
        {
            MaterializationGate = new SemaphoreSlim(1, 1);
            PersistenceGate = new SemaphoreSlim(1, 1);
            Lease = lease;
            Session = session;
            VerifiedAssetFiles = verifiedAssetFiles;
        }

        internal SemaphoreSlim MaterializationGate { get; }
        internal SemaphoreSlim PersistenceGate { get; }
        internal ProjectRootLease? Lease { get; set; }
        internal ProjectStoreSession? Session { get; set; }
        internal VerifiedAssetFileSet? VerifiedAssetFiles { get; set; }
    }
}
