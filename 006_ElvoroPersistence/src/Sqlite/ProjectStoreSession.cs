using System;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Explicit ownership of one open current-format project store.
/// </summary>
/// <remarks>
/// The session owns its committed identity, expected save generation, and writable policy/recovery state. Snapshot
/// preparation reads only this committed state and stages independently. A synchronous SQLite mutation dispatcher (or an
/// equivalent exclusive mutation mechanism) must hold <see cref="SaveGate"/> for the same session while applying
/// subsequent changes and constructing a save request; this gate does not freeze arbitrary UI objects. Within that held
/// boundary, long IO/serialization remains bounded, and promotion remains synchronous with respect to the same gate.
/// New mutations must not be accepted until <see cref="Dispose"/> has drained and released that gate. The same
/// operation callback (or equivalent same-owner operation) must call the explicit session transition (
/// <see cref="MarkUnsafe"/>, <see cref="MarkSafeAfterStrictReload"/>, or <see cref="ProjectStore.SaveAsync(ProjectStoreSession, global::Elvoro.AppDomain.Project.ProjectManager, long, IProgress{global::Elvoro.Persistence.ProjectPersistenceProgress}?, global::System.Threading.CancellationToken)"/>) synchronously before
/// <see cref="SaveGate"/> is exited. The session cannot observe or prevent a direct operation that mutates savable
/// project state without calling such a transition.
/// </remarks>
public sealed class ProjectStoreSession : IDisposable
{
    // True after explicit ownership shutdown. Callers must not retain or reuse a disposed session.
    private volatile bool _disposed;

    // Owned canonical database handle.
    private SqliteConnection? _connection;

    // Private lock object that serializes disposal.
    private readonly object _disposeSync = new();

    // Gate shared with external mutation/dirty-state control. Callers must use WaitAsync/Wait with their deadline.
    internal SemaphoreSlim SaveGate { get; } = new SemaphoreSlim(1, 1);

    // Binds committed identity and generation to the single owned canonical connection.
    private ProjectStoreSession(
        string databasePath,
        ProjectStoreIdentity identity,
        SqliteConnection? connection,
        long expectedSaveGeneration,
        long lastCommittedMutationRevision)
    {
        // Normalized here so path comparisons against an admission see the same full form whatever
        // the caller passed.
        DatabasePath = Path.GetFullPath(databasePath);
        Identity = identity;
        _connection = connection;
        ExpectedSaveGeneration = expectedSaveGeneration;
        LastCommittedMutationRevision = lastCommittedMutationRevision;
    }

    /// <summary>
    /// Normalized canonical database path.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Project and store identity reserved before promotion.
    /// </summary>
    public ProjectStoreIdentity Identity { get; }

    /// <summary>
    /// Save generation expected by the next request.
    /// </summary>
    public long ExpectedSaveGeneration { get; private set; }

    /// <summary>
    /// Highest project mutation revision known committed to this store.
    /// </summary>
    public long LastCommittedMutationRevision { get; private set; }

    /// <summary>
    /// Signals that SAFE is unavailable until a strict reload proves replacement.
    /// </summary>
    public bool IsUnsafe { get; private set; }

    // External code receives only explicit identity and state transitions, never this provider-bound handle.
    internal SqliteConnection Connection => _connection
        ?? throw new InvalidOperationException(
            "The project store session owns no writable connection; its promotion window did not restore one.");

    /// <summary>
    /// True when this session currently owns a usable canonical writable connection. False means the session is unsafe;
    /// callers must explicitly restore by strictly reloading or discard/dispose the session rather than retrying save with
    /// a committed-state descriptor.
    /// </summary>
    public bool HasWritableConnection => _connection is not null;

