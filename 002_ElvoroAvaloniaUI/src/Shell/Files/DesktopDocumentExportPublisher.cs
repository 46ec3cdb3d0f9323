/*
 * Publishes export output to an absolute local path by first writing it under a hidden, randomly
 * named .tmp sibling in the same folder, then moving it into place. Single files and UTF-8 text go
 * through PublishFileCoreAsync, which replaces an existing file. A Scrivener transfer plan is
 * written as a whole directory tree and moved only if the destination is still absent. On any
 * exception, including cancellation, the staged file or tree is deleted and the exception is
 * rethrown. The byte-writing delegate can be injected; the default creates each file exclusively
 * and flushes it to disk.
 */
using System.Text;
using Elvoro.AppDomain.Export.Scrivener;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.AvaloniaUI.Shell.Files;

/// <summary>
/// Publishes a completed filesystem export to an explicit local destination.
/// Generated content is staged first and moved into place only after the
/// complete staged result exists. A failed or cancelled run removes only the
/// staged paths.
/// </summary>
internal sealed class DesktopDocumentExportPublisher
{
    /// <summary>
    /// Shared instance that uses the default disk writer.
    /// </summary>
    internal static DesktopDocumentExportPublisher Default { get; } = new();

    /// <summary>
    /// The leading dot keeps staged names hidden on Unix-like systems, and staged files and staged
    /// folders use different prefixes.
    /// </summary>
    private const string TemporaryFilePrefix = ".elvoro-document-";
    private const string TemporaryFolderPrefix = ".elvoro-documents-";

    /// <summary>
    /// Writes one staged file. Every single-file publish and every document in a transfer goes
    /// through it, so a replacement redirects all byte writes except image copies.
    /// </summary>
    private readonly Func<string, ReadOnlyMemory<byte>, CancellationToken, Task>
        _writeStagedFileAsync;

    internal DesktopDocumentExportPublisher()
        : this(null)
    {
    }

    internal DesktopDocumentExportPublisher(
        Func<string, ReadOnlyMemory<byte>, CancellationToken, Task>? writeStagedFileAsync)
    {
        // Null selects WriteStagedFileAsync, which refuses to write over an existing path.
        _writeStagedFileAsync = writeStagedFileAsync ?? WriteStagedFileAsync;
    }

    internal Task PublishFileAsync(
        string destinationPath,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default)
    {
        return PublishFileCoreAsync(
            destinationPath, content, cancellationToken);
    }

    internal Task PublishTextAsync(
        string destinationPath,
        string content,
        bool includeByteOrderMark,
        CancellationToken cancellationToken = default)
    {
        // Null content is rejected before encoding. An empty string still publishes, as zero bytes
        // or as a bare byte order mark.
        ArgumentNullException.ThrowIfNull(content);

        return PublishFileCoreAsync(
            destinationPath,
            EncodeUtf8(content, includeByteOrderMark),
            cancellationToken);
    }

    internal async Task PublishScrivenerTransferAsync(
        string destinationPath,
        ScrivenerTransferPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // requireAbsent rejects an existing file as well as an existing directory, because the
        // finished tree is moved onto this exact path.
        string finalPath = ValidateDestination(
            destinationPath, requireAbsent: true);

        // Staging beside the destination keeps the final Directory.Move inside one parent folder.
        string temporaryPath = BuildTemporaryPath(
            finalPath, TemporaryFolderPrefix);

        try
        {
            await WriteTransferAsync(temporaryPath, plan, cancellationToken)
                .ConfigureAwait(false);

            // A cancel that arrives after the last write still aborts before anything appears at
            // the destination.
            cancellationToken.ThrowIfCancellationRequested();

            // Checked again because the destination may have appeared while the plan was being
            // written. The IOException then reaches the catch, which removes the staged tree.
            EnsureAbsent(finalPath);
            Directory.Move(temporaryPath, finalPath);
        }
        catch
        {
            // The move is the last step, so on any failure the destination is untouched and only
            // the staged tree is removed.
            TryDeleteDirectory(temporaryPath);
            throw;
        }
    }

