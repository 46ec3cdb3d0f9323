using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Sqlite.Backups;

/// <summary>
/// Identity of one backup; a fresh random value per backup, never derived from content.
/// </summary>
public readonly record struct BackupId(Guid Value)
{
    public static BackupId New() => new(Guid.NewGuid());
}

/// <summary>
/// One published (or, during creation, temporary) backup: its folder and its validated manifest.
/// </summary>
public sealed record SqliteBackupCandidate(string Root, SqliteBackupManifest Manifest)
{
    public string DatabasePath => Path.Combine(Root, SqliteStoreConstants.DatabaseFileName);
}

/// <summary>
/// The result of checking one backup folder: a candidate when every check passed, otherwise a
/// short failure reason.
/// </summary>
public sealed record SqliteBackupVerificationResult(SqliteBackupCandidate? Candidate, string? Failure)
{
    internal static SqliteBackupVerificationResult Verified(SqliteBackupCandidate candidate) => new(candidate, null);
    internal static SqliteBackupVerificationResult Rejected(string failure) => new(null, failure);
}

/// <summary>
/// Whether a backup's database reconstructs as the project its manifest describes.
/// </summary>
public sealed record SqliteBackupSemanticVerificationResult(bool IsVerified, string? Failure)
{
    public static SqliteBackupSemanticVerificationResult Verified { get; } = new(true, null);
    public static SqliteBackupSemanticVerificationResult Rejected(string failure) => new(false, failure);
}

/// <summary>
/// A scan of one backup history, newest first: the backups that passed every check and how many
/// folders were passed over as damaged or unreadable.
/// </summary>
public sealed record SqliteBackupHealthScan(ImmutableArray<SqliteBackupCandidate> Healthy, int RejectedCount);

/// <summary>
/// A fingerprint of the project folder a backup was taken from, so a damaged project can find its
/// own backups by location alone. Paths are compared without case, as the backup service does.
/// </summary>
public static class SqliteBackupSourceFingerprint
{
    public static string ComputeFromCanonicalRoot(string canonicalRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalRoot);
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(canonicalRoot)).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }
}

/// <summary>
/// Lists and verifies the backups kept under one backup root. A backup counts only when its
/// manifest parses, its folder carries the manifest's canonical name, its files are exactly the
/// manifest's files with matching lengths and hashes, and the semantic verifier accepts it.
/// </summary>
public sealed class SqliteBackupCatalog
{
    /// <summary>
    /// How many backups each history keeps once a new one is published.
    /// </summary>
    public const int RetainedBackupCount = 20;

    private readonly ISqliteBackupSemanticVerifier _semanticVerifier;

    public SqliteBackupCatalog(SqliteBackupLayout layout, ISqliteBackupSemanticVerifier semanticVerifier)
    {
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _semanticVerifier = semanticVerifier ?? throw new ArgumentNullException(nameof(semanticVerifier));
    }

    public SqliteBackupLayout Layout { get; }

