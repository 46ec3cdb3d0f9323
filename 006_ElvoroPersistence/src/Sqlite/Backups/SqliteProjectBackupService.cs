/*
 * Takes a verified point-in-time copy of a project's SQLite database and committed asset files,
 * then publishes it as a backup directory. CreateAsync holds the session's save gate while it
 * checks that the session, the stored metadata and the asset set agree on one generation. It then
 * copies into a temporary root, writes and verifies a manifest, and moves the root to its
 * published name. A failure before that move deletes the temporary root. Retention runs only after
 * the gate is released, and its listed failures never undo a published backup.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Sqlite.Backups;

/// <summary>
/// Creates immutable project snapshots while the caller holds the existing publication capability.
/// </summary>
public sealed class SqliteProjectBackupService
{
    public static readonly TimeSpan BackupInterval = TimeSpan.FromMinutes(10);
    private const int ManifestBufferSize = 4096;

    /// <summary>
    /// Hook called with the temporary root after verification and just before the destination check
    /// and move; the public constructor passes null.
    /// </summary>
    private readonly Action<string>? _beforePublication;
    private readonly SqliteBackupCatalog _catalog;
    /// <summary>
    /// Source of the backup timestamp; the public constructor uses DateTimeOffset.UtcNow, and
    /// CreateAsync converts the result to UTC before validating it.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly SqliteBackupLayout _layout;
    private readonly SqliteBackupRetentionService _retention;

    public SqliteProjectBackupService(SqliteBackupLayout layout, SqliteBackupCatalog catalog)
        : this(layout, catalog, static () => DateTimeOffset.UtcNow, beforePublication: null)
    {
    }

    internal SqliteProjectBackupService(
        SqliteBackupLayout layout,
        SqliteBackupCatalog catalog,
        Func<DateTimeOffset> clock,
        Action<string>? beforePublication,
        Action<SqliteBackupCandidate>? beforeRetirement = null)
    {
        _layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _beforePublication = beforePublication;
        _retention = new SqliteBackupRetentionService(beforeRetirement);
    }

    public async Task<SqliteBackupCandidate> CreateAsync(
        ProjectStoreSession session,
        VerifiedAssetFileSet committedAssets,
        ProjectBackupReason reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(committedAssets);
        // Enum.IsDefined rejects a cast integer outside ProjectBackupReason's members, so the
        // manifest never records an undefined reason.
        if (!Enum.IsDefined(reason)) throw new ArgumentOutOfRangeException(nameof(reason));

        cancellationToken.ThrowIfCancellationRequested();
        // These two locals drive the finally block: a non-null temporary root that was never moved
        // is deleted.
        string? temporaryRoot = null;
        bool publicationAttempted = false;
        // The gate is awaited before the try, so if the wait throws, the finally is not reached
        // and no gate is released that this call never acquired.
        await session.SaveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        SqliteBackupCandidate publishedCandidate;
        try
        {
            session.ThrowIfDisposed();
            if (session.IsUnsafe) throw new InvalidOperationException("An unsafe project store cannot create a backup.");
            // Metadata is read afresh from the connection while the gate is held, so the checks
            // below compare against the stored generation.
            StrictProjectStoreReadResult current = StrictProjectRecordReader.Read(session.Connection);
            RequireCurrentGeneration(session, committedAssets, current.Metadata);

            string databaseDirectory = Path.GetDirectoryName(session.DatabasePath)
                ?? throw new InvalidOperationException("Project database has no containing root.");
            string canonicalSourceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(databaseDirectory));
            // Both paths are made absolute and stripped of trailing separators before an ordinal
            // case-insensitive compare, so "C:\p\" and "c:\p" match.
            if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(committedAssets.ProjectRoot)), canonicalSourceRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Verified assets belong to a different project root.");

            DateTimeOffset createdUtc = _clock().ToUniversalTime();
            BackupContractValidation.ValidateCanonicalUtc(createdUtc, "createdUtc");
            var backupId = BackupId.New();
            Directory.CreateDirectory(_layout.HistoryRoot(current.Metadata.Identity));
            // The history root is created first, then the temporary root derived from identity,
            // timestamp, save generation and the new BackupId.
            temporaryRoot = _layout.TemporaryRoot(current.Metadata.Identity, createdUtc, current.Metadata.SaveGeneration, backupId);
            Directory.CreateDirectory(temporaryRoot);

            string databaseTarget = Path.Combine(temporaryRoot, "project.elvoro");
            // SqliteConnection.BackupDatabase copies the open database through SQLite's online
            // backup API into the new file; the using block closes the target before it is hashed.
            using (var backupConnection = SqliteConnectionFactory.OpenWritable(databaseTarget, createIfMissing: true))
                session.Connection.BackupDatabase(backupConnection);

            SqliteBackupFileFact databaseFact = await CreateFileFactAsync(databaseTarget, "project.elvoro", cancellationToken).ConfigureAwait(false);
            var assetStore = new AssetFileStore(canonicalSourceRoot);
            ImmutableArray<BackupAssetFileFact> copiedAssets = await assetStore.CopyVerifiedSetToBackupAssetsAsync(
                session,
                committedAssets,
                Path.Combine(temporaryRoot, "assets"),
                cancellationToken).ConfigureAwait(false);
            // Asset hashes are rendered in the same lowercase-hex form that CreateFileFactAsync
            // produces. The database fact is appended, and the list is sorted ordinally by
            // relative path, so manifest order does not depend on copy order.
            ImmutableArray<SqliteBackupFileFact> files = copiedAssets
                .Select(static fact => new SqliteBackupFileFact(fact.RelativePath, fact.ByteLength, Convert.ToHexString(fact.ContentHash.AsSpan()).ToLowerInvariant()))
                .Append(databaseFact)
                .OrderBy(static fact => fact.RelativePath, StringComparer.Ordinal)
                .ToImmutableArray();

            var manifest = new SqliteBackupManifest(
                backupId,
                current.Metadata.Identity,
                current.Metadata.ProjectFormatVersion,
                current.Metadata.SaveGeneration,
                Convert.ToHexString(current.Metadata.ContentRootHash.AsSpan()).ToLowerInvariant(),
                createdUtc,
                reason,
                SqliteBackupSourceFingerprint.ComputeFromCanonicalRoot(canonicalSourceRoot),
                files);
            await WriteManifestAsync(temporaryRoot, manifest, cancellationToken).ConfigureAwait(false);

            // The manifest is checked against the files on disk before publication; a null
            // Candidate means failure, reported with Failure or "unknown".
            SqliteBackupVerificationResult verification = await _catalog.VerifyTemporaryAsync(temporaryRoot, manifest, cancellationToken).ConfigureAwait(false);
            if (verification.Candidate is null)
                throw new PersistenceException($"Temporary backup failed verification ({verification.Failure ?? "unknown"}).", "create SQLite backup");

            cancellationToken.ThrowIfCancellationRequested();
            string publishedRoot = _layout.PublishedRoot(manifest);
            // Cancellation is checked on both sides of the hook, so a cancel raised while it runs
            // still stops publication and the finally removes the temporary root.
            _beforePublication?.Invoke(temporaryRoot);
            cancellationToken.ThrowIfCancellationRequested();
            // Checking for both a file and a directory gives a plain IOException before
            // Directory.Move is attempted.
            if (File.Exists(publishedRoot) || Directory.Exists(publishedRoot))
                throw new IOException("Backup publication destination already exists.");
            Directory.Move(temporaryRoot, publishedRoot);
            // Set only after the move returns; if Move throws, the flag stays false and the
            // finally deletes whatever remains of the temporary root.
            publicationAttempted = true;
            publishedCandidate = new SqliteBackupCandidate(publishedRoot, manifest);
        }
        finally
        {
            if (!publicationAttempted && temporaryRoot is not null)
                TryDeleteDirectory(temporaryRoot);
            // Released on every path, success or failure, so the gate is never left held by this
            // call.
            session.SaveGate.Release();
        }

        // Runs outside the gate; by this point the backup is already published, and it is returned
        // even when retention hits one of the absorbed failures.
        await ApplyRetentionAsync(publishedCandidate, cancellationToken).ConfigureAwait(false);
        return publishedCandidate;
    }

    /// <summary>
    /// Applies retention after canonical publication, once the save gate has been released.
    /// A preparation fault preserves the committed backup; only the cleanup result is unknown.
    /// </summary>
    private async Task ApplyRetentionAsync(SqliteBackupCandidate publishedCandidate, CancellationToken cancellationToken)
    {
        // If finding candidates fails with one of the listed exception types, retention is skipped
        // for this call; any other exception propagates to CreateAsync's caller after publication.
        ImmutableArray<SqliteBackupCandidate> eligible;
        try
        {
            eligible = await _catalog.GetRetirementCandidatesAfterPublishAsync(publishedCandidate, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or PersistenceException)
        {
            return;
        }

        // Retirement failures of the listed types are likewise absorbed, so older backups may
        // remain in place.
        try
        {
            await _retention.ExecuteAsync(eligible, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or InvalidOperationException or PersistenceException)
        {
        }
    }

    private static void RequireCurrentGeneration(ProjectStoreSession session, VerifiedAssetFileSet committedAssets, ProjectStoreMetadata metadata)
    {
        // All five must agree: the metadata's identity and generation with the session, and the
        // asset set's identity, generation and content root hash with the metadata. For example,
        // an asset set verified at generation 7 against metadata at 8 throws.
        if (metadata.Identity != session.Identity ||
            metadata.SaveGeneration != session.ExpectedSaveGeneration ||
            committedAssets.Identity != metadata.Identity ||
            committedAssets.SaveGeneration != metadata.SaveGeneration ||
            !committedAssets.ContentRootHash.AsSpan().SequenceEqual(metadata.ContentRootHash.AsSpan()))
            throw new InvalidOperationException("Backup requires the session's exact current generation-bound asset capability.");
    }

    private static async Task<SqliteBackupFileFact> CreateFileFactAsync(string path, string relativePath, CancellationToken cancellationToken)
    {
        // The stream is hashed once with SHA-256; its Length then gives the byte count recorded
        // beside the lowercase hex digest.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        return new SqliteBackupFileFact(relativePath, stream.Length, hash);
    }

    private static async Task WriteManifestAsync(string temporaryRoot, SqliteBackupManifest manifest, CancellationToken cancellationToken)
    {
        byte[] bytes = SqliteBackupManifestCodec.Serialize(manifest);
        string path = Path.Combine(temporaryRoot, "backup.json");
        // FileMode.CreateNew throws if backup.json already exists, and Flush(flushToDisk: true)
        // pushes the bytes to storage before verification reads them.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, ManifestBufferSize, FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    private static void TryDeleteDirectory(string path)
    {
        BestEffortPathCleanup.DeleteDirectoryTree(path);
    }
}