    private async Task PublishFileCoreAsync(
        string destinationPath,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken)
    {
        // Unlike a transfer, an existing file here is allowed and replaced by the move. An
        // existing directory still throws.
        string finalPath = ValidateDestination(
            destinationPath, requireAbsent: false);

        string temporaryPath = BuildTemporaryPath(
            finalPath, TemporaryFilePrefix);

        try
        {
            await _writeStagedFileAsync(temporaryPath, content, cancellationToken)
                .ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // The move happens only after the staged copy is fully written and flushed, and
            // overwrite: true replaces any existing destination file.
            File.Move(temporaryPath, finalPath, overwrite: true);
        }
        catch
        {
            TryDeleteFile(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Writes the plan under temporaryRoot in three passes: declared directories, then documents,
    /// then images copied from their source files. Every relative path goes through
    /// ResolveOwnedPath, so an entry that resolves outside the root throws InvalidDataException
    /// before anything is written for it.
    /// </summary>
    private async Task WriteTransferAsync(
        string temporaryRoot,
        ScrivenerTransferPlan plan,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(temporaryRoot);

        foreach (string directory in plan.Directories)
        {
            Directory.CreateDirectory(
                ResolveOwnedPath(temporaryRoot, directory));
        }

        foreach (var document in plan.Documents)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string path = ResolveOwnedPath(
                temporaryRoot, document.RelativePath);

            // Parent folders are created even if the plan's Directories list omits them. The
            // null-forgiving operator holds because the resolved path always lies below
            // temporaryRoot.
            Directory.CreateDirectory(
                Path.GetDirectoryName(path)!);

            await _writeStagedFileAsync(
                path,
                document.Content,
                cancellationToken).ConfigureAwait(false);
        }

        foreach (var image in plan.Images)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A missing source image is skipped without error and leaves no entry in the export.
            // The other images still copy.
            if (!File.Exists(image.SourcePath))
                continue;

            string path = ResolveOwnedPath(
                temporaryRoot, image.RelativePath);

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            await using var source = new FileStream(
                image.SourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 81920,
                useAsync: true);

            // With CreateNew, an image path that repeats another image or a document path throws
            // instead of overwriting it.
            await using var target = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.WriteThrough | FileOptions.Asynchronous);

            await source.CopyToAsync(target, cancellationToken)
                .ConfigureAwait(false);
            // FlushAsync empties the stream's buffer, then Flush(true) asks the OS to push the
            // data to the device before the tree is moved.
            await target.FlushAsync(cancellationToken).ConfigureAwait(false);
            target.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Default writer. CreateNew throws if the path already exists, so a duplicated plan path fails
    /// instead of overwriting.
    /// </summary>
    private static async Task WriteStagedFileAsync(
        string path,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.WriteThrough | FileOptions.Asynchronous);

        await stream.WriteAsync(content, cancellationToken)
            .ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    private static byte[] EncodeUtf8(
        string content,
        bool includeByteOrderMark)
    {
        // Example: with the mark, the preamble is the three bytes EF BB BF, so "hi" becomes 3 + 2
        // = 5 bytes. Without it the preamble is empty and the 2-byte payload is returned as is.
        var encoding = new UTF8Encoding(includeByteOrderMark);

        byte[] preamble = encoding.GetPreamble();
        byte[] payload = encoding.GetBytes(content);

        if (preamble.Length == 0)
            return payload;

        byte[] bytes = new byte[preamble.Length + payload.Length];

        preamble.CopyTo(bytes, 0);
        payload.CopyTo(bytes, preamble.Length);

        return bytes;
    }

    /// <summary>
    /// Returns the normalized full form of an absolute destination whose parent folder exists.
    /// Relative paths are refused rather than resolved against the working directory. A bare root
    /// such as / has no parent and throws ArgumentException.
    /// </summary>
    private static string ValidateDestination(
        string destinationPath,
        bool requireAbsent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        if (!Path.IsPathFullyQualified(destinationPath))
        {
            throw new ArgumentException(
                "Export destination must be absolute.",
                nameof(destinationPath));
        }

        string path = Path.GetFullPath(destinationPath);

        string parent = Path.GetDirectoryName(path)
            ?? throw new ArgumentException(
                "Export destination has no parent.",
                nameof(destinationPath));

        if (!Directory.Exists(parent))
            throw new DirectoryNotFoundException(
                "Export destination parent does not exist.");

        // A directory always blocks the destination. An existing file blocks it only when
        // requireAbsent is set.
        if (Directory.Exists(path) ||
            (requireAbsent && File.Exists(path)))
        {
            throw new IOException(
                "Export destination already exists.");
        }

        return path;
    }

    private static void EnsureAbsent(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
            throw new IOException("Export destination already exists.");
    }

    /// <summary>
    /// Maps a plan-relative path, which may use forward slashes, to a full path inside root.
    /// Example: root /tmp/s.tmp with a/../../x resolves to /tmp/x, which does not start with
    /// /tmp/s.tmp/ and so throws. The trailing separator added to fullRoot stops a sibling such as
    /// /tmp/s.tmp2 from passing the prefix test. The comparison ignores case on every platform.
    /// </summary>
    private static string ResolveOwnedPath(
        string root,
        string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        string fullRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        string full = Path.GetFullPath(
            Path.Combine(
                fullRoot,
                relativePath.Replace(
                    '/',
                    Path.DirectorySeparatorChar)));

        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Export plan path escapes its staged root.");

        return full;
    }

    private static string BuildTemporaryPath(
        string destinationPath,
        string prefix)
    {
        // Non-null because ValidateDestination has already confirmed the destination has a parent.
        string directory = Path.GetDirectoryName(destinationPath)!;

        // "N" format gives 32 hex digits with no dashes, for example ".elvoro-document-<32
        // hex>.tmp".
        return Path.Combine(
            directory,
            prefix + Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>
    /// Used only from the catch blocks, right before the original exception is rethrown.
    /// </summary>
    private static void TryDeleteFile(string path) =>
        BestEffortPathCleanup.DeleteFile(path);

    private static void TryDeleteDirectory(string path) =>
        BestEffortPathCleanup.DeleteDirectoryTree(path);
}
