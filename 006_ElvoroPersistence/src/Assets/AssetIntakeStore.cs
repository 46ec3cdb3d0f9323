/*
 * Stages imported images on disk, one directory per new asset under a root folder, and later
 * removes those directories. ImportAsync copies a stream into <root>/<id>/<id><ext> with a 64 MiB
 * cap, checks it with RasterMediaAdmission, writes a PNG companion for SVGs and returns an
 * ImageAsset pointing at the staged file; any failure removes the directory. TryRetire and
 * SweepOrphans delete a directory only after TryResolveOwnedPath and IsKnownOwnedEntrySet show
 * that it holds just the asset's file and, for an SVG, its companion. Path comparisons ignore case
 * only on Windows.
 */
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;

namespace Elvoro.Persistence.Assets;

public sealed class AssetIntakeStore
{
    private const string ApplicationFolderName = "Elvoro";
    private const string IntakeFolderName = "asset-intake";
    /// <summary>
    /// Staging directories last written within this many days are never swept.
    /// </summary>
    internal const int OrphanSafetyWindowDays = 7;
    /// <summary>
    /// PathComparison and PathComparer must agree: owned-path checks use the first, and the
    /// live-path set in SweepOrphans uses the second.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
    /// <summary>
    /// Read buffer of 80 KiB for the bounded copy.
    /// </summary>
    private const int CopyChunkBytes = 80 * 1024;
    private readonly string _root;

    public AssetIntakeStore()
    {
        _root = CreateDefaultRoot();
    }

