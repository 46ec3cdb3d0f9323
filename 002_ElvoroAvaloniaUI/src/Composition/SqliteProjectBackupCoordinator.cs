/*
 * Creates project backups and restores them as copies for a SQLite-backed project, and reports
 * each backup's outcome through events instead of throwing. Periodic and close backups both hold
 * the context's persistence gate while they read the session and its verified asset files, then
 * call the private create path. A periodic backup skips when the gate is busy, while a close
 * backup waits for the gate and skips only if a fresh verified backup already exists. Restoring
 * needs the catalog. It runs an optional callback after the copy is published, then opens the
 * copied project through the injected delegate.
 */
using System.Collections.Immutable;

using Elvoro.Persistence.Assets;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.AvaloniaUI.Composition;

internal sealed class SqliteProjectBackupCoordinator
{
    private readonly SqliteBackupCatalog? _backupCatalog;
    private readonly SqliteBackupRestoreService? _backupRestoreService;
    private readonly SqliteProjectBackupService? _backupService;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Runs after a restored copy exists on disk and before that copy is opened.
    /// </summary>
    private readonly Action? _afterRestorePublished;
    private readonly Func<string, Task<SqliteProjectCandidate>> _openRestoredProject;

    internal SqliteProjectBackupCoordinator(
        SqliteProjectBackupService? backupService,
        SqliteBackupCatalog? backupCatalog,
        Func<DateTimeOffset>? clock,
        Action? afterRestorePublished,
        Func<string, Task<SqliteProjectCandidate>> openRestoredProject)
    {
        // The service and the catalog must both be given or both be null, so backup and restore
        // are either both configured or both off.
        if ((backupService is null) != (backupCatalog is null))
        {
            throw new ArgumentException("SQLite backup service and catalog must be supplied together.");
        }

        _backupService = backupService;
        _backupCatalog = backupCatalog;
        _backupRestoreService = backupCatalog is null ? null : new SqliteBackupRestoreService(backupCatalog);
        // With no clock supplied, the current UTC time is used for freshness checks and success
        // timestamps.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
        _afterRestorePublished = afterRestorePublished;
        _openRestoredProject = openRestoredProject ?? throw new ArgumentNullException(nameof(openRestoredProject));
    }

    internal event Action<DateTimeOffset>? BackupSucceeded;

    internal event Action<string>? BackupFailed;

    /// <summary>
    /// When this is set, it replaces the real backup service in the create path, and success is
    /// still reported after it completes.
    /// </summary>
    internal Func<ProjectBackupReason, CancellationToken, Task>? BackupCreationOverride { get; set; }

