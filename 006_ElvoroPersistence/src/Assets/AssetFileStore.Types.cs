/*
 * Value types for project asset files. AssetFileReference and BackupAssetFileFact each hold an
 * asset id, a relative path, a byte length and their own copy of a 32-byte SHA-256 digest, and
 * both reject bad input when constructed. BackupAssetFileFact also requires the canonical path
 * form that IsCanonicalRelativePath checks. VerifiedAssetFileSet bundles references with a project
 * root and store metadata. PendingAssetPublication passes a single confirm-or-abandon decision
 * back to its AssetFileStore, and RasterMediaAdmission limits an image's encoded size and header
 * dimensions.
 */
using System.Buffers;
using System.Collections.Immutable;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Assets;

/// <summary>Immutable inventory fact for one project-local raster, including a zero-byte raster.</summary>
public sealed class AssetFileReference
{
    /// <summary>
    /// Digest length in bytes, which both constructors and backup facts enforce; a 31- or 33-byte
    /// span is rejected.
    /// </summary>
    public const int Sha256ByteLength = 32;

    /// <summary>
    /// The project-relative folder every admitted asset file lives in.
    /// </summary>
    public const string RelativeDirectory = SqliteStoreConstants.AssetsDirectoryName;

    /// <summary>
    /// Validates before assigning, so a constructed reference always has a non-empty id, a
    /// non-blank path, a length of zero or more and a 32-byte hash. The path is not checked for
    /// canonical form here, unlike BackupAssetFileFact.
    /// </summary>
    public AssetFileReference(
        AssetId assetId,
        string relativePath,
        long byteLength,
        ReadOnlySpan<byte> contentHash)
    {
        if (assetId == AssetId.None)
            throw new ArgumentException("Asset identity must not be empty.", nameof(assetId));
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (byteLength < 0)
            throw new ArgumentOutOfRangeException(nameof(byteLength), "Asset length cannot be negative.");
        if (contentHash.Length != Sha256ByteLength)
            throw new ArgumentException("Asset content hash must be a SHA-256 digest.", nameof(contentHash));

        AssetId = assetId;
        RelativePath = relativePath;
        ByteLength = byteLength;
        // The spread copies the span into a new immutable array, so later changes to the caller's
        // buffer do not reach the reference.
        ContentHash = [.. contentHash];
    }

    public AssetId AssetId { get; }
    public string RelativePath { get; }
    public long ByteLength { get; }
    public ImmutableArray<byte> ContentHash { get; }

    /// <summary>Every admitted filename is derived from its stable identity, not from a replayable rename.</summary>
    public static bool IsCanonicalRelativePath(AssetId assetId, string relativePath)
    {
        // A canonical path has the form assets/<id in D format>.<extension>, is entirely lower
        // case, and has an extension of 1 to 15 ASCII letters or digits. For example,
        // "assets/<id>.png" passes, while "assets/<id>.PNG" fails the lower-case test and
        // "assets/<id>.tar.gz" fails because '.' is not a letter or digit.
        if (assetId == AssetId.None || string.IsNullOrWhiteSpace(relativePath))
            return false;
        var expectedPrefix = $"assets/{assetId.Value:D}.";
        if (!relativePath.StartsWith(expectedPrefix, StringComparison.Ordinal) ||
            !string.Equals(relativePath, relativePath.ToLowerInvariant(), StringComparison.Ordinal))
        {
            return false;
        }
        var extension = relativePath[expectedPrefix.Length..];
        return extension.Length is >= 1 and <= 15 && extension.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// Compares byte by byte, so an input of a different length yields false.
    /// </summary>
    internal bool HashEquals(ReadOnlySpan<byte> other) =>
        ContentHash.AsSpan().SequenceEqual(other);
}

/// <summary>
/// Snapshot of a verified asset inventory; the content root hash is copied out of the metadata into
/// this object's own array.
/// </summary>
public sealed class VerifiedAssetFileSet
{
    internal VerifiedAssetFileSet(
        string projectRoot,
        ProjectStoreMetadata metadata,
        ImmutableArray<AssetFileReference> references)
    {
        ProjectRoot = projectRoot;
        Identity = metadata.Identity;
        SaveGeneration = metadata.SaveGeneration;
        ContentRootHash = [.. metadata.ContentRootHash.AsSpan()];
        References = references;
    }