    /// <summary>
    /// Creates and owns an empty v1 project store.
    /// </summary>
    public static ProjectStoreSession CreateNew(string databasePath, ProjectStoreIdentity identity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ValidateIdentity(identity);
        string normalizedPath = Path.GetFullPath(databasePath);

        // CreateNew ensures native sharing permission precedes provider/header/directory creation.
        var directory = Path.GetDirectoryName(normalizedPath);
        Directory.CreateDirectory(directory!);

        // FileMode.CreateNew fails if the file already exists, so an existing project is never
        // overwritten; FileShare.None claims the path before SQLite touches it.
        using (File.Open(normalizedPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            // The empty handle is intentionally released; the provider now owns canonical creation.
        }

        SqliteConnection? connection = null;
        try
        {
            // createIfMissing is false because the empty file was just created; if it vanished
            // meanwhile, opening fails rather than silently recreating it.
            connection = SqliteConnectionFactory.OpenWritable(normalizedPath, createIfMissing: false);
            SqliteSchema.CreateVersionOne(connection);
            // A new store starts at save generation 0 and mutation revision 0.
            return new ProjectStoreSession(normalizedPath, identity, connection, 0, 0);
        }
        catch
        {
            // No fixed sibling or physical handle remains after failed canonical creation.
            connection?.Dispose();
            // Only the file this call created is removed; an existing file would already have
            // failed at the CreateNew open above.
            BestEffortPathCleanup.DeleteFile(normalizedPath);
            throw;
        }
    }

    /// <summary>
    /// Takes conservative same-process ownership of an existing strictly valid v1 project.
    /// </summary>
    /// <param name="admission">
    /// The admission established by a prior strict load. The store is revalidated against its identity, generation, and
    /// content hash before the writable session is bound.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="admission"/> is <see langword="null"/>.</exception>
    public static ProjectStoreSession OpenExisting(string databasePath, ProjectStoreAdmission admission, long lastCommittedMutationRevision = 0)
    {
        ArgumentNullException.ThrowIfNull(admission);

        if (lastCommittedMutationRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lastCommittedMutationRevision));
        }