    /// <summary>
    /// The root must already exist. Its trailing separator is trimmed so it matches
    /// Path.GetDirectoryName output when TryResolveOwnedPath compares the two.
    /// </summary>
    public AssetIntakeStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        if (!Directory.Exists(fullRoot))
            throw new DirectoryNotFoundException($"Asset intake root '{fullRoot}' does not exist.");
        _root = fullRoot;
    }

    public async Task<ImageAsset> ImportAsync(
        Stream source,
        string originalFileName,
        AssetKind kind = AssetKind.Image,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(originalFileName);

        // Path.GetExtension includes the dot and yields an empty string when there is none, in
        // which case the staged file is just the id and the MIME type falls back to octet-stream.
        string extension = Path.GetExtension(originalFileName);
        if (extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException(
                "The imported image extension is not a valid file-name suffix.",
                nameof(originalFileName));
        var assetId = AssetId.New();
        // The directory and file stem use the id's N form, which is the form TryResolveOwnedPath
        // and SweepOrphans look for.
        var stagingName = assetId.Value.ToString("N");
        var stagingDirectory = Path.Combine(_root, stagingName);
        var temporaryFile = Path.Combine(stagingDirectory, stagingName + extension);
        // Vector handling is chosen by extension alone, ignoring case.
        var isVector = extension.Equals(".svg", StringComparison.OrdinalIgnoreCase);
        Directory.CreateDirectory(stagingDirectory);
        try
        {
            // CreateNew refuses to overwrite an existing file in the fresh directory.
            var output = new FileStream(
                temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The failure is held so the stream is disposed before being rethrown; the outer catch
            // can then delete a closed file. ExceptionDispatchInfo keeps the original stack trace.
            Exception? copyFailure = null;
            try
            {
                await CopyBoundedAsync(source, output, cancellationToken).ConfigureAwait(false);
                // Flush(true) pushes the data to disk before the file is inspected.
                output.Flush(true);
            }
            catch (Exception failure)
            {
                copyFailure = failure;
            }
            await output.DisposeAsync().ConfigureAwait(false);
            if (copyFailure is not null)
                ExceptionDispatchInfo.Capture(copyFailure).Throw();

            // Throws on oversize or unreadable images, which sends control to the cleanup below.
            var imageSize = RasterMediaAdmission.RequireAdmissible(temporaryFile, isVector);
            // A false result from EnsureCompanion does not stop the import.
            if (isVector)
                SvgIconCompanion.EnsureCompanion(temporaryFile);
            // Kind is forced to Icon for vector files regardless of the caller's kind.
            return new ImageAsset(assetId)
            {
                LocalPath = temporaryFile,
                DisplayName = Path.GetFileNameWithoutExtension(originalFileName),
                MimeType = MimeTypeFrom(extension),
                IsVector = isVector,
                Kind = isVector ? AssetKind.Icon : kind,
                Width = imageSize.Width,
                Height = imageSize.Height,
                CreatedAt = DateTimeOffset.UtcNow
            };
        }
        catch
        {
            // Removes the staging directory if it holds only the expected file, or nothing at all,
            // as when CreateNew threw; the original exception is then rethrown.
            TryDeleteClosedStagingDirectory(stagingDirectory, temporaryFile);
            throw;
        }
    }

    private static async Task CopyBoundedAsync(Stream source, Stream destination, CancellationToken cancellationToken)
    {
        // The count is checked before each write, so the staged file never exceeds 64 MiB. A 64
        // MiB stream passes, while one extra byte throws when the chunk containing it is read.
        const long MaxEncodedBytes = 64L * 1024 * 1024;
        var buffer = new byte[CopyChunkBytes];
        long totalBytesCopied = 0;
        int bytesRead;
        while ((bytesRead = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            totalBytesCopied += bytesRead;
            if (totalBytesCopied > MaxEncodedBytes)
                throw new InvalidDataException("The image exceeds the supported encoded size.");
            await destination.WriteAsync(
                buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false when the path is not owned by this store or its file or directory is missing.
    /// Any false from the delete, whether caused by an extra entry or an I/O or access error,
    /// becomes the IOException below.
    /// </summary>
    public bool TryRetire(AssetId assetId, string path)
    {
        if (!TryResolveOwnedPath(
                assetId,
                path,
                out var expectedDirectory,
                out var expectedFile))
        {
            return false;
        }

        if (!Directory.Exists(expectedDirectory) || !File.Exists(expectedFile))
            return false;
        if (!TryDeleteClosedStagingDirectory(expectedDirectory, expectedFile))
        {
            throw new IOException(
                "An asset intake directory contained an unexpected filesystem entry.");
        }
        return true;
    }

    /// <summary>
    /// Deletes staging directories that are provably owned, older than the safety window and not
    /// referenced by a live asset, and returns how many were removed.
    /// </summary>
    public int SweepOrphans(IEnumerable<ImageAsset> liveAssets, DateTimeOffset? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(liveAssets);

        // Only live paths that this store owns are kept, normalized to full paths so they compare
        // equal to resolved expected files.
        var liveBoundPaths = liveAssets
            .Where(static asset => !string.IsNullOrWhiteSpace(asset.LocalPath))
            .Where(asset => IsOwnedPath(asset.Id, asset.LocalPath!))
            .Select(asset => Path.GetFullPath(asset.LocalPath!))
            .ToHashSet(PathComparer);
        // For example, if now is day 10, the cutoff is day 3, and only directories last touched
        // before day 3 are candidates.
        var cutoffUtc = (nowUtc ?? DateTimeOffset.UtcNow).UtcDateTime
            .Subtract(TimeSpan.FromDays(OrphanSafetyWindowDays));
        var removedCount = 0;
        // A root removed after construction yields zero rather than an exception.
        if (!Directory.Exists(_root))
            return removedCount;
        // Ordinal ordering makes the sweep visit directories in a deterministic order.
        foreach (var directoryPath in Directory.EnumerateDirectories(_root)
                     .Order(StringComparer.Ordinal))
        {
            var directory = new DirectoryInfo(directoryPath);
            // Reparse points such as links are skipped, as are names that are not a 32-hex-digit
            // N-form GUID.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0 ||
                !Guid.TryParseExact(directory.Name, "N", out var directoryGuid))
            {
                continue;
            }
            string[] entries;
            try
            {
                // Three entries are enough to detect more than the two allowed ones without
                // listing a large directory.
                entries = Directory.EnumerateFileSystemEntries(directoryPath)
                    .Take(3)
                    .ToArray();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            if (entries.Length == 0)
            {
                // A concurrent publication can retain an empty directory as
                // its guard until the first entry is created. An old empty
                // directory is terminal cleanup debris and carries no live
                // reference or user data.
                if (directory.LastWriteTimeUtc < cutoffUtc &&
                    TryDeleteEmptyStagingDirectory(directoryPath))
                {
                    removedCount++;
                }
                continue;
            }
            var assetId = new AssetId(directoryGuid);
            var expectedFile = string.Empty;
            var expectedDirectory = string.Empty;
            // A directory-GUID-only match is insufficient to prove ownership:
            // a hostile local-file-collection directory could otherwise spoof
            // user data. There may be at most one owned raster plus one
            // owned SVG-icon companion in one asset directory, and both must
            // carry this directory's GUID filename.
            foreach (var entry in entries)
            {
                if (!File.Exists(entry))
                    continue;
                if (!TryResolveOwnedPath(
                        assetId,
                        entry,
                        out var entryDirectory,
                        out var entryFile))
                {
                    continue;
                }
                if (expectedFile.Length > 0)
                {
                    expectedFile = string.Empty;
                    break;
                }
                expectedDirectory = entryDirectory;
                expectedFile = entryFile;
            }
            if (expectedFile.Length == 0)
                continue;
            // Rejects any extra entry, subdirectory or unmatched companion.
            if (!IsKnownOwnedEntrySet(entries, expectedFile))
                continue;
            DateTime lastTouchedUtc;
            try
            {
                // The newest write time among the entries and the directory itself decides age; an
                // unreadable timestamp skips the directory.
                lastTouchedUtc = entries
                    .Select(File.GetLastWriteTimeUtc)
                    .Append(directory.LastWriteTimeUtc)
                    .Max();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            if (lastTouchedUtc >= cutoffUtc || liveBoundPaths.Contains(expectedFile))
                continue;
            // Counts only directories that were actually deleted.
            if (TryDeleteClosedStagingDirectory(expectedDirectory, expectedFile))
                removedCount++;
        }
        return removedCount;
    }

    public bool IsOwnedPath(AssetId assetId, string path) =>
        TryResolveOwnedPath(
            assetId,
            path,
            out _,
            out _);

    /// <summary>
    /// A path is owned only if its parent directory is named by the id's N form, that directory
    /// sits directly under the root, and the file stem is that same N form. The expected paths are
    /// rebuilt from the root and compared again, and they are returned in that canonical form.
    /// GetFullPath first resolves relative and ".." segments.
    /// </summary>
    private bool TryResolveOwnedPath(
        AssetId assetId,
        string path,
        out string expectedDirectory,
        out string expectedFile)
    {
        expectedDirectory = string.Empty;
        expectedFile = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var assetIdText = assetId.Value.ToString("N");
        var fullFile = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullFile);
        if (directory is null ||
            !string.Equals(Path.GetFileName(directory), assetIdText, PathComparison) ||
            !string.Equals(Path.GetDirectoryName(directory), _root, PathComparison) ||
            !string.Equals(Path.GetFileNameWithoutExtension(fullFile), assetIdText, PathComparison))
        {
            return false;
        }

        expectedDirectory = Path.Combine(_root, assetIdText);
        expectedFile = Path.Combine(expectedDirectory, Path.GetFileName(fullFile));
        return string.Equals(directory, expectedDirectory, PathComparison) &&
               string.Equals(fullFile, expectedFile, PathComparison);
    }

    /// <summary>
    /// Re-lists and re-verifies the entries immediately before deleting. Non-raster entries sort
    /// first because false orders before true, so the companion goes before the raster and the
    /// directory goes last. An I/O or access error returns false, possibly after a partial delete,
    /// and the non-recursive Directory.Delete fails if a new entry has appeared.
    /// </summary>
    private static bool TryDeleteClosedStagingDirectory(string directoryPath, string expectedFile)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
                return false;
            var entries = Directory.EnumerateFileSystemEntries(directoryPath)
                .Take(3)
                .ToArray();
            if (!IsKnownOwnedEntrySet(entries, expectedFile))
                return false;

            // SVG ownership is proven before deletion. Retiring the raster
            // first would strand the companion under an asset-id filename
            // that the raster path resolver can no longer claim.
            // Delete the SVG-icon companion before the raster so an
            // interrupted asset removal never strands a companion whose
            // canonical raster has already vanished.
            foreach (var entry in entries.OrderBy(entry =>
                         string.Equals(
                             Path.GetFullPath(entry),
                             expectedFile,
                             PathComparison)))
            {
                File.Delete(entry);
            }
            Directory.Delete(directoryPath);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool TryDeleteEmptyStagingDirectory(string directoryPath)
    {
        try
        {
            // Delete is non-recursive and atomically rejects a directory with
            // at least one entry. That atomicity closes the check/use race.
            Directory.Delete(directoryPath);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// An empty set is accepted so empty staging can be removed. Otherwise there may be one or two
    /// files: the raster, plus its companion only when the raster is an SVG. For example,
    /// {&lt;id&gt;.svg, &lt;id&gt;.svg.iconpng} passes, {&lt;id&gt;.svg.iconpng} alone fails
    /// because the raster is missing, and {&lt;id&gt;.png, &lt;id&gt;.png.iconpng} fails because
    /// non-SVG rasters have no companion.
    /// </summary>
    private static bool IsKnownOwnedEntrySet(
        IReadOnlyList<string> entries,
        string expectedFile)
    {
        if (entries.Count == 0)
            return true;
        if (entries.Count > 2)
            return false;

        var rasterPath = Path.GetFullPath(expectedFile);
        var companionPath = Path.GetExtension(rasterPath)
            .Equals(".svg", StringComparison.OrdinalIgnoreCase)
                ? SvgIconCompanion.CompanionPathFor(rasterPath)
                : null;
        bool seenRaster = false;
        foreach (var entry in entries)
        {
            if (!File.Exists(entry))
                return false;
            var full = Path.GetFullPath(entry);
            if (string.Equals(full, rasterPath, PathComparison))
                seenRaster = true;
            else if (companionPath is null ||
                     !string.Equals(full, companionPath, PathComparison))
            {
                return false;
            }
        }
        return seenRaster;
    }

    /// <summary>
    /// Creates &lt;local application data&gt;/Elvoro/asset-intake if needed and trims the trailing
    /// separator like the other constructor.
    /// </summary>
    private static string CreateDefaultRoot()
    {
        var localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrWhiteSpace(localApplicationData))
            throw new InvalidOperationException("A local application-data directory is unavailable.");
        var root = Path.Combine(localApplicationData, ApplicationFolderName, IntakeFolderName);
        Directory.CreateDirectory(root);
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>
    /// The extension is lowercased first, so ".PNG" maps to image/png; unknown or empty extensions
    /// map to application/octet-stream.
    /// </summary>
    private static string MimeTypeFrom(string extension) =>
        extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
}
