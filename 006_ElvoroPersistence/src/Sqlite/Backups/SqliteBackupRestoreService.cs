/*
 * Turns a backup into a new, independent project folder without ever writing to the backup.
 * RestoreAsCopyAsync re-verifies the backup through the catalog and then works only from the
 * manifest that verification returns. Each listed file goes through CopyVerifiedAsync into a
 * staging folder, AssignStoreIdentity rewrites the metadata row there, and a strict read confirms
 * the change. Only then is the staging folder renamed to the destination. A finally block deletes
 * the staging folder whenever that rename has not happened, including on an exception or a
 * cancellation.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Sqlite.Backups;

/// <summary>
/// A backup restored into a new project folder.
/// </summary>
public sealed record SqliteRestoredProject(string ProjectRoot, ProjectStoreIdentity Identity);

/// <summary>
/// Restores a verified backup as a new project folder. The backup is verified again first; its
/// files are copied and re-hashed into a temporary sibling of the destination, the copy gets a
/// store identity of its own (it is a new physical store of the same project), and only a copy
/// that reads back strictly is moved into place. The backup itself is never touched.
/// </summary>
public sealed class SqliteBackupRestoreService
{
    private readonly SqliteBackupCatalog _catalog;

    public SqliteBackupRestoreService(SqliteBackupCatalog catalog)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public async Task<SqliteRestoredProject> RestoreAsCopyAsync(
        SqliteBackupCandidate backup,
        string destinationRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRoot);
        // Trimming the trailing separator makes GetFileName and GetDirectoryName see the folder
        // itself. For example, "C:\Projects\Copy\" becomes "C:\Projects\Copy", so the name is
        // "Copy" and the parent is "C:\Projects".
        string destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));
        // The destination is accepted only when nothing exists at that path or when it is an empty
        // directory; a file at the path, or any entry inside the directory, is refused.
        if (File.Exists(destination)
            || (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any()))
            throw new IOException("The restore destination already exists and is not empty.");

        // Verification runs against backup.Root rather than the caller's candidate, and every
        // later step uses the manifest just read from disk.
        var verification = await _catalog.VerifyPublishedAsync(backup.Root, cancellationToken).ConfigureAwait(false);
        var verified = verification.Candidate
            ?? throw new PersistenceException($"The backup failed verification ({verification.Failure ?? "unknown"}).", "restore SQLite backup");

        // GetDirectoryName returns null for a root path such as "C:\", which has no parent to
        // stage beside.
        string parent = Path.GetDirectoryName(destination)
            ?? throw new IOException("The restore destination has no parent folder.");
        Directory.CreateDirectory(parent);
        // The staging folder sits in the same parent as the destination, so the final
        // Directory.Move is a rename on one volume; Directory.Move fails across volumes. A name
        // looks like ".Copy.restoring-" followed by 32 hex digits, so concurrent restores do not
        // collide.
        string staging = Path.Combine(parent, "." + Path.GetFileName(destination) + ".restoring-" + Guid.NewGuid().ToString("N"));
        // This is set only after the move succeeds, so the finally block never deletes what has
        // become the destination.
        bool moved = false;
        try
        {
            // Verification already proved the folder holds exactly these files, so copying the
            // list reproduces the whole payload.
            foreach (var file in verified.Manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string source = Path.Combine(verified.Root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                string target = Path.Combine(staging, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                // Relative paths may contain '/' subfolders. The first call also creates the
                // staging folder itself.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await CopyVerifiedAsync(source, target, file, cancellationToken).ConfigureAwait(false);
            }
            // The assets folder is created even when the manifest lists nothing under it.
            Directory.CreateDirectory(Path.Combine(staging, SqliteStoreConstants.AssetsDirectoryName));

            // The project id is kept and only the store instance id is new, so the copy stays the
            // same project but is a separate store.
            var identity = new ProjectStoreIdentity(verified.Manifest.Identity.ProjectId, StoreInstanceId.New());
            string databasePath = Path.Combine(staging, SqliteStoreConstants.DatabaseFileName);
            // This rewrite does not invalidate the stored content root hash, because the reader
            // recomputes that hash only from the format version and the records, not from the
            // identity or the timestamps.
            AssignStoreIdentity(databasePath, identity);
            var read = StrictProjectRecordReader.Read(databasePath);
            if (read.Metadata.Identity != identity)
                throw new PersistenceException("The restored copy did not take its new store identity.", "restore SQLite backup");

            // The destination was checked empty at the start. The non-recursive Directory.Delete
            // throws if anything has appeared in it since, which aborts the restore and cleans up
            // the staging folder.
            if (Directory.Exists(destination))
                Directory.Delete(destination);
            Directory.Move(staging, destination);
            moved = true;
            return new SqliteRestoredProject(destination, identity);
        }
        finally
        {
            if (!moved)
                BestEffortPathCleanup.DeleteDirectoryTree(staging);
        }
    }

    /// <summary>
    /// Copies one file and then reads the written copy back, checking its length and SHA-256
    /// against the manifest entry. A mismatch throws, and the caller's finally block then removes
    /// the staging folder.
    /// </summary>
    private static async Task CopyVerifiedAsync(string source, string target, SqliteBackupFileFact fact, CancellationToken cancellationToken)
    {
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            // The data is forced to disk before the output stream closes, so the hash below reads
            // what was persisted.
            output.Flush(flushToDisk: true);
        }

        // The file is reopened only after the writer is disposed, so the whole copy is hashed from
        // the start.
        await using var check = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
        string hash = Convert.ToHexString(await SHA256.HashDataAsync(check, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
        if (check.Length != fact.Length || !string.Equals(hash, fact.Sha256, StringComparison.Ordinal))
            throw new PersistenceException($"The restored copy of {fact.RelativePath} differs from the backup.", "restore SQLite backup");
    }

    private static void AssignStoreIdentity(string databasePath, ProjectStoreIdentity identity)
    {
        using var connection = SqliteConnectionFactory.OpenWritable(databasePath, createIfMissing: false);
        // A non-deferred transaction takes the write lock at once, so the update and the commit
        // are not interleaved with another writer.
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE ProjectMeta SET StoreInstanceId = $storeInstanceId, SavedUtc = $savedUtc WHERE Singleton = 1;";
        command.Parameters.AddWithValue("$storeInstanceId", identity.StoreInstanceId.Value.ToString("D"));
        // SavedUtc is written in round-trip "O" form, the only form the strict reader's
        // ParseTimestamp accepts.
        command.Parameters.AddWithValue("$savedUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // An update affecting zero rows throws before Commit, and disposing the uncommitted
        // transaction rolls it back.
        if (command.ExecuteNonQuery() != 1)
            throw new SqliteStoreValidationException("The restored database has no metadata row.");
        transaction.Commit();
    }
}
