/*
 * Points at an asset file by absolute path and checks, on each read, that the file still has the
 * recorded byte length and SHA-256 digest. The constructor checks all four values first, so the
 * reads can assume a contained entry path, an absolute source path, a non-negative length and a
 * 32-byte digest. Both read methods open the file through OpenSource. A missing, shortened,
 * lengthened or altered file is reported with the same IOException from StaleAssetException.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;

namespace Elvoro.Persistence.ReadableExport;

/// <summary>
/// An immutable, already-committed asset relocated at a readable-export path.
/// The descriptor holds the asset's source path, length, and SHA-256 hash, and
/// every read verifies the content against them.
/// </summary>
public sealed class ReadableExportAssetDescriptor
{
    /// <summary>
    /// Used both as the FileStream's internal buffer size and as the slice length of the pooled
    /// copy buffer.
    /// </summary>
    private const int StreamBufferSize = 81_920;

    public ReadableExportAssetDescriptor(
        string entryPath,
        string sourcePath,
        long byteLength,
        ImmutableArray<byte> contentHash)
    {
        ReadableExportEntry.ValidateRelativePath(entryPath, nameof(entryPath));
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // An absolute path keeps OpenSource independent of the process's current directory.
        if (!Path.IsPathFullyQualified(sourcePath))
        {
            throw new ArgumentException(
                "Asset source path must be absolute.", nameof(sourcePath));
        }
        if (byteLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLength));
        }
        // IsDefaultOrEmpty is tested first because reading Length on a default ImmutableArray
        // throws; the digest must be exactly 32 bytes.
        if (contentHash.IsDefaultOrEmpty || contentHash.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException(
                "Asset content hash must be a SHA-256 digest.", nameof(contentHash));
        }

        EntryPath = entryPath;
        SourcePath = sourcePath;
        ByteLength = byteLength;
        ContentHash = contentHash;
    }

    public string EntryPath { get; }
    public string SourcePath { get; }
    public long ByteLength { get; }
    public ImmutableArray<byte> ContentHash { get; }

    /// <summary>
    /// Synchronously buffers and hash-verifies the whole asset. Arbitrarily
    /// large assets belong in the constant-memory
    /// <see cref="CopyVerifiedToAsync"/> path instead.
    /// </summary>
    public byte[] ReadVerifiedBytes()
    {
        using var source = OpenSource();
        // A zero length gives an empty array, skips the loop, and still requires an empty file
        // whose hash matches.
        var bytes = new byte[ByteLength];
        var filled = 0;
        while (filled < bytes.Length)
        {
            var read = source.Read(bytes, filled, bytes.Length - filled);
            // A zero read means the file is shorter than recorded; the check below turns this into
            // the stale-asset error.
            if (read == 0)
            {
                break;
            }
            filled += read;
        }
        // Three failures are caught here. For example, with a recorded length of 10 and a 12-byte
        // file, filled reaches 10 and ReadByte returns a byte instead of -1, so the read fails.
        if (filled != bytes.Length
            || source.ReadByte() != -1
            || !SHA256.HashData(bytes).AsSpan().SequenceEqual(ContentHash.AsSpan()))
        {
            throw StaleAssetException();
        }
        return bytes;
    }

    public async Task CopyVerifiedToAsync(
        Stream destination,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        await using var source = OpenSource();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The pool may hand back a larger array, so every read below is limited to the first
        // StreamBufferSize bytes.
        var buffer = ArrayPool<byte>.Shared.Rent(StreamBufferSize);
        try
        {
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(
                       buffer.AsMemory(0, StreamBufferSize),
                       cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Bytes are hashed and written before the check below, so a failed check leaves
                // partial or altered content in destination and the caller must discard it.
                hash.AppendData(buffer, 0, read);
                await destination.WriteAsync(
                    buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                total += read;
            }
            // The total catches a file that grew or shrank; the digest catches same-length edits.
            if (total != ByteLength
                || !hash.GetHashAndReset().AsSpan().SequenceEqual(ContentHash.AsSpan()))
            {
                throw StaleAssetException();
            }
        }
        finally
        {
            // The buffer goes back to the pool even when verification, cancellation or a write
            // throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private FileStream OpenSource()
    {
        try
        {
            return new FileStream(
                SourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                StreamBufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw StaleAssetException();
        }
    }

    private static IOException StaleAssetException() =>
        new("A committed asset became unavailable or changed before "
            + "readable-export publication completed.");
}