    public string ProjectRoot { get; }
    public ProjectStoreIdentity Identity { get; }
    public long SaveGeneration { get; }
    public ImmutableArray<byte> ContentRootHash { get; }
    public ImmutableArray<AssetFileReference> References { get; }
    public int Count => References.Length;
}

/// <summary>
/// One-shot handle on a published asset file whose outcome must be reported back to the owning
/// store.
/// </summary>
public sealed class PendingAssetPublication : IDisposable
{
    /// <summary>
    /// Set to null by the first call to ConfirmCommitted, Abandon or Dispose, so only that first
    /// call reaches the store. For example, Dispose after ConfirmCommitted does nothing.
    /// </summary>
    private AssetFileStore? _owner;
    private readonly bool _publishedNewFile;
    private readonly Guid _publicationId;

    internal PendingAssetPublication(
        AssetFileStore owner,
        AssetFileReference reference,
        bool publishedNewFile,
        Guid publicationId)
    {
        _owner = owner;
        Reference = reference;
        _publishedNewFile = publishedNewFile;
        _publicationId = publicationId;
    }

    public AssetFileReference Reference { get; }

    /// <summary>
    /// Interlocked.Exchange makes the handoff atomic, so concurrent confirm and abandon calls
    /// cannot both reach the owner.
    /// </summary>
    public void ConfirmCommitted() =>
        Interlocked.Exchange(ref _owner, null)?.ConfirmPublication(Reference, _publicationId);

    public void Abandon() =>
        Interlocked.Exchange(ref _owner, null)?.AbandonPublication(
            Reference,
            _publishedNewFile,
            _publicationId);

    public void Dispose() => Abandon();
}

/// <summary>
/// Admission limits applied before an imported image is accepted.
/// </summary>
public static class RasterMediaAdmission
{
    /// <summary>
    /// 64 MiB, the same cap that AssetIntakeStore enforces while copying a stream.
    /// </summary>
    private const long MaxEncodedBytes = 64L * 1024 * 1024;
    private const int MaxWidth = 16_384;
    private const int MaxHeight = 16_384;
    /// <summary>
    /// Total pixel cap. An image of 16,384×16,384 is within the per-side limits but has 268,435,456
    /// pixels and is rejected, while 8,000×8,000 equals the cap and passes.
    /// </summary>
    private const long MaxPixels = 64_000_000;

    /// <summary>Reads only the encoded header and returns dimensions for raster assets.</summary>
    public static (int? Width, int? Height) RequireAdmissible(string filePath, bool isVector)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The encoded size is checked before the vector shortcut, so SVG files are bounded too.
        var encodedLength = new FileInfo(filePath).Length;
        if (encodedLength > MaxEncodedBytes)
            throw new InvalidDataException("The image exceeds the supported encoded size.");
        if (isVector)
            return (null, null);
        // Only the codec header is read for width and height; no pixels are decoded. A null codec
        // means the format was not recognised.
        using var codec = SkiaSharp.SKCodec.Create(filePath);
        var info = codec?.Info ?? throw new InvalidDataException("The image header could not be read.");
        if (info.Width <= 0 || info.Height <= 0)
            throw new InvalidDataException("The image header could not be read.");
        // The product is computed in long before comparison with MaxPixels.
        if (info.Width > MaxWidth || info.Height > MaxHeight ||
            (long)info.Width * info.Height > MaxPixels)
        {
            throw new InvalidDataException("The image exceeds the supported raster dimensions.");
        }
        return (info.Width, info.Height);
    }
}

/// <summary>
/// Backup-side counterpart of AssetFileReference with the same checks plus a canonical path.
/// </summary>
public sealed class BackupAssetFileFact
{
    internal BackupAssetFileFact(
        AssetId assetId,
        string relativePath,
        long byteLength,
        ReadOnlySpan<byte> contentHash)
    {
        if (assetId == AssetId.None)
            throw new ArgumentException("Asset identity must not be empty.", nameof(assetId));
        // Rejects any path that IsCanonicalRelativePath refuses for this id, so backup facts
        // always use the id-derived filename.
        if (!AssetFileReference.IsCanonicalRelativePath(assetId, relativePath))
            throw new ArgumentException("Asset reference path is not canonical.", nameof(relativePath));
        if (byteLength < 0)
            throw new ArgumentOutOfRangeException(nameof(byteLength));
        if (contentHash.Length != AssetFileReference.Sha256ByteLength)
            throw new ArgumentException("Asset content hash must be SHA-256.", nameof(contentHash));
        AssetId = assetId;
        RelativePath = relativePath;
        ByteLength = byteLength;
        ContentHash = [.. contentHash];
    }

    public AssetId AssetId { get; }
    public string RelativePath { get; }
    public long ByteLength { get; }
    public ImmutableArray<byte> ContentHash { get; }
}
