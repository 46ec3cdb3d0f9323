/*
 * Writes a ReadableExportPackage to an absolute destination, either as one HTML file or as a
 * folder of rendered files. Both routes build the output under a uniquely named temporary path in
 * the destination's parent, then move it into place. The destination path therefore appears only
 * once the output is fully written. If any step fails or is cancelled, the temporary path is
 * deleted through BestEffortPathCleanup and the exception is rethrown. PublishWebsiteAsync chooses
 * the route from options.PublishAsFolder.
 */
using System.IO;
using Elvoro.AppDomain.GlobalSupport;

namespace Elvoro.Persistence.ReadableExport;

public sealed class ReadableExportPublisher
{
    public async Task PublishStandaloneHtmlAsync(ReadableExportPackage package, string destinationPath, ReadableWebsiteOptions? options = null, CancellationToken cancellationToken = default) =>
        await PublishCoreAsync(package, destinationPath, (stream, source, token) => WriteStandaloneHtmlAsync(stream, source, options, token), cancellationToken).ConfigureAwait(false);

    public async Task PublishWebsiteAsync(ReadableExportPackage package, string destinationPath, ReadableWebsiteOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // When folder output is not requested, the same options still reach the single-file
        // renderer.
        if (!options.PublishAsFolder)
        {
            await PublishStandaloneHtmlAsync(package, destinationPath, options, cancellationToken).ConfigureAwait(false);
            return;
        }
        await PublishFolderAsync(package, destinationPath, options, cancellationToken).ConfigureAwait(false);
    }

    private static async Task PublishFolderAsync(ReadableExportPackage package, string destinationPath, ReadableWebsiteOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        if (!Path.IsPathFullyQualified(destinationPath))
            throw new ArgumentException("Export destination must be absolute.", nameof(destinationPath));
        var finalPath = Path.GetFullPath(destinationPath);
        var parent = Path.GetDirectoryName(finalPath) ?? throw new ArgumentException("Export destination has no parent.", nameof(destinationPath));
        if (!Directory.Exists(parent))
            throw new DirectoryNotFoundException("Export destination parent does not exist.");
        // The folder route checks for an existing destination before rendering anything.
        if (File.Exists(finalPath) || Directory.Exists(finalPath))
            throw new IOException("Readable-export destination already exists.");
        // Keeping the temporary folder in the same parent as the destination makes the final
        // Directory.Move a move within one directory tree, not a copy between locations.
        var temporaryPath = Path.Combine(parent, $".elvoro-website-{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(temporaryPath);
            foreach (var file in ReadableStandaloneHtml.RenderFolder(package, options))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rendered paths use '/' separators, which are converted here for the local file
                // system.
                var path = Path.Combine(temporaryPath, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew throws if two rendered files resolve to the same path, and that lands
                // in the cleanup path.
                await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 81920, FileOptions.Asynchronous);
                await file.Write(stream, cancellationToken).ConfigureAwait(false);
            }
            Directory.Move(temporaryPath, finalPath);
        }
        catch
        {
            // This runs on any exception, including cancellation, so no partial folder is left
            // behind.
            TryDeleteDirectory(temporaryPath);
            throw;
        }
    }

    private async Task PublishCoreAsync(
        ReadableExportPackage package,
        string destinationPath,
        Func<FileStream, ReadableExportPackage, CancellationToken, Task> write,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        if (!Path.IsPathFullyQualified(destinationPath))
            throw new ArgumentException("Export destination must be absolute.", nameof(destinationPath));
        cancellationToken.ThrowIfCancellationRequested();
        var finalPath = Path.GetFullPath(destinationPath);
        var parent = Path.GetDirectoryName(finalPath)
            ?? throw new ArgumentException("Export destination has no parent.", nameof(destinationPath));
        if (!Directory.Exists(parent))
            throw new DirectoryNotFoundException("Export destination parent does not exist.");
        var temporaryPath = Path.Combine(parent, $".elvoro-export-{Guid.NewGuid():N}.tmp");
        var moved = false;
        try
        {
            // The stream is only shared for reading, so no other process can write into the file
            // while it is being built.
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
            {
                await write(stream, package, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // This check runs after the content is written. File.Move with overwrite: false
                // still refuses a destination that appears after this point.
                if (File.Exists(finalPath) || Directory.Exists(finalPath))
                    throw new IOException("Readable-export destination already exists.");
                cancellationToken.ThrowIfCancellationRequested();
            }
            File.Move(temporaryPath, finalPath, overwrite: false);
            moved = true;
        }
        catch
        {
            // Deletes the leftover temporary file, then rethrows the original exception.
            TryDeleteFile(moved ? finalPath : temporaryPath);
            throw;
        }
    }

    private static async Task WriteStandaloneHtmlAsync(
        FileStream stream,
        ReadableExportPackage package,
        ReadableWebsiteOptions? options,
        CancellationToken cancellationToken)
    {
        await ReadableStandaloneHtml.RenderToAsync(stream, package, options, cancellationToken).ConfigureAwait(false);
        // Forces the rendered bytes to disk before the stream closes and the file is moved to its
        // final name.
        stream.Flush(flushToDisk: true);
    }

    private static void TryDeleteFile(string path)
    {
        BestEffortPathCleanup.DeleteFile(path);
    }

    private static void TryDeleteDirectory(string path)
    {
        BestEffortPathCleanup.DeleteDirectoryTree(path);
    }
}
