/*
 * Writes a project record snapshot into a SQLite project store, guarded by an optimistic
 * save-generation check. It can write directly on the session's open connection or through a
 * verified path that works on a copy. Both public save methods serialize on the session's save
 * gate and refuse unsafe sessions and mismatched identities. They hand the write to CommitCore,
 * which runs one immediate transaction that checks the stored generation, upserts records, deletes
 * records absent from the snapshot and bumps the generation in the single metadata row. The
 * verified path backs the canonical database up into a uniquely named staging file beside it,
 * commits there and reloads that file through the project loader; only then does it swap it over
 * the canonical file with File.Replace and reopen the session's connection. Outcomes that leave
 * the on-disk state or the connection uncertain mark the session unsafe, so later ordinary saves
 * are refused.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AppDomain.Settings;
using Elvoro.Persistence.Assets;

namespace Elvoro.Persistence.Sqlite;

public static partial class SqliteProjectWriter
{
    /// <summary>
    /// SQLite primary result codes (read-only, I/O error, disk full, cannot open) that
    /// IsStoreUnavailable classifies as the store being unavailable rather than as a general
    /// storage failure.
    /// </summary>
    private const int SqliteReadOnlyError = 8;
    private const int SqliteInputOutputError = 10;
    private const int SqliteFullError = 13;
    private const int SqliteCannotOpenError = 14;

    /// <summary>
    /// Pause between File.Replace attempts that threw IOException; with three attempts at most two
    /// pauses, 150 ms in total, can occur.
    /// </summary>
    private static readonly TimeSpan CanonicalReplaceRetryDelay = TimeSpan.FromMilliseconds(75);

    /// <summary>
    /// Placed between the fixed ".project.elvoro" prefix and a GUID in staging file names; the same
    /// prefix and infix form the wildcard that both stale-artifact scans match.
    /// </summary>
    private const string StagingFileInfix = ".staging-";

    private const int CanonicalReplaceAttemptCount = 3;

    /// <summary>
    /// How the swap of the staging file over the canonical file ended, which decides both the
    /// reported outcome and whether the session records the new generation.
    /// </summary>
    private enum PromotionOutcome
    {
        /// <summary>
        /// Canonical file replaced and the session holds a fresh writable connection to it.
        /// </summary>
        Promoted,

        /// <summary>
        /// Canonical file replaced, so the new generation is on disk, but reopening it failed and
        /// the session was marked unsafe.
        /// </summary>
        PromotedReopenFailed,

        /// <summary>
        /// Canonical file left as it was and the session's writable connection was restored, so
        /// ordinary saving can continue.
        /// </summary>
        NotReplacedSessionWritable,

        /// <summary>
        /// Canonical file left as it was, but no connection could be restored, so the session was
        /// marked unsafe.
        /// </summary>
        NotReplacedSessionLost
    }

    /// <summary>
    /// Failure is null only for Promoted; every other outcome carries the exception that caused it.
    /// </summary>
    private sealed record PromotionResult(
        PromotionOutcome Outcome,
        Exception? Failure);

    /// <summary>
    /// Values read from the single ProjectMeta row; absent on a store that has never been saved.
    /// </summary>
    private sealed record ExistingMetadata(
        ProjectStoreIdentity Identity,
        long SaveGeneration,
        DateTimeOffset CreatedUtc);

    /// <summary>
    /// Commits the snapshot straight to the session's live connection without verification.
    /// Disposal and cancellation are checked before waiting so a dead call returns early, and again
    /// after acquiring the gate because either may have changed while waiting. The token is not
    /// passed further, so once CommitCore starts the write is not cancelled.
    /// </summary>
    public static async Task<ProjectStoreSaveResult> SaveAsync(
        ProjectStoreSession session,
        ProjectRecordSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(snapshot);
        session.ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();

        await session.SaveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            session.ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();

            // An unsafe session returns without touching the database and reports no actual
            // generation.
            if (session.IsUnsafe)
            {
                return Result(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    session.ExpectedSaveGeneration,
                    snapshot,
                    actualGeneration: null,
                    "The project session is unsafe for ordinary saving.");
            }

            // A snapshot built for a different store is treated as a session-level inconsistency,
            // so the session itself becomes unsafe and later saves are refused too.
            if (snapshot.Identity != session.Identity)
            {
                session.MarkUnsafe();
                return Result(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    session.ExpectedSaveGeneration,
                    snapshot,
                    actualGeneration: null,
                    "The snapshot identity does not match the project store session.");
            }

            var expectedGeneration = session.ExpectedSaveGeneration;
            var result = CommitCore(
                session.Connection,
                session.DatabasePath,
                session.Identity,
                expectedGeneration,
                snapshot);

            // Conflict, StorageFailed and StoreUnavailable leave the session as it is; only
            // success advances the session's expected generation, e.g. from 4 to the 5 that
            // CommitCore wrote.
            if (result.Outcome == ProjectStoreSaveOutcome.UnsafeSession)
            {
                session.MarkUnsafe();
            }
            else if (result.IsSuccess)
            {
                session.RecordCommitted(result.ActualGeneration!.Value, snapshot.PlannedMutationRevision);
            }

            return result;
        }
        finally
        {
            // Released in finally so a throw after acquisition, including the cancellation check
            // inside the try, cannot leave the gate held.
            session.SaveGate.Release();
        }
    }

    /// <summary>
    /// Same guards as SaveAsync, but the write goes through CommitVerified's staging copy, so the
    /// canonical file changes only after the new generation loads without error. The optional
    /// callback receives the staging file path after the staged commit and before the reload, when
    /// the staging connection is already closed.
    /// </summary>
    public static async Task<ProjectStoreVerifiedSaveResult> SaveVerifiedAsync(
        ProjectStoreSession session,
        ProjectRecordSnapshot snapshot,
        string projectRoot,
        CancellationToken cancellationToken = default,
        Action<string>? afterStagedCommitBeforeVerification = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        session.ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();

        await session.SaveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            session.ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();

            if (session.IsUnsafe)
            {
                return Unverified(Result(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    session.ExpectedSaveGeneration,
                    snapshot,
                    actualGeneration: null,
                    "The project session is unsafe for ordinary saving."));
            }

            if (snapshot.Identity != session.Identity)
            {
                session.MarkUnsafe();
                return Unverified(Result(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    session.ExpectedSaveGeneration,
                    snapshot,
                    actualGeneration: null,
                    "The snapshot identity does not match the project store session."));
            }

            return CommitVerified(
                session,
                snapshot,
                projectRoot,
                afterStagedCommitBeforeVerification);
        }
        finally
        {
            session.SaveGate.Release();
        }
    }

    /// <summary>
    /// Stale staging files in the directory are removed first, before the new path is used, so the
    /// file about to be created is never among them. BackupDatabase copies the whole canonical
    /// database into the staging file, and CommitCore applies the same generation check and writes
    /// there, leaving the canonical file untouched until promotion.
    /// </summary>
    private static ProjectStoreVerifiedSaveResult CommitVerified(
        ProjectStoreSession session,
        ProjectRecordSnapshot snapshot,
        string projectRoot,
        Action<string>? afterStagedCommitBeforeVerification)
    {
        var expectedGeneration = session.ExpectedSaveGeneration;
        var databasePath = session.DatabasePath;
        var stagingPath = StagingDatabasePath(databasePath);

        DiscardStaleStagingArtifacts(databasePath);

        SqliteConnection? stagingConnection = null;
        try
        {
            stagingConnection = SqliteConnectionFactory.OpenWritable(stagingPath, createIfMissing: true);
            session.Connection.BackupDatabase(stagingConnection);

            var commit = CommitCore(
                stagingConnection,
                stagingPath,
                session.Identity,
                expectedGeneration,
                snapshot);

            // The staging connection is closed before verification and replacement so neither the
            // loader nor File.Replace meets a file still held open by this writer; clearing the
            // variable leaves the finally block to dispose it only when an exception came earlier.
            stagingConnection.Dispose();
            stagingConnection = null;

            // A failed staged commit marks the session unsafe only for the UnsafeSession outcome;
            // a conflict or storage failure on the copy leaves the canonical file and the session
            // as they were.
            if (!commit.IsSuccess)
            {
                if (commit.Outcome == ProjectStoreSaveOutcome.UnsafeSession)
                {
                    session.MarkUnsafe();
                }

                return Unverified(commit);
            }

            afterStagedCommitBeforeVerification?.Invoke(stagingPath);

            VerifiedAssetFileSet verifiedAssetFiles;
            // The staging file is loaded as a project would be opened, with a throwaway
            // MutationEvents instance and no cancellation, and its asset file set is kept for the
            // result. Any exception here marks the session unsafe even though the canonical file
            // is still unchanged, and the reported actual generation is the staged one.
            try
            {
                using var platform = new MutationEvents();
                verifiedAssetFiles = SqliteProjectLoader.Load(
                    stagingPath,
                    projectRoot,
                    platform,
                    CancellationToken.None).AssetFiles;
            }
            catch (Exception ex)
            {
                session.MarkUnsafe();
                return Unverified(new ProjectStoreSaveResult(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    expectedGeneration,
                    commit.ActualGeneration,
                    snapshot.PlannedMutationRevision,
                    "The staged generation committed but could not be strictly verified (" +
                    ex.GetType().Name + "); see Cause for the full type/stack chain.",
                    ex));
            }

            // Reached only when the staged generation loaded without error.
            var promotion = PromoteStagingToCanonical(session, stagingPath, databasePath);
            switch (promotion.Outcome)
            {
                case PromotionOutcome.Promoted:
                    // Both replaced outcomes record the new generation on the session because the
                    // canonical file now holds it; only this one reports plain success.
                    session.RecordCommitted(
                        commit.ActualGeneration!.Value,
                        snapshot.PlannedMutationRevision);
                    return new ProjectStoreVerifiedSaveResult(commit, verifiedAssetFiles);

                case PromotionOutcome.PromotedReopenFailed:
                    session.RecordCommitted(
                        commit.ActualGeneration!.Value,
                        snapshot.PlannedMutationRevision);
                    return new ProjectStoreVerifiedSaveResult(
                        new ProjectStoreSaveResult(
                            ProjectStoreSaveOutcome.UnsafeSession,
                            expectedGeneration,
                            commit.ActualGeneration,
                            snapshot.PlannedMutationRevision,
                            "The intended generation was durably committed, but the session could not reopen it afterward (" +
                            promotion.Failure!.GetType().Name + "). The project must be reloaded before saving again.",
                            promotion.Failure),
                        verifiedAssetFiles);

                // The canonical file still holds the expected generation, so that value is
                // reported as the actual one and nothing is recorded on the session; the exception
                // type picks StoreUnavailable or StorageFailed as in CommitCore.
                case PromotionOutcome.NotReplacedSessionWritable:
                    return Unverified(new ProjectStoreSaveResult(
                        IsStoreUnavailable(promotion.Failure!)
                            ? ProjectStoreSaveOutcome.StoreUnavailable
                            : ProjectStoreSaveOutcome.StorageFailed,
                        expectedGeneration,
                        expectedGeneration,
                        snapshot.PlannedMutationRevision,
                        "The verified generation could not replace the canonical store file (" +
                        promotion.Failure!.GetType().Name +
                        "); the previously committed generation is unchanged and this session can still write it.",
                        promotion.Failure));

                case PromotionOutcome.NotReplacedSessionLost:
                    return Unverified(new ProjectStoreSaveResult(
                        ProjectStoreSaveOutcome.UnsafeSession,
                        expectedGeneration,
                        expectedGeneration,
                        snapshot.PlannedMutationRevision,
                        "The verified generation could not replace the canonical store file (" +
                        promotion.Failure!.GetType().Name +
                        ") and the session could not reopen the unchanged canonical database afterward. The project must be reloaded before saving again.",
                        promotion.Failure));

                default:
                    throw new InvalidOperationException("Unknown canonical promotion outcome.");
            }
        }
        finally
        {
            // Runs on every path: disposes a staging connection still open after an exception, and
            // attempts deletion of the staging file, which File.Replace has already consumed when
            // promotion succeeded.
            stagingConnection?.Dispose();
            DeleteStagingArtifact(stagingPath);
        }
    }

    /// <summary>
    /// The session's connection is closed first so the canonical file is free for replacement. If
    /// replacement fails, the session tries to regain a writable connection to the unchanged file.
    /// After a successful replacement a new writable connection is opened with createIfMissing
    /// false, since the file must already be there. A failure to open it marks the session unsafe
    /// even though the new generation is on disk.
    /// </summary>
    private static PromotionResult PromoteStagingToCanonical(
        ProjectStoreSession session,
        string stagingDatabasePath,
        string canonicalDatabasePath)
    {
        session.CloseConnectionForPromotion();

        var copyFailure = TryReplaceCanonicalFile(stagingDatabasePath, canonicalDatabasePath);
        if (copyFailure is not null)
        {
            if (session.TryRestoreWritableConnection())
            {
                return new PromotionResult(PromotionOutcome.NotReplacedSessionWritable, copyFailure);
            }

            session.MarkUnsafe();
            return new PromotionResult(PromotionOutcome.NotReplacedSessionLost, copyFailure);
        }

        try
        {
            session.AdoptPromotedConnection(
                SqliteConnectionFactory.OpenWritable(
                    canonicalDatabasePath,
                    createIfMissing: false));
            return new PromotionResult(PromotionOutcome.Promoted, null);
        }
        catch (Exception reopenFailure)
        {
            session.MarkUnsafe();
            return new PromotionResult(PromotionOutcome.PromotedReopenFailed, reopenFailure);
        }
    }

    /// <summary>
    /// Retries only IOException: attempts one and two that throw it sleep and loop, while the third
    /// attempt's IOException fails the filter and falls to the general catch. Any other exception
    /// stops at once. Returns null on success, otherwise the exception that ended the loop, e.g.
    /// three IOExceptions return the third.
    /// </summary>
    private static Exception? TryReplaceCanonicalFile(
        string stagingDatabasePath,
        string canonicalDatabasePath)
    {
        Exception? failure = null;
        for (var attempt = 1; attempt <= CanonicalReplaceAttemptCount; attempt++)
        {
            try
            {
                File.Replace(
                    stagingDatabasePath,
                    canonicalDatabasePath,
                    destinationBackupFileName: null);
                return null;
            }
            catch (IOException) when (attempt < CanonicalReplaceAttemptCount)
            {
                Thread.Sleep(CanonicalReplaceRetryDelay);
            }
            catch (Exception ex)
            {
                failure = ex;
                break;
            }
        }

        return failure;
    }

    /// <summary>
    /// Builds a fresh sibling path in the canonical file's directory. The name ignores the
    /// canonical file name: a canonical path in /p gives /p/.project.elvoro.staging- followed by
    /// the GUID's 32 hex digits in N format. Throws when GetDirectoryName yields null.
    /// </summary>
    private static string StagingDatabasePath(string canonicalDatabasePath)
    {
        var directory = Path.GetDirectoryName(canonicalDatabasePath)
            ?? throw new InvalidOperationException("The canonical database path has no containing root.");
        return Path.Combine(
            directory,
            $".project.elvoro{StagingFileInfix}{Guid.NewGuid():N}");
    }

    private static void DeleteStagingArtifact(string stagingDatabasePath)
    {
        BestEffortPathCleanup.DeleteFile(stagingDatabasePath);
    }

    /// <summary>
    /// A missing directory yields false. When enumeration fails with an I/O or access error the
    /// answer is true, so an unreadable directory counts as possibly holding leftovers.
    /// </summary>
    public static bool HasStaleStagingArtifacts(string canonicalDatabasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalDatabasePath);

        var directory = Path.GetDirectoryName(canonicalDatabasePath);
        if (directory is null || !Directory.Exists(directory))
        {
            return false;
        }

        try
        {
            return Directory.EnumerateFiles(
                    directory,
                    $".project.elvoro{StagingFileInfix}*")
                .Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Best effort: a missing directory returns at once, and an I/O or access error during
    /// enumeration ends the loop silently, leaving any remaining files. Unlike
    /// HasStaleStagingArtifacts it has no argument check.
    /// </summary>
    public static void DiscardStaleStagingArtifacts(string canonicalDatabasePath)
    {
        var directory = Path.GetDirectoryName(canonicalDatabasePath);
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        try
        {
            foreach (var artifact in Directory.EnumerateFiles(
                         directory,
                         $".project.elvoro{StagingFileInfix}*"))
            {
                DeleteStagingArtifact(artifact);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A null VerifiedAssets marks a result whose staged generation never became the canonical
    /// file.
    /// </summary>
    private static ProjectStoreVerifiedSaveResult Unverified(ProjectStoreSaveResult result)
    {
        return new ProjectStoreVerifiedSaveResult(result, VerifiedAssets: null);
    }

    /// <summary>
    /// The generation check and the write share one transaction begun with deferred false, which in
    /// Microsoft.Data.Sqlite issues BEGIN IMMEDIATE and takes the write lock up front, so the
    /// generation cannot change between reading it and committing. A store with no metadata row
    /// counts as generation 0, so a first save expects 0 and writes 1; expected 4 writes 5.
    /// </summary>
    private static ProjectStoreSaveResult CommitCore(
        SqliteConnection connection,
        string databasePath,
        ProjectStoreIdentity identity,
        long expectedGeneration,
        ProjectRecordSnapshot snapshot)
    {
        var intendedGeneration = expectedGeneration + 1;
        SqliteTransaction? transaction = null;
        var commitAttempted = false;

        try
        {
            transaction = connection.BeginTransaction(deferred: false);
            var existingMetadata = ReadExistingMetadata(connection, transaction);
            var actualGeneration = existingMetadata?.SaveGeneration ?? 0L;
            if (actualGeneration != expectedGeneration)
            {
                transaction.Rollback();
                return Result(
                    ProjectStoreSaveOutcome.Conflict,
                    expectedGeneration,
                    snapshot,
                    actualGeneration,
                    failure: null);
            }

            // A stored identity other than the session's is reported as UnsafeSession rather than
            // Conflict, even when the generations match.
            if (existingMetadata is not null && existingMetadata.Identity != identity)
            {
                transaction.Rollback();
                return Result(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    expectedGeneration,
                    snapshot,
                    actualGeneration,
                    "The database identity changed unexpectedly.");
            }

            // Upsert comes before delete; the delete then keeps exactly the keys listed in the
            // snapshot, so the table ends holding the snapshot's record set.
            UpsertRecords(connection, transaction, snapshot.Records);
            DeleteAbsentRecords(connection, transaction, snapshot.Records);
            WriteMetadata(connection, transaction, snapshot, existingMetadata, intendedGeneration);

            // Set just before Commit so that an exception from Commit itself, after which it is
            // unknown whether the commit landed, is told apart from one raised earlier.
            commitAttempted = true;
            transaction.Commit();
            return Result(
                ProjectStoreSaveOutcome.Success,
                expectedGeneration,
                snapshot,
                intendedGeneration,
                failure: null);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
        {
            // Only SQLite, I/O and InvalidOperationException failures become outcomes; others,
            // such as a FormatException from parsing stored metadata, propagate after the finally
            // disposes the transaction. Disposing here, before TryReadGeneration opens its own
            // connection, rolls back the uncommitted transaction first; clearing the variable
            // keeps the finally from repeating it.
            transaction?.Dispose();
            transaction = null;

            // With the commit outcome unknown, no generation is reported and the callers mark the
            // session unsafe.
            if (commitAttempted)
            {
                return Result(
                    ProjectStoreSaveOutcome.UnsafeSession,
                    expectedGeneration,
                    snapshot,
                    actualGeneration: null,
                    "The commit transaction raised " + ex.GetType().Name + " after commit was attempted.",
                    ex);
            }

            // Before the commit nothing was written, so the generation is re-read from disk to
            // show the store's actual state; it is null if that read fails.
            return Result(
                IsStoreUnavailable(ex)
                    ? ProjectStoreSaveOutcome.StoreUnavailable
                    : ProjectStoreSaveOutcome.StorageFailed,
                expectedGeneration,
                snapshot,
                TryReadGeneration(databasePath),
                "The commit transaction raised " + ex.GetType().Name + " before any commit was attempted.",
                ex);
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// One parameterised upsert per record inside the caller's transaction. On a key conflict the
    /// row is rewritten only when Kind, EntityId or PayloadHash differ. IS NOT compares EntityId
    /// with two nulls counting as equal. The payload bytes are not compared, so a changed payload
    /// carrying an unchanged hash stays as stored. A null EntityId is bound as DBNull.
    /// </summary>
    private static void UpsertRecords(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ImmutableArray<ProjectRecord> records)
    {
        foreach (var record in records)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO Records (Area, RecordKey, Kind, EntityId, Payload, PayloadHash)
                VALUES ($area, $recordKey, $kind, $entityId, $payload, $payloadHash)
                ON CONFLICT (Area, RecordKey) DO UPDATE SET
                    Kind = excluded.Kind,
                    EntityId = excluded.EntityId,
                    Payload = excluded.Payload,
                    PayloadHash = excluded.PayloadHash
                WHERE Records.Kind <> excluded.Kind
                   OR Records.EntityId IS NOT excluded.EntityId
                   OR Records.PayloadHash <> excluded.PayloadHash;
                """;

            command.Parameters.AddWithValue("$area", (int)record.Area);
            command.Parameters.AddWithValue("$recordKey", record.RecordKey);
            command.Parameters.AddWithValue("$kind", record.Kind);
            command.Parameters.AddWithValue("$entityId", (object?)record.EntityId ?? DBNull.Value);
            command.Parameters.AddWithValue("$payload", record.Payload.ToArray());
            command.Parameters.AddWithValue("$payloadHash", record.PayloadHash.ToArray());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Lists the snapshot's keys in a connection-scoped TEMP table, then deletes every Records row
    /// whose Area and RecordKey are not listed. CREATE IF NOT EXISTS plus DELETE reuses the table
    /// across saves on one connection while clearing keys left by a previous save. The table's
    /// primary key makes a snapshot that lists one key twice fail with a constraint
    /// SqliteException, which CommitCore reports as StorageFailed. An empty snapshot deletes every
    /// record.
    /// </summary>
    private static void DeleteAbsentRecords(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ImmutableArray<ProjectRecord> records)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                CREATE TEMP TABLE IF NOT EXISTS IntendedRecords (
                    Area INTEGER NOT NULL,
                    RecordKey TEXT NOT NULL,
                    PRIMARY KEY (Area, RecordKey)
                ) WITHOUT ROWID;
                DELETE FROM IntendedRecords;
                """;
            command.ExecuteNonQuery();
        }

        foreach (var record in records)
        {
            using var intendedCommand = connection.CreateCommand();
            intendedCommand.Transaction = transaction;
            intendedCommand.CommandText = "INSERT INTO IntendedRecords (Area, RecordKey) VALUES ($area, $recordKey);";
            intendedCommand.Parameters.AddWithValue("$area", (int)record.Area);
            intendedCommand.Parameters.AddWithValue("$recordKey", record.RecordKey);
            intendedCommand.ExecuteNonQuery();
        }

        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = """
            DELETE FROM Records
            WHERE NOT EXISTS (
                SELECT 1
                FROM IntendedRecords intended
                WHERE intended.Area = Records.Area
                  AND intended.RecordKey = Records.RecordKey
            );
            """;
        deleteCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// The update list leaves out CreatedUtc, so an existing row keeps its creation time, while a
    /// first save inserts now for both CreatedUtc and SavedUtc. Guids use the D format and times
    /// the O round-trip format, the same formats ReadExistingMetadata parses.
    /// </summary>
    private static void WriteMetadata(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ProjectRecordSnapshot snapshot,
        ExistingMetadata? existingMetadata,
        long intendedGeneration)
    {
        var now = DateTimeOffset.UtcNow;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO ProjectMeta (
                Singleton, ProjectId, StoreInstanceId, ProjectFormatVersion, SaveGeneration,
                ContentRootHash, CreatedUtc, SavedUtc)
            VALUES (
                1, $projectId, $storeInstanceId, $projectFormatVersion, $saveGeneration,
                $contentRootHash, $createdUtc, $savedUtc)
            ON CONFLICT (Singleton) DO UPDATE SET
                ProjectId = excluded.ProjectId,
                StoreInstanceId = excluded.StoreInstanceId,
                ProjectFormatVersion = excluded.ProjectFormatVersion,
                SaveGeneration = excluded.SaveGeneration,
                ContentRootHash = excluded.ContentRootHash,
                SavedUtc = excluded.SavedUtc;
            """;
        command.Parameters.AddWithValue("$projectId", snapshot.Identity.ProjectId.Value.ToString("D"));
        command.Parameters.AddWithValue("$storeInstanceId", snapshot.Identity.StoreInstanceId.Value.ToString("D"));
        command.Parameters.AddWithValue("$projectFormatVersion", snapshot.ProjectFormatVersion);
        command.Parameters.AddWithValue("$saveGeneration", intendedGeneration);
        command.Parameters.AddWithValue("$contentRootHash", snapshot.ContentRootHash.ToArray());
        command.Parameters.AddWithValue("$createdUtc", (existingMetadata?.CreatedUtc ?? now).ToString("O"));
        command.Parameters.AddWithValue("$savedUtc", now.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs inside the write transaction; no row returns null, which CommitCore treats as
    /// generation 0 with no stored identity. A second row throws InvalidOperationException, which
    /// CommitCore reports as a failure before commit.
    /// </summary>
    private static ExistingMetadata? ReadExistingMetadata(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT ProjectId, StoreInstanceId, SaveGeneration, CreatedUtc
            FROM ProjectMeta
            WHERE Singleton = 1;
            """;

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var metadata = new ExistingMetadata(
            new ProjectStoreIdentity(
                new Elvoro.Core.Ids.ProjectId(Guid.ParseExact(reader.GetString(0), "D")),
                new StoreInstanceId(Guid.ParseExact(reader.GetString(1), "D"))),
            reader.GetInt64(2),
            DateTimeOffset.ParseExact(reader.GetString(3), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));

        if (reader.Read())
        {
            throw new InvalidOperationException("Project metadata contains duplicate rows.");
        }

        return metadata;
    }

    /// <summary>
    /// Reads the committed generation through a separate read-only connection after a failed
    /// write; null when the file or its metadata cannot be read, so the caller reports the
    /// generation as unknown rather than guessing.
    /// </summary>
    private static long? TryReadGeneration(string databasePath)
    {
        try
        {
            using var connection = SqliteConnectionFactory.OpenReadOnly(databasePath);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT SaveGeneration FROM ProjectMeta WHERE Singleton = 1;";
            // No row gives 0, matching CommitCore's reading of a missing metadata row; a scalar of
            // another type is converted with the invariant culture.
            return command.ExecuteScalar() switch
            {
                long generation => generation,
                null or DBNull => 0L,
                var other => Convert.ToInt64(other, CultureInfo.InvariantCulture),
            };
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or SqliteStoreValidationException)
        {
            return null;
        }
    }

    /// <summary>
    /// IOException or one of the four listed primary SQLite codes means StoreUnavailable; anything
    /// else, such as a constraint violation, becomes StorageFailed.
    /// </summary>
    private static bool IsStoreUnavailable(Exception exception) =>
        exception is IOException ||
        (exception is SqliteException sqlite &&
         sqlite.SqliteErrorCode is SqliteReadOnlyError or SqliteInputOutputError or SqliteFullError or SqliteCannotOpenError);

    /// <summary>
    /// Every result built here carries the snapshot's planned mutation revision alongside the
    /// expected and actual generations.
    /// </summary>
    private static ProjectStoreSaveResult Result(
        ProjectStoreSaveOutcome outcome,
        long expectedGeneration,
        ProjectRecordSnapshot snapshot,
        long? actualGeneration,
        string? failure,
        Exception? cause = null) =>
        new(outcome, expectedGeneration, actualGeneration, snapshot.PlannedMutationRevision, failure, cause);
}
