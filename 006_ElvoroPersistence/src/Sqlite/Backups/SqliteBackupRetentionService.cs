using System.Collections.Immutable;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.Persistence.Sqlite.Backups;

/// <summary>
/// Removes backups the catalog has judged outside retention. Each folder is first renamed out of
/// its canonical name, so a half-deleted backup can never be listed as published, then deleted.
/// </summary>
internal sealed class SqliteBackupRetentionService
{
    private const string RetiringSuffix = ".retiring";

    private readonly Action<SqliteBackupCandidate>? _beforeRetirement;

    internal SqliteBackupRetentionService(Action<SqliteBackupCandidate>? beforeRetirement)
    {
        _beforeRetirement = beforeRetirement;
    }

    internal Task ExecuteAsync(ImmutableArray<SqliteBackupCandidate> eligible, CancellationToken cancellationToken)
    {
        foreach (var candidate in eligible)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(candidate.Root))
                continue;
            _beforeRetirement?.Invoke(candidate);
            string retiring = candidate.Root + RetiringSuffix;
            Directory.Move(candidate.Root, retiring);
            BestEffortPathCleanup.DeleteDirectoryTree(retiring);
        }
        return Task.CompletedTask;
    }
}