    /// <summary>
    /// Verifies a freshly written temporary backup against the manifest it was written with.
    /// </summary>
    internal Task<SqliteBackupVerificationResult> VerifyTemporaryAsync(
        string temporaryRoot,
        SqliteBackupManifest manifest,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryRoot);
        ArgumentNullException.ThrowIfNull(manifest);
        if (!string.Equals(Path.GetFullPath(temporaryRoot), Path.GetFullPath(Layout.TemporaryRoot(manifest)), StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(SqliteBackupVerificationResult.Rejected("temporary root is not the manifest's"));
        return VerifyFolderAsync(temporaryRoot, manifest, cancellationToken);
    }

    /// <summary>
    /// Re-verifies a published backup, reading its manifest afresh from disk.
    /// </summary>
    public async Task<SqliteBackupVerificationResult> VerifyPublishedAsync(string root, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        SqliteBackupManifest? manifest = TryReadManifest(root, out string? failure);
        if (manifest is null)
            return SqliteBackupVerificationResult.Rejected(failure!);
        if (!SqliteBackupLayout.HasCanonicalPublishedName(root, manifest)
            || !Layout.IsContainedInHistory(root, manifest.Identity))
            return SqliteBackupVerificationResult.Rejected("backup folder is not at its canonical place");
        return await VerifyFolderAsync(root, manifest, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Verifies the backups of one project store, newest first, stopping once
    /// <paramref name="maximumCandidates"/> healthy ones are found.
    /// </summary>
    public async Task<SqliteBackupHealthScan> EnumerateSemanticallyVerifiedAsync(
        ProjectStoreIdentity identity,
        int maximumCandidates,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCandidates, 1);
        var healthy = ImmutableArray.CreateBuilder<SqliteBackupCandidate>();
        int rejected = 0;
        foreach (string root in PublishedFolders(Layout.HistoryRoot(identity)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await VerifyPublishedAsync(root, cancellationToken).ConfigureAwait(false);
            if (result.Candidate is null || result.Candidate.Manifest.Identity != identity)
            {
                rejected++;
                continue;
            }
            healthy.Add(result.Candidate);
            if (healthy.Count == maximumCandidates)
                break;
        }
        return new SqliteBackupHealthScan(healthy.ToImmutable(), rejected);
    }

    /// <summary>
    /// The newest healthy backup taken from the project folder at <paramref name="sourceRoot"/>,
    /// across every history under the backup root; null when there is none. This is how a project
    /// whose own database no longer opens finds a copy to restore.
    /// </summary>
    public async Task<SqliteBackupCandidate?> FindNewestVerifiedForSourceAsync(
        string sourceRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRoot);
        string fingerprint = SqliteBackupSourceFingerprint.ComputeFromCanonicalRoot(sourceRoot);
        if (!Directory.Exists(Layout.BackupRoot))
            return null;

        var matching = new List<(string Root, SqliteBackupManifest Manifest)>();
        foreach (string projectFolder in Directory.EnumerateDirectories(Layout.BackupRoot))
        foreach (string storeFolder in Directory.EnumerateDirectories(projectFolder))
        foreach (string root in PublishedFolders(storeFolder))
        {
            var manifest = TryReadManifest(root, out _);
            if (manifest is not null && string.Equals(manifest.SourceFingerprint, fingerprint, StringComparison.Ordinal))
                matching.Add((root, manifest));
        }

        foreach (var (root, _) in matching
                     .OrderByDescending(static item => item.Manifest.CreatedUtc)
                     .ThenByDescending(static item => item.Manifest.SaveGeneration))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await VerifyPublishedAsync(root, cancellationToken).ConfigureAwait(false);
            if (result.Candidate is not null)
                return result.Candidate;
        }
        return null;
    }

    /// <summary>
    /// The backups of the published backup's history that fall outside retention: everything
    /// older than the newest <see cref="RetainedBackupCount"/>. The published backup itself is
    /// never offered, nor is a folder whose manifest cannot be read.
    /// </summary>
    internal Task<ImmutableArray<SqliteBackupCandidate>> GetRetirementCandidatesAfterPublishAsync(
        SqliteBackupCandidate published,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(published);
        cancellationToken.ThrowIfCancellationRequested();
        var candidates = PublishedFolders(Layout.HistoryRoot(published.Manifest.Identity))
            .Select(root => (Root: root, Manifest: TryReadManifest(root, out _)))
            .Where(item => item.Manifest is not null
                && SqliteBackupLayout.HasCanonicalPublishedName(item.Root, item.Manifest)
                && item.Manifest.Identity == published.Manifest.Identity)
            .Select(item => new SqliteBackupCandidate(item.Root, item.Manifest!))
            .ToList();
        return Task.FromResult(candidates
            .Skip(RetainedBackupCount)
            .Where(candidate => !string.Equals(
                Path.GetFullPath(candidate.Root), Path.GetFullPath(published.Root), StringComparison.OrdinalIgnoreCase))
            .ToImmutableArray());
    }

    /// <summary>
    /// Published backup folders of one history, newest first: the canonical names sort by time
    /// then generation, so a descending ordinal sort is newest first. Temporary folders are skipped.
    /// </summary>
    private static IEnumerable<string> PublishedFolders(string historyRoot)
    {
        if (!Directory.Exists(historyRoot))
            return [];
        return Directory.EnumerateDirectories(historyRoot)
            .Where(static path => !Path.GetFileName(path).Contains('.'))
            .OrderByDescending(static path => Path.GetFileName(path), StringComparer.Ordinal)
            .ToArray();
    }

    private static SqliteBackupManifest? TryReadManifest(string root, out string? failure)
    {
        string path = Path.Combine(root, SqliteBackupLayout.ManifestFileName);
        try
        {
            failure = null;
            return SqliteBackupManifestCodec.Deserialize(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PersistenceException)
        {
            failure = "backup manifest is missing or invalid";
            return null;
        }
    }

    private async Task<SqliteBackupVerificationResult> VerifyFolderAsync(
        string root,
        SqliteBackupManifest manifest,
        CancellationToken cancellationToken)
    {
        try
        {
            // The folder must hold exactly the manifest file and the listed payload.
            string fullRoot = Path.GetFullPath(root);
            var present = Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(fullRoot, file).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(static relative => relative != SqliteBackupLayout.ManifestFileName)
                .ToHashSet(StringComparer.Ordinal);
            if (!present.SetEquals(manifest.Files.Select(static file => file.RelativePath)))
                return SqliteBackupVerificationResult.Rejected("backup files do not match the manifest");

            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = Path.Combine(fullRoot, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length != file.Length)
                    return SqliteBackupVerificationResult.Rejected($"length of {file.RelativePath} differs");
                string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
                if (!string.Equals(hash, file.Sha256, StringComparison.Ordinal))
                    return SqliteBackupVerificationResult.Rejected($"hash of {file.RelativePath} differs");
            }

            var semantic = await _semanticVerifier.VerifyAsync(fullRoot, manifest, cancellationToken).ConfigureAwait(false);
            return semantic.IsVerified
                ? SqliteBackupVerificationResult.Verified(new SqliteBackupCandidate(fullRoot, manifest))
                : SqliteBackupVerificationResult.Rejected(semantic.Failure ?? "semantic verification failed");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SqliteBackupVerificationResult.Rejected("backup files could not be read (" + exception.GetType().Name + ")");
        }
    }
}
