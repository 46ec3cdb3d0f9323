namespace Elvoro.Persistence.ViewerArtifact;

/// <summary>
/// Retains validated immutable artifact bytes under a project at
/// snapshots/{artifact_id:N}.thrv. The caller supplies bytes already proven to
/// be a signed, canonical artifact for that exact identity.
/// </summary>
public sealed class ReviewSnapshotStore
{
    public const string DirectoryName = "snapshots";
    private readonly string _snapshotRoot;

    /// <summary>Prepares a project's snapshot directory; no filesystem change yet.</summary>
    public ReviewSnapshotStore(string projectRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        if (!Path.IsPathFullyQualified(projectRoot))
            throw new ArgumentException("Project root must be absolute.", nameof(projectRoot));
        // The root is normalised once, so every path handed out shares the same absolute prefix.
        _snapshotRoot = Path.Combine(Path.GetFullPath(projectRoot), DirectoryName);
    }

    /// <summary>The exact project snapshot path for an artifact identity.</summary>
    public string PathFor(Guid artifactId)
    {
        // Guid.Empty is refused so no file named with all zeros can be written or read.
        if (artifactId == Guid.Empty)
            throw new ArgumentException("An artifact identity is required.", nameof(artifactId));
        return Path.Combine(_snapshotRoot, $"{artifactId:N}.thrv");
    }

    /// <summary>Whether this project retains the exact artifact identity.</summary>
    public bool Contains(Guid artifactId)
        => File.Exists(PathFor(artifactId));

    /// <summary>
    /// Names each exact artifact this project retains — one per file the
    /// same name pattern <see cref="PathFor"/> uses to commit them, and
    /// nothing else (a file that does not parse, or a name that is not one
    /// we would have written, is none of its business). Sorted, so the
    /// answer is the same from one call to the next regardless of the
    /// platform's own enumeration order.
    /// </summary>
    public IReadOnlyList<Guid> Enumerate()
    {
        if (!Directory.Exists(_snapshotRoot)) return [];
        // Names that are not exactly 32 hex digits parse as empty and are dropped, which also
        // excludes the dotted temporary files.
        return Directory.EnumerateFiles(_snapshotRoot, "*.thrv")
                        .Select(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),
                                                            "N", out var identity)
                                            ? identity
                                            : Guid.Empty)
                        .Where(identity => identity != Guid.Empty)
                        .OrderBy(identity => identity)
                        .ToArray();
    }

    /// <summary>
    /// Atomically retains one exact signed artifact by never overwriting a
    /// different committed artifact with the same identity. Validation is the
    /// caller's remaining proof burden, and must occur before this raw write.
    /// Opening a large artifact never moves its bytes across the publication
    /// seam merely to prove there is an opportunity to store them.
    /// </summary>
    public async Task<bool> RetainAsync(Guid artifactId, ReadOnlyMemory<byte> packageBytes,
                                        CancellationToken cancellationToken = default)
    {
        var destinationPath = PathFor(artifactId);
        // This early check only saves a write; the move below is what actually guards against a
        // racing writer.
        if (File.Exists(destinationPath)) return false;
        // The temporary file lives in the same directory as the destination, so the move stays on
        // one volume and is a rename rather than a copy.
        var temporaryPath = PrepareTemporaryPath();
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, packageBytes, cancellationToken).ConfigureAwait(false);
            // Move without overwrite preserves first-committed bytes even across
            // a non-atomic file-existence check.
            File.Move(temporaryPath, destinationPath);
            return true;
        }
        catch (IOException) when (File.Exists(destinationPath))
        {
            return false;
        }
        finally
        {
            // Runs on success too, where the file has already been moved away and the existence
            // check makes this a no-op.
            DeleteTemporary(temporaryPath);
        }
    }

    /// <summary>Synchronous form of <see cref="RetainAsync(Guid, ReadOnlyMemory{byte}, CancellationToken)"/>.</summary>
    public bool Retain(Guid artifactId, ReadOnlySpan<byte> packageBytes)
    {
        var destinationPath = PathFor(artifactId);
        if (File.Exists(destinationPath)) return false;
        var temporaryPath = PrepareTemporaryPath();
        try
        {
            // The stream is closed before the move, since an open handle would block renaming on
            // some platforms.
            using (var temporary = new FileStream(
                       temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                temporary.Write(packageBytes);
            // Move without overwrite throws if the destination appeared after the check above,
            // leaving the first commit intact.
            File.Move(temporaryPath, destinationPath);
            return true;
        }
        catch (IOException) when (File.Exists(destinationPath))
        {
            return false;
        }
        finally
        {
            DeleteTemporary(temporaryPath);
        }
    }

    private string PrepareTemporaryPath()
    {
        Directory.CreateDirectory(_snapshotRoot);
        // The leading dot and .tmp extension keep temporary names out of the "*.thrv" pattern that
        // Enumerate reads.
        return Path.Combine(_snapshotRoot, $".snapshot-{Guid.NewGuid():N}.tmp");
    }

    private static void DeleteTemporary(string temporaryPath)
    {
        if (!File.Exists(temporaryPath)) return;
        try
        {
            File.Delete(temporaryPath);
        }
        catch (IOException)
        {
            // Best-effort cleanup of a temp path that was never committed.
        }
    }

    /// <summary>
    /// Opens an exact retained artifact for non-exclusive review reading, or
    /// null when that project has not retained it.
    /// </summary>
    public Stream? Open(Guid artifactId)
    {
        var path = PathFor(artifactId);
        return File.Exists(path)
                   ? new FileStream(path, FileMode.Open, FileAccess.Read,
                                    FileShare.Read)
                   : null;
    }
}