    internal async Task<bool> TryCreatePeriodicBackupAsync(
        ProjectSqliteStoreContext context,
        long requiredMutationGeneration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (requiredMutationGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requiredMutationGeneration));
        }

        if (_backupService is null || !context.IsMaterialized)
        {
            return false;
        }

        // A zero timeout makes this a non-blocking attempt, so a periodic backup is skipped rather
        // than queued behind other persistence work.
        if (!await context.PersistenceGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        // The gate is released in finally only once it has been acquired, so the early returns
        // above never release a gate they don't hold.
        try
        {
            var session = context.Session;
            var verifiedAssets = context.VerifiedAssetFiles;
            if (session is null || verifiedAssets is null)
            {
                return false;
            }

            // The backup must include the requested mutation. For example, a required value of 5
            // with a last committed revision of 4 returns false without backing up.
            if (session.LastCommittedMutationRevision < requiredMutationGeneration)
            {
                return false;
            }

            await CreateBackupAsync(session, verifiedAssets, ProjectBackupReason.Periodic, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (!(exception is OperationCanceledException) ||
            !cancellationToken.IsCancellationRequested)
        {
            ReportBackupFailure(exception);
            return false;
        }
        finally
        {
            context.PersistenceGate.Release();
        }
    }

    internal async Task<bool> TryCreateCloseBackupAsync(
        ProjectSqliteStoreContext context,
        TimeSpan freshnessInterval,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (freshnessInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(freshnessInterval));
        }

        if (_backupCatalog is null || _backupService is null || !context.IsMaterialized)
        {
            return false;
        }

        // Unlike the periodic path, this waits for the gate and can only be stopped by
        // cancellation. The wait sits before the try, so a cancelled wait never calls Release.
        await context.PersistenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = context.Session;
            var verifiedAssets = context.VerifiedAssetFiles;
            if (session is null || verifiedAssets is null)
            {
                return false;
            }

            // Only the newest semantically verified backup is needed to judge freshness.
            var scan = await _backupCatalog.EnumerateSemanticallyVerifiedAsync(
                    context.Identity,
                    maximumCandidates: 1,
                    cancellationToken)
                .ConfigureAwait(false);
            var newest = scan.Healthy.FirstOrDefault();
            // For example, a backup created at 10:00 with the clock at 10:20 gives an age of 20
            // minutes. With a 30 minute interval, the close backup is skipped.
            var age = newest is null
                ? (TimeSpan?)null
                : _clock().ToUniversalTime() - newest.Manifest.CreatedUtc;
            // A negative age, meaning a manifest timestamp later than the clock, counts as not
            // fresh, so a backup is still made. No healthy backup also means a backup is made.
            if (age is { } backupAge && backupAge >= TimeSpan.Zero && backupAge < freshnessInterval)
            {
                return false;
            }

            await CreateBackupAsync(session, verifiedAssets, ProjectBackupReason.Close, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (!(exception is OperationCanceledException) ||
            !cancellationToken.IsCancellationRequested)
        {
            ReportBackupFailure(exception);
            return false;
        }
        finally
        {
            context.PersistenceGate.Release();
        }
    }

    internal async Task<SqliteProjectCandidate> RestoreBackupAsCopyAsync(
        SqliteBackupCandidate backup,
        string destinationRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);

        var restoreService = _backupRestoreService ??
            throw new InvalidOperationException("SQLite backup restore is not configured.");
        var restoredProject = await restoreService.RestoreAsCopyAsync(
                backup,
                destinationRoot,
                cancellationToken)
            .ConfigureAwait(false);
        // The callback has already run if opening the restored project then throws.
        _afterRestorePublished?.Invoke();
        return await _openRestoredProject(restoredProject.ProjectRoot).ConfigureAwait(false);
    }

    internal Task<SqliteBackupCandidate?> FindNewestVerifiedBackupForSourceAsync(
        string sourceRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRoot);
        // Without a catalog, this returns a completed task holding null instead of throwing.
        return _backupCatalog is null
            ? Task.FromResult<SqliteBackupCandidate?>(null)
            : _backupCatalog.FindNewestVerifiedForSourceAsync(sourceRoot, cancellationToken);
    }

    private async Task CreateBackupAsync(
        ProjectStoreSession session,
        VerifiedAssetFileSet verifiedAssets,
        ProjectBackupReason reason,
        CancellationToken cancellationToken)
    {
        if (BackupCreationOverride is { } backupCreationOverride)
        {
            await backupCreationOverride(reason, cancellationToken).ConfigureAwait(false);
            ReportBackupSuccess();
            return;
        }

        var backupService = _backupService ??
            throw new InvalidOperationException("SQLite backup is not configured.");
        await backupService.CreateAsync(session, verifiedAssets, reason, cancellationToken)
            .ConfigureAwait(false);
        ReportBackupSuccess();
    }

    private void ReportBackupSuccess()
    {
        // A handler exception is swallowed because, left to escape, it would reach the callers'
        // catch and report a completed backup as failed.
        try
        {
            BackupSucceeded?.Invoke(_clock());
        }
        catch
        {
        }
    }

    private void ReportBackupFailure(Exception exception)
    {
        try
        {
            // Subscribers receive only the exception's type name, not its message.
            BackupFailed?.Invoke(exception.GetType().Name);
        }
        catch
        {
        }
    }
}
