/*
 * Declares one asynchronous verification of a backup, given its artifact root and manifest,
 * cancellable by token.
 */
using System.Security.Cryptography;

namespace Elvoro.Persistence.Sqlite.Backups;

public interface ISqliteBackupSemanticVerifier
{
    ValueTask<SqliteBackupSemanticVerificationResult> VerifyAsync(
        string artifactRoot,
        SqliteBackupManifest manifest,
        CancellationToken cancellationToken);
}
