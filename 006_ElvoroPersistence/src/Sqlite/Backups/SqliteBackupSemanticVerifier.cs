/*
 * Judges whether a backup's database is usable as a project, on top of the catalog's file-level
 * checks. The steps run cheapest-to-richest: SQLite's integrity check, then a strict record read
 * compared field by field with the manifest, then a full load through the project loader. The work
 * is synchronous, and the result is wrapped in a completed ValueTask. Validation and I/O failures
 * become rejections with a reason; any other exception propagates to the caller.
 */
using Elvoro.AppDomain.Settings;

namespace Elvoro.Persistence.Sqlite.Backups;

/// <summary>
/// Accepts a backup only when its database passes SQLite's full integrity check, reads strictly
/// as the store its manifest names (identity, format, generation and content root), and
/// reconstructs as a live project through the same strict loader a project open uses.
/// </summary>
public sealed class SqliteBackupSemanticVerifier : ISqliteBackupSemanticVerifier
{
    public ValueTask<SqliteBackupSemanticVerificationResult> VerifyAsync(
        string artifactRoot,
        SqliteBackupManifest manifest,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactRoot);
        ArgumentNullException.ThrowIfNull(manifest);
        cancellationToken.ThrowIfCancellationRequested();
        string databasePath = Path.Combine(artifactRoot, SqliteStoreConstants.DatabaseFileName);
        try
        {
            SqliteFullIntegrityVerifier.Verify(databasePath);
            var read = StrictProjectRecordReader.Read(databasePath);
            // The stored hash is bytes, while the manifest holds a lowercase hex string, so the
            // bytes are formatted the same way before the ordinal compare.
            if (read.Metadata.Identity != manifest.Identity
                || read.Metadata.ProjectFormatVersion != manifest.ProjectFormatVersion
                || read.Metadata.SaveGeneration != manifest.SaveGeneration
                || !string.Equals(
                    Convert.ToHexString(read.Metadata.ContentRootHash.AsSpan()).ToLowerInvariant(),
                    manifest.ContentRootHash,
                    StringComparison.Ordinal))
            {
                return ValueTask.FromResult(SqliteBackupSemanticVerificationResult.Rejected("database does not match its manifest"));
            }

            // The load result is discarded: the load succeeding without an exception is the
            // evidence. The event sink exists only for the load and is disposed afterwards.
            using var mutationEvents = new MutationEvents();
            SqliteProjectLoader.Load(databasePath, artifactRoot, mutationEvents, cancellationToken);
            return ValueTask.FromResult(SqliteBackupSemanticVerificationResult.Verified);
        }
        catch (SqliteStoreValidationException exception)
        {
            return ValueTask.FromResult(SqliteBackupSemanticVerificationResult.Rejected(
                "database failed strict validation: " + exception.Message));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ValueTask.FromResult(SqliteBackupSemanticVerificationResult.Rejected(
                "database could not be read (" + exception.GetType().Name + ")"));
        }
    }
}