        string normalizedPath = Path.GetFullPath(databasePath);
        // Paths are compared case-insensitively, so an admission taken through a differently cased
        // path still matches.
        if (!string.Equals(normalizedPath, admission.DatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new SqliteStoreValidationException("Writable session path does not match its strict-load admission.");
        }

        // Opened without write policy first, so the stored content is compared with the admission
        // before journal or sync settings change anything.
        SqliteConnection connection = SqliteConnectionFactory.OpenWritableForValidation(normalizedPath);
        try
        {
            StrictProjectStoreReadResult revalidated = StrictProjectRecordReader.Read(connection);
            // Identity, generation and content hash must all equal what the strict load saw; any
            // change since then makes the admission stale and no session is created.
            if (revalidated.Metadata.Identity != admission.Metadata.Identity
                || revalidated.Metadata.SaveGeneration != admission.Metadata.SaveGeneration
                || !revalidated.Metadata.ContentRootHash.AsSpan().SequenceEqual(admission.Metadata.ContentRootHash.AsSpan()))
            {
                throw new SqliteStoreValidationException("Project store changed after strict loading; writable admission is stale.");
            }

            // Write policy is applied only after revalidation has passed.
            SqliteConnectionFactory.ApplyWritablePolicy(connection);
            return new ProjectStoreSession(
                normalizedPath,
                revalidated.Metadata.Identity,
                connection,
                revalidated.Metadata.SaveGeneration,
                lastCommittedMutationRevision);
        }
        catch
        {
            // On any failure, including a stale admission, the connection is closed so the caller
            // is never left with a handle.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Signals that SAFE is unavailable until strict reload proves replacement. Call this synchronously while holding
    /// <see cref="SaveGate"/> for this session, before that gate is exited. The session cannot validate that hold.
    /// </summary>
    /// <exception cref="ObjectDisposedException">This session has been disposed.</exception>
    public void MarkUnsafe()
    {
        ThrowIfDisposed();
        IsUnsafe = true;
    }

    /// <summary>
    /// Clears the unsafe signal only after strict validation established this reader and committed description.
    /// </summary>
    /// <remarks>
    /// Restores the canonical connection if a promotion window left it absent, then clears the flag. If the canonical
    /// database cannot be reopened, the session remains explicitly unsafe — the matching metadata pair (for example
    /// after a successful reload) is not enough without a usable connection.
    /// </remarks>
    /// <exception cref="ObjectDisposedException">This session has been disposed.</exception>
    /// <exception cref="SqliteStoreValidationException">
    /// The canonical database could not be reopened; the session remains unsafe.
    /// </exception>
    public void MarkSafeAfterStrictReload()
    {
        ThrowIfDisposed();
        // A missing connection is reopened first; if that fails, IsUnsafe keeps its old value and
        // the caller gets an exception.
        if (!TryRestoreWritableConnection())
        {
            throw new SqliteStoreValidationException(
                "The reloaded project store session could not reopen its canonical database.");
        }

        // Cleared only after a usable connection exists, so a safe session always has a writable
        // handle at this point.
        IsUnsafe = false;
    }

    internal void RecordCommitted(long saveGeneration, long mutationRevision)
    {
        // Generation is taken as given, unlike the revision below, which only moves forward.
        ExpectedSaveGeneration = saveGeneration;

        // Saves may be requested at an older revision while a mutation transaction is still active.
        // The promotion checkpoint must not move backward and revive stale in-memory data later.
        LastCommittedMutationRevision = Math.Max(LastCommittedMutationRevision, mutationRevision);
    }

    /// <summary>
    /// Closes only the canonical handle for this session ahead of atomic promotion. Does <b>not</b> set
    /// <see cref="IsUnsafe"/>: an intentional promotion window is not an unsafe descriptor. Restore uses
    /// <see cref="TryRestoreWritableConnection"/> in <c>finally</c>.
    /// </summary>
    /// <remarks>
    /// Only the handle is disposed; flushing the staged sibling is not part of this step.
    /// </remarks>
    /// <exception cref="ObjectDisposedException">This session has been disposed.</exception>
    internal void CloseConnectionForPromotion()
    {
        ThrowIfDisposed();
        SqliteConnection? toClose = _connection;
        // The field is cleared before disposal, so a failing Dispose still leaves the session
        // reporting no writable connection.
        _connection = null;
        toClose?.Dispose();
    }

    /// <summary>
    /// Reopens the canonical database writable so the session can continue after a disposal/promotion step.
    /// </summary>
    /// <remarks>
    /// No-op (returns true) when a connection is present.
    /// </remarks>
    /// <exception cref="ObjectDisposedException">This session has been disposed.</exception>
    internal bool TryRestoreWritableConnection()
    {
        ThrowIfDisposed();
        if (_connection is not null)
        {
            return true;
        }

        try
        {
            // Reopens the existing canonical path only; createIfMissing is false so a missing file
            // after promotion is reported, not recreated empty.
            _connection = SqliteConnectionFactory.OpenWritable(DatabasePath, createIfMissing: false);
            return true;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or SqliteStoreValidationException)
        {
            // Only these expected open failures become false; any other exception propagates.
            return false;
        }
    }

    internal void AdoptPromotedConnection(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ThrowIfDisposed();
        // Replaces the field without disposing a previous connection, so the caller must have
        // closed it first.
        _connection = connection;
    }

    // External operations must not observe a disposed session as merely unsafe/read-only.
    internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Closes the canonical handle after draining the session save gate. Callers that also own connection-backed
    /// editor work must drain that workload first and synchronously, while still holding <see cref="SaveGate"/>, call a
    /// disposal coordinator that invalidates, detaches, and drains it. Mutation acceptance must remain stopped until
    /// this returns; some other mutation may not race disposal. This does not clean physical sessions (connections,
    /// transactions, cursors) that external code has not released — only the provider handle this object owns.
    /// </summary>
    public void Dispose()
    {
        // The lock makes concurrent Dispose calls run one at a time; the second sees _disposed and
        // returns.
        lock (_disposeSync)
        {
            if (_disposed)
            {
                return;
            }

            // Waits without a timeout until any holder of the gate, such as an in-progress save,
            // releases it.
            SaveGate.Wait();
            try
            {
                // Set while holding the gate, so a later gate holder sees the session as disposed.
                _disposed = true;
                SqliteConnection? toClose = _connection;
                _connection = null;
                toClose?.Dispose();
            }
            finally
            {
                // The gate is released but not disposed, so waiters already blocked on it can
                // still proceed and then hit ThrowIfDisposed.
                SaveGate.Release();
            }
        }
    }

    // Fail early for identities that are impossible or likely caller wiring mistakes.
    private static void ValidateIdentity(ProjectStoreIdentity identity)
    {
        // Guid.Empty is treated as unset for either id.
        if (identity.ProjectId.Value == Guid.Empty)
        {
            throw new ArgumentException("Project identity must not be empty.", nameof(identity));
        }

        if (identity.StoreInstanceId.Value == Guid.Empty)
        {
            throw new ArgumentException("Store identity must not be empty.", nameof(identity));
        }
    }
}
