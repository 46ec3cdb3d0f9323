/*
 * Keeps asset files in the project's assets directory under canonical names of the form lowercase
 * GUID plus a short lowercase alphanumeric extension, and tracks which of them are still awaiting
 * a commit decision. StageAndPublishAsync writes a source stream to a hidden temporary file while
 * hashing it, then moves it to the canonical name or reuses an existing file with identical bytes.
 * It records a publication id that ConfirmPublication or AbandonPublication later resolves.
 * Verification, capture, cross-store copy, backup copy and orphan cleanup all hash files on disk
 * and compare them with AssetFileReference length and SHA-256 values. Every method that touches
 * the directory holds _operationGate; CopyVerifiedToAsync and CleanupOrphans also take the
 * session's SaveGate, always before this gate. Session-bound copies and cleanup first check that
 * the VerifiedAssetFileSet still matches the committed record read from the session's connection.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Assets;

/// <summary>
/// Stages, verifies, copies, reuses, and reconciles canonical managed asset files.
/// Content lifetime remains owned by the database-undo coordinator.
/// </summary>
public sealed class AssetFileStore
{
    /// <summary>
    /// Used as both the rented buffer size and the FileStream buffer size. Every read is sliced to
    /// this length because ArrayPool may return a larger array.
    /// </summary>
    private const int CopyBufferSize = 80 * 1024;
    /// <summary>
    /// Counts the leading dot, so NormalizeExtension allows 1 to 15 characters after it.
    /// IsCanonicalAssetFileName applies the same limit as MaximumExtensionLength - 1.
    /// </summary>
    private const int MaximumExtensionLength = 16;
    private const string TemporarySuffix = ".tmp";
    /// <summary>
    /// One permit serializes all directory work on this instance. SemaphoreSlim is not reentrant,
    /// so the private helpers never take it; their public callers already hold it.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly string _assetsDirectory;
    /// <summary>
    /// Invoked with the path right after a file handle is opened and before any bytes are read. It
    /// is null when the public constructor is used.
    /// </summary>
    private readonly Action<string>? _afterExactFileOpen;
    private readonly StringComparison _pathComparison;
    /// <summary>
    /// Keyed by the forward-slash relative path that StageAndPublishAsync builds. It uses the same
    /// OS-dependent comparer as the other path checks.
    /// </summary>
    private readonly Dictionary<string, PendingPathState> _pendingByPath;
    private readonly string _projectRoot;

    public AssetFileStore(string projectRoot) : this(projectRoot, null)
    {
    }

    internal AssetFileStore(string projectRoot, Action<string>? afterExactFileOpen)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // Trimming the trailing separator lets later comparisons against Path.GetDirectoryName
        // results match. For example, "/proj/" becomes "/proj".
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        if (!Directory.Exists(fullRoot)) throw new DirectoryNotFoundException($"Project root '{fullRoot}' does not exist.");
        _projectRoot = fullRoot;
        _assetsDirectory = Path.Combine(_projectRoot, AssetFileReference.RelativeDirectory);
        // Paths are compared case-insensitively on Windows and exactly elsewhere. GetPathComparer
        // makes the same choice for collections.
        _pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        _pendingByPath = new Dictionary<string, PendingPathState>(GetPathComparer());
        _afterExactFileOpen = afterExactFileOpen;
    }

    public string AssetsDirectory => _assetsDirectory;

    public async Task<PendingAssetPublication> StageAndPublishAsync(
        Stream source,
        AssetId assetId,
        string originalFileName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!source.CanRead) throw new ArgumentException("Asset source stream must be readable.", nameof(source));
        if (assetId == AssetId.None) throw new ArgumentException("Asset identity must not be empty.", nameof(assetId));

        // The gate is taken before any disk work, so cancellation while waiting throws without
        // creating anything.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The extension is validated before the directory is created, so a bad file name fails
            // without touching the disk.
            var extension = NormalizeExtension(originalFileName);
            EnsureAssetsDirectory();
            // Always uses '/' regardless of OS; ResolveReferencePath converts it. For example, id
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 and "Photo.PNG" give RelativeDirectory +
            // "/3f2504e0-4f89-11d3-9a0c-0305e82c3301.png".
            var relativePath = AssetFileReference.RelativeDirectory + "/" + assetId.Value.ToString("D") + extension;
            var destinationPath = ResolveReferencePath(relativePath, assetId);
            // The leading dot makes IsCanonicalAssetFileName reject this name, so orphan cleanup
            // never matches it. The random GUID keeps two stagings of the same asset from
            // colliding.
            var temporaryPath = Path.Combine(
                _assetsDirectory,
                "." + assetId.Value.ToString("D") + "." + Guid.NewGuid().ToString("N") + TemporarySuffix);

            try
            {
                // The length and hash come from the bytes actually written, so the reference
                // describes the staged file rather than a second read of the source.
                var (byteLength, hash) = await WriteTemporaryFileAsync(source, temporaryPath, cancellationToken)
                    .ConfigureAwait(false);
                var reference = new AssetFileReference(assetId, relativePath, byteLength, hash);
                // This is the last cancellation point; once the move has happened, the publication
                // is always registered and returned.
                cancellationToken.ThrowIfCancellationRequested();
                // Returns true only when this call moved a new file into place. It returns false
                // when an identical existing file is reused.
                var publishedNewFile = PublishOrVerifyIdentical(temporaryPath, destinationPath, reference);
                var publicationId = Guid.NewGuid();
                // Every staging of the same path shares one state entry. Each gets its own id, so
                // each confirm or abandon resolves exactly one staging.
                if (!_pendingByPath.TryGetValue(relativePath, out var pending))
                    _pendingByPath.Add(relativePath, pending = new PendingPathState());
                pending.PublicationIds.Add(publicationId);
                return new PendingAssetPublication(this, reference, publishedNewFile, publicationId);
            }
            finally
            {
                // After a successful move nothing is left at the temporary path. On reuse or
                // failure, this removes the staged copy.
                TryDeleteFile(temporaryPath);
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public bool Verify(AssetFileReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // The path is validated before the gate is taken, so a malformed reference throws
        // ArgumentException instead of returning false.
        ResolveReferencePath(reference.RelativePath, reference.AssetId);
        _operationGate.Wait();
        try
        {
            // A missing directory is reported as unverified rather than as an exception.
            if (!Directory.Exists(_assetsDirectory)) return false;
            return VerifyReference(reference);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task<PendingAssetPublication> CopyVerifiedToAsync(
        ProjectStoreSession session,
        VerifiedAssetFileSet committedSet,
        AssetFileReference reference,
        AssetFileStore destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(committedSet);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(destination);

        // This uses the OS path comparison, so on Windows two roots differing only in letter case
        // are rejected as the same.
        if (string.Equals(_projectRoot, destination._projectRoot, _pathComparison))
        {
            throw new InvalidOperationException("Verified asset copies require distinct physical project roots.");
        }

        session.ThrowIfDisposed();
        // Held until the finally block, across the destination's staging, so no other SaveGate
        // holder on this session runs during the copy.
        await session.SaveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        FileStream? source = null;
        try
        {
            // Re-bind to the session's current generation inside the session gate and
            // before opening the source handle. A newer commit fails without copying.
            session.ThrowIfDisposed();
            var current = StrictProjectRecordReader.Read(session.Connection);
            RequireCurrentCapability(committedSet, current);
            // The reference must equal one member of the set exactly by id, path, length and hash.
            // A reference with a matching id but a different hash is refused.
            if (!string.Equals(committedSet.ProjectRoot, _projectRoot, _pathComparison)
                || !committedSet.References.Any(candidate =>
                    candidate.AssetId == reference.AssetId
                    && string.Equals(candidate.RelativePath, reference.RelativePath, StringComparison.Ordinal)
                    && candidate.ByteLength == reference.ByteLength
                    && candidate.ContentHash.AsSpan().SequenceEqual(reference.ContentHash.AsSpan())))
            {
                throw new InvalidOperationException("Asset copy requires a reference from the session's current verified capability.");
            }

            // This store's gate is held only while opening the source handle. It is released
            // before the destination's StageAndPublishAsync takes the destination gate, so the two
            // stores' gates are never held together.
            await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var sourcePath = ResolveReferencePath(reference.RelativePath, reference.AssetId);
                // The open handle is kept for the whole copy. The destination hashes what it reads
                // from it, so the returned reference describes the bytes actually copied.
                source = OpenRead(sourcePath);
                _afterExactFileOpen?.Invoke(sourcePath);
            }
            finally
            {
                _operationGate.Release();
            }

            var exactSource = source ?? throw new InvalidOperationException("The source asset handle was not opened.");
            // Passing the canonical file name keeps the same extension in the destination.
            // NormalizeExtension accepts it unchanged because it is already lowercase.
            return await destination.StageAndPublishAsync(
                exactSource,
                reference.AssetId,
                Path.GetFileName(reference.RelativePath),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The source handle is closed before SaveGate is released.
            source?.Dispose();
            session.SaveGate.Release();
        }
    }

    internal async Task<ImmutableArray<BackupAssetFileFact>> CopyVerifiedSetToBackupAssetsAsync(
        ProjectStoreSession session,
        VerifiedAssetFileSet committedSet,
        string destinationAssetsDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(committedSet);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationAssetsDirectory);
        session.ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();

        var destinationPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationAssetsDirectory));
        // The last path segment must equal RelativeDirectory exactly, so a backup always lands in
        // a directory named like the live one.
        if (!string.Equals(
                Path.GetFileName(destinationPath),
                AssetFileReference.RelativeDirectory,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Backup asset destination must be the canonical assets directory.",
                nameof(destinationAssetsDirectory));
        }

        // Path.GetDirectoryName returns null for a filesystem root, which cannot hold the sibling
        // backup contents.
        if (Path.GetDirectoryName(destinationPath) is null)
        {
            throw new ArgumentException(
                "Backup asset destination must have a parent directory.",
                nameof(destinationAssetsDirectory));
        }

        // Besides the capability check, the stored identity and generation must still equal what
        // the session expects.
        var current = StrictProjectRecordReader.Read(session.Connection);
        if (current.Metadata.Identity != session.Identity
            || current.Metadata.SaveGeneration != session.ExpectedSaveGeneration)
        {
            throw new InvalidOperationException("Project store identity or generation changed before backup asset copy.");
        }

        RequireCurrentCapability(committedSet, current);
        if (!string.Equals(committedSet.ProjectRoot, _projectRoot, _pathComparison))
            throw new InvalidOperationException("Verified asset set belongs to a different project root.");
        // The session's database must live directly in this store's project root.
        var sessionRoot = Path.GetDirectoryName(session.DatabasePath);
        if (!string.Equals(sessionRoot, _projectRoot, _pathComparison))
            throw new InvalidOperationException("Project store session belongs to a different project root.");

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Set only after this call creates the directory. A failure before that point, such as the
        // destination already existing, never deletes someone else's directory.
        var destinationCreated = false;
        try
        {
            session.ThrowIfDisposed();
            // An empty set with no assets directory still produces an empty backup directory.
            if (committedSet.References.Length > 0 && !Directory.Exists(_assetsDirectory))
                throw new InvalidOperationException("The committed asset directory is unavailable.");
            if (Directory.Exists(destinationPath) || File.Exists(destinationPath))
                throw new IOException("Backup asset destination must not already exist.");

            Directory.CreateDirectory(destinationPath);
            destinationCreated = true;
            // Capacity equals the reference count; MoveToImmutable needs Count == Capacity. Each
            // iteration adds one fact or throws.
            var copied = ImmutableArray.CreateBuilder<BackupAssetFileFact>(committedSet.References.Length);
            foreach (var reference in committedSet.References)
            {
                cancellationToken.ThrowIfCancellationRequested();
                copied.Add(await CopyExactAssetToBackupAsync(reference, destinationPath, cancellationToken).ConfigureAwait(false));
            }

            return copied.MoveToImmutable();
        }
        catch
        {
            // Any failure, including cancellation mid-copy, removes the partially filled backup
            // directory.
            if (destinationCreated) TryDeleteDirectory(destinationPath);
            throw;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public AssetFileReference CaptureReference(AssetId assetId, string relativePath)
        => CaptureReferences([(assetId, relativePath)])[0];

    public ImmutableArray<AssetFileReference> CaptureReferences(
        IEnumerable<(AssetId AssetId, string RelativePath)> assetLocations)
    {
        ArgumentNullException.ThrowIfNull(assetLocations);
        // Materialized once so validation and capture see the same sequence.
        var locations = assetLocations.ToImmutableArray();
        var identities = new HashSet<AssetId>();
        var relativePaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var location in locations)
        {
            if (!AssetFileReference.IsCanonicalRelativePath(location.AssetId, location.RelativePath))
            {
                throw new ArgumentException("Asset reference path is not canonical.", nameof(assetLocations));
            }

            // Duplicate ids and duplicate paths (compared ordinally) are both rejected before the
            // gate is taken.
            if (!identities.Add(location.AssetId) || !relativePaths.Add(location.RelativePath))
            {
                throw new ArgumentException("Asset capture locations must be unique.", nameof(assetLocations));
            }
        }

        _operationGate.Wait();
        try
        {
            // An empty request succeeds even when the assets directory does not exist.
            if (locations.Length == 0) return ImmutableArray<AssetFileReference>.Empty;
            if (!Directory.Exists(_assetsDirectory))
            {
                throw new FileNotFoundException(
                    "The canonical asset directory does not exist.",
                    _assetsDirectory);
            }

            var references = ImmutableArray.CreateBuilder<AssetFileReference>(locations.Length);
            foreach (var location in locations)
            {
                // Each reference records the bytes on disk at capture time. A missing file throws
                // from OpenRead instead of being skipped.
                references.Add(CapturePinned(location.AssetId, location.RelativePath));
            }

            return references.MoveToImmutable();
        }
        finally
        {
            _operationGate.Release();
        }
    }

    internal VerifiedAssetFileSet VerifyCommittedSet(
        ProjectStoreMetadata metadata,
        IEnumerable<AssetFileReference> committedReferences)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(committedReferences);
        // Duplicates here come from stored records, so they raise InvalidOperationException rather
        // than ArgumentException.
        var references = committedReferences.ToImmutableArray();
        var identities = new HashSet<AssetId>();
        var relativePaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reference in references)
        {
            if (!identities.Add(reference.AssetId) || !relativePaths.Add(reference.RelativePath))
            {
                throw new InvalidOperationException("Committed records contain duplicate asset identities or paths.");
            }
        }

        _operationGate.Wait();
        try
        {
            // An empty set needs neither the directory nor any file reads.
            if (references.Length > 0)
            {
                if (!Directory.Exists(_assetsDirectory))
                    throw new InvalidOperationException("The committed asset directory is unavailable.");
                foreach (var reference in references)
                {
                    // A single missing or changed file aborts the whole call, so no partial set is
                    // ever returned.
                    if (!VerifyReference(reference))
                    {
                        throw new InvalidOperationException(
                            $"Asset '{reference.AssetId}' was not verified; orphan cleanup is unsafe.");
                    }
                }
            }

            return new VerifiedAssetFileSet(_projectRoot, metadata, references);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public void CleanupOrphans(
        ProjectStoreSession session,
        VerifiedAssetFileSet committedSet)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(committedSet);
        session.ThrowIfDisposed();
        // SaveGate is taken before the asset gate, the same order as in CopyVerifiedToAsync.
        session.SaveGate.Wait();
        // Tracks whether the asset gate was acquired, so the finally block releases it only when
        // ThrowIfDisposed has not already thrown.
        var assetGateHeld = false;
        try
        {
            session.ThrowIfDisposed();
            _operationGate.Wait();
            assetGateHeld = true;
            if (!string.Equals(committedSet.ProjectRoot, _projectRoot, _pathComparison))
                throw new InvalidOperationException("Verified asset set belongs to a different project root.");
            var sessionRoot = Path.GetDirectoryName(session.DatabasePath);
            if (!string.Equals(sessionRoot, _projectRoot, _pathComparison))
                throw new InvalidOperationException("Project store session belongs to a different project root.");
            var current = StrictProjectRecordReader.Read(session.Connection);
            RequireCurrentCapability(committedSet, current);
            // ResolveReferencePath validates every committed reference before anything is deleted.
            // Only file names are kept because only the top-level directory is enumerated.
            var keepPaths = committedSet.References
                .Select(reference => Path.GetFileName(ResolveReferencePath(reference.RelativePath, reference.AssetId)))
                .ToHashSet(GetPathComparer());
            // Stagings not yet confirmed or abandoned are kept even though they are not in the
            // committed set.
            foreach (var pending in _pendingByPath.Keys)
            {
                keepPaths.Add(Path.GetFileName(pending));
            }

            // A missing directory is acceptable only when nothing is committed.
            if (!Directory.Exists(_assetsDirectory))
            {
                if (committedSet.References.Length != 0)
                    throw new InvalidOperationException("The committed asset directory is unavailable.");
                return;
            }

            // Every committed file is rehashed before any deletion, so a changed file aborts
            // cleanup with nothing removed.
            foreach (var reference in committedSet.References)
            {
                if (!VerifyReference(reference))
                {
                    throw new InvalidOperationException(
                        $"Asset '{reference.AssetId}' changed after its verified capability was issued.");
                }
            }

            // Ordinal ordering fixes the deletion order. Only canonical names are candidates, so
            // temporary files and other names are left alone.
            foreach (var candidate in Directory.EnumerateFiles(_assetsDirectory).Order(StringComparer.Ordinal))
            {
                var fileName = Path.GetFileName(candidate);
                if (!keepPaths.Contains(fileName) && IsCanonicalAssetFileName(fileName))
                    TryDeleteFile(candidate);
            }
        }
        finally
        {
            if (assetGateHeld) _operationGate.Release();
            session.SaveGate.Release();
        }
    }

    private async Task<(long ByteLength, byte[] Hash)> WriteTemporaryFileAsync(
        Stream source,
        string temporaryPath,
        CancellationToken cancellationToken)
    {
        // The array may be longer than CopyBufferSize; every slice below is bounded by
        // CopyBufferSize.
        var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSize);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // CreateNew throws if the temporary path already exists, and FileShare.None denies
            // other opens while it is written.
            await using var destination = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                CopyBufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            long byteLength = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, CopyBufferSize), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0) break;
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Hashes the same slice that was just written, so hash and file contents cannot
                // diverge.
                hash.AppendData(buffer, 0, read);
                // Overflow of the running length throws OverflowException instead of wrapping.
                byteLength = checked(byteLength + read);
            }

            // Forces the data to the storage device before the file is moved to its canonical
            // name.
            destination.Flush(flushToDisk: true);
            return (byteLength, hash.GetHashAndReset());
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private bool PublishOrVerifyIdentical(
        string temporaryPath,
        string destinationPath,
        AssetFileReference reference)
    {
        // Finds canonical files for this id under any extension. For example, staging ".png" when
        // "<id>.jpg" already exists throws below.
        var existingCanonical = Directory.EnumerateFiles(
            _assetsDirectory,
            reference.AssetId.Value.ToString("D") + ".*")
            .Where(path => IsCanonicalAssetFileName(Path.GetFileName(path)))
            .ToArray();
        if (existingCanonical.Any(path => !string.Equals(path, destinationPath, _pathComparison)))
        {
            throw new IOException(
                $"Asset identity '{reference.AssetId}' already uses a different file extension.");
        }

        // An existing file is reused only if its length and hash equal the new content. The false
        // result tells AbandonPublication not to delete a file it did not create.
        if (File.Exists(destinationPath))
        {
            if (!VerifyReference(reference))
                throw new IOException($"Asset identity '{reference.AssetId}' already contains different bytes.");
            return false;
        }

        try
        {
            // overwrite: false makes the move fail if another writer created the file first. The
            // catch then accepts that file only if its bytes are identical.
            File.Move(temporaryPath, destinationPath, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(destinationPath))
        {
            if (!VerifyReference(reference))
                throw new IOException($"Asset identity '{reference.AssetId}' was published concurrently with different bytes.");
            return false;
        }
    }

    internal void ConfirmPublication(AssetFileReference reference, Guid publicationId)
    {
        _operationGate.Wait();
        try
        {
            // An unknown or already-resolved id is ignored.
            ResolvePublication(reference.RelativePath, publicationId, confirmed: true);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Deletes the file only when this publication created it, no publication for the path remains
    /// open, none was confirmed, and the bytes still match. If A created the file and B reused it,
    /// confirming B and then abandoning A keeps it. If B is abandoned last, the file also stays,
    /// because B did not create it.
    /// </summary>
    internal void AbandonPublication(AssetFileReference reference, bool publishedNewFile, Guid publicationId)
    {
        _operationGate.Wait();
        try
        {
            var removePath = ResolvePublication(
                reference.RelativePath, publicationId, confirmed: false).RemovePath;
            if (!publishedNewFile || !removePath)
                return;
            if (!Directory.Exists(_assetsDirectory))
                return;

            // Only remove a canonical file that still byte-matches this new
            // publication. A changed/unverifiable file is adopted as-is.
            if (!VerifyReference(reference))
                return;

            TryDeleteFile(ResolveReferencePath(reference.RelativePath, reference.AssetId));
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Removing the id makes a repeated confirm or abandon return (false, false), which is a no-op.
    /// RemovePath is true only for the call that empties the set without any confirmation.
    /// </summary>
    private (bool Accepted, bool RemovePath) ResolvePublication(
        string relativePath,
        Guid publicationId,
        bool confirmed)
    {
        if (!_pendingByPath.TryGetValue(relativePath, out var pending)
            || !pending.PublicationIds.Remove(publicationId))
        {
            return (false, false);
        }

        // The confirmation flag lasts while the entry exists. Once the last id is resolved, the
        // entry is dropped, so a later staging of the same path starts fresh.
        if (confirmed) pending.HasCommittedConfirmation = true;
        var remove = pending.PublicationIds.Count == 0 && !pending.HasCommittedConfirmation;
        if (pending.PublicationIds.Count == 0) _pendingByPath.Remove(relativePath);
        return (true, remove);
    }

    private void EnsureAssetsDirectory()
        => Directory.CreateDirectory(_assetsDirectory);

    private string ResolveReferencePath(string relativePath, AssetId assetId)
    {
        if (Path.IsPathRooted(relativePath))
            throw new ArgumentException("Asset reference must be project-relative.", nameof(relativePath));
        // Forward slashes become the OS separator. Backslashes are not converted, so on Unix a
        // backslash path fails the exact comparison below.
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var expectedPrefix = assetId.Value.ToString("D") + ".";
        var fileName = Path.GetFileName(normalized);
        // The prefix check ignores case, but IsCanonicalAssetFileName requires lowercase, so only
        // the exact lowercase GUID name passes.
        if (!fileName.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase)
            || !IsCanonicalAssetFileName(fileName))
        {
            throw new ArgumentException("Asset reference filename must use its stable identity.", nameof(relativePath));
        }

        var expectedPath = Path.Combine(AssetFileReference.RelativeDirectory, fileName);
        // The ordinal comparison against RelativeDirectory plus separator plus file name rejects
        // subdirectories and "..", "." or doubled-separator spellings.
        if (!string.Equals(normalized, expectedPath, StringComparison.Ordinal))
        {
            throw new ArgumentException("Asset reference must use the canonical assets path.", nameof(relativePath));
        }

        var fullPath = Path.GetFullPath(Path.Combine(_projectRoot, normalized));
        var directory = Path.GetDirectoryName(fullPath);
        // A final containment check on the resolved absolute path, compared with the OS path
        // comparison.
        if (!string.Equals(directory, _assetsDirectory, _pathComparison))
            throw new ArgumentException("Asset reference escapes the project asset directory.", nameof(relativePath));
        return fullPath;
    }

    private static string NormalizeExtension(string originalFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originalFileName);
        // The extension includes its dot and is lowercased; "photo.JPEG" gives ".jpeg" (length 5).
        // A name with no extension gives length 0 and is rejected.
        var extension = Path.GetExtension(Path.GetFileName(originalFileName)).ToLowerInvariant();
        if (extension.Length is < 2 or > MaximumExtensionLength
            || extension.Skip(1).Any(character => !char.IsAsciiLetterOrDigit(character)))
        {
            throw new ArgumentException(
                "Asset file name must have a simple alphanumeric extension.",
                nameof(originalFileName));
        }

        return extension;
    }

    private static bool IsCanonicalAssetFileName(string fileName)
    {
        // The first dot splits the name, so "<guid>.tar.gz" fails: its extension part contains a
        // dot. A temporary ".<guid>.<n>.tmp" fails because the separator index is 0.
        var separator = fileName.IndexOf('.');
        return string.Equals(fileName, fileName.ToLowerInvariant(), StringComparison.Ordinal)
            && separator > 0
            && Guid.TryParseExact(fileName[..separator], "D", out var identity)
            && identity != Guid.Empty
            && string.Equals(fileName[..separator], identity.ToString("D"), StringComparison.Ordinal)
            && separator < fileName.Length - 1
            && fileName.Length - separator - 1 <= MaximumExtensionLength - 1
            && fileName[(separator + 1)..].All(char.IsAsciiLetterOrDigit);
    }

    private AssetFileReference CapturePinned(AssetId assetId, string relativePath)
    {
        // The hash and length are both read through one open handle.
        var fullPath = ResolveReferencePath(relativePath, assetId);
        using var stream = OpenRead(fullPath);
        _afterExactFileOpen?.Invoke(fullPath);
        var hash = SHA256.HashData(stream);
        return new AssetFileReference(assetId, relativePath, stream.Length, hash);
    }

    private async Task<BackupAssetFileFact> CopyExactAssetToBackupAsync(
        AssetFileReference reference,
        string destinationAssetsDirectory,
        CancellationToken cancellationToken)
    {
        var sourcePath = ResolveReferencePath(reference.RelativePath, reference.AssetId);
        using var source = OpenRead(sourcePath);
        _afterExactFileOpen?.Invoke(sourcePath);
        // A length mismatch fails before any file is created in the backup directory.
        if (source.Length != reference.ByteLength)
            throw new InvalidOperationException($"Asset '{reference.AssetId}' changed after its verified capability was issued.");

        var fileName = Path.GetFileName(reference.RelativePath);
        // The copy is written under the reference's own file name directly in the backup
        // directory. CreateNew throws if that name is already there.
        var temporaryPath = Path.Combine(destinationAssetsDirectory, fileName);
        var buffer = ArrayPool<byte>.Shared.Rent(CopyBufferSize);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var destination = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.Read,
                CopyBufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            long byteLength = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, CopyBufferSize), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0) break;
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read);
                byteLength = checked(byteLength + read);
            }

            destination.Flush(flushToDisk: true);
            var copiedHash = hash.GetHashAndReset();
            // Compares the bytes actually read during the copy with the verified reference. A
            // mismatch throws, and the caller then deletes the whole backup directory.
            if (byteLength != reference.ByteLength || !reference.HashEquals(copiedHash))
            {
                throw new InvalidOperationException(
                    $"Asset '{reference.AssetId}' changed after its verified capability was issued.");
            }

            return new BackupAssetFileFact(
                reference.AssetId,
                reference.RelativePath,
                byteLength,
                copiedHash);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private bool VerifyReference(AssetFileReference reference)
    {
        // Resolved outside the try, so an invalid reference throws ArgumentException. Only a
        // missing file or directory turns into false; other IO errors propagate.
        var path = ResolveReferencePath(reference.RelativePath, reference.AssetId);
        try
        {
            using var stream = OpenRead(path);
            _afterExactFileOpen?.Invoke(path);
            // The length is compared first; a mismatch short-circuits and skips hashing.
            return stream.Length == reference.ByteLength
                && reference.HashEquals(SHA256.HashData(stream));
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    private void RequireCurrentCapability(
        VerifiedAssetFileSet committedSet,
        StrictProjectStoreReadResult current)
    {
        // The set must describe the session's current committed generation: same identity, save
        // generation and content root hash.
        if (committedSet.Identity != current.Metadata.Identity
            || committedSet.SaveGeneration != current.Metadata.SaveGeneration
            || !committedSet.ContentRootHash.AsSpan().SequenceEqual(current.Metadata.ContentRootHash.AsSpan()))
        {
            throw new InvalidOperationException(
                "Verified asset capability does not represent the session's current committed generation.");
        }

        // ToDictionary throws if the record holds the same asset id twice.
        var current_by_asset = current.CommittedAssets.ToDictionary(reference => reference.AssetId);
        var observed = new HashSet<AssetId>();
        foreach (var reference in committedSet.References)
        {
            // Each reference in the set must appear once and match the record's asset exactly by
            // path, length and hash. The set may list fewer assets than the record.
            if (!observed.Add(reference.AssetId)
                || !current_by_asset.TryGetValue(reference.AssetId, out var current_reference)
                || !string.Equals(reference.RelativePath, current_reference.RelativePath, StringComparison.Ordinal)
                || reference.ByteLength != current_reference.ByteLength
                || !reference.ContentHash.AsSpan().SequenceEqual(current_reference.ContentHash.AsSpan()))
            {
                throw new InvalidOperationException(
                    "Verified asset capability does not contain an exact current committed reference.");
            }
        }
    }

    private static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    private static void TryDeleteFile(string path)
    {
        BestEffortPathCleanup.DeleteFile(path);
    }

    private static void TryDeleteDirectory(string path)
    {
        BestEffortPathCleanup.DeleteDirectoryTree(path);
    }

    private static StringComparer GetPathComparer()
        => OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// One per relative path: the ids of still-open stagings, plus whether any of them was
    /// confirmed.
    /// </summary>
    private sealed class PendingPathState
    {
        public HashSet<Guid> PublicationIds { get; } = new();
        public bool HasCommittedConfirmation { get; set; }
    }
}
