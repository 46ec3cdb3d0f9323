/*
 * Holds one finished readable export as an immutable snapshot that readers can take as already
 * checked. The constructor rejects bad identities, generations, hashes, timestamps, null or empty
 * entry lists, null assets, and paths that collide. It also requires that each of the four
 * required documents is present and nonempty. It then sorts entries and assets by ordinal path
 * before assigning the get-only properties, so the same content yields the same order whatever
 * order the caller passed in.
 */
using System.Collections.Immutable;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.Persistence.ReadableExport;

/// <summary>A complete, closed, immutable export package.</summary>
public sealed class ReadableExportPackage
{
    /// <summary>
    /// Each name must match an entry's RelativePath exactly, case included, because the check below
    /// uses ordinal comparison.
    /// </summary>
    private static readonly string[] RequiredDocuments = ["README.md", "Manuscript.md", "Plans.md", "Tags.md"];

    public ReadableExportPackage(
        string rootDirectoryName,
        ProjectStoreIdentity sourceIdentity,
        long saveGeneration,
        string contentRootHash,
        DateTimeOffset createdUtc,
        IEnumerable<ReadableExportEntry> entries,
        ReadableWebsitePresentation? websitePresentation = null,
        IEnumerable<ReadableExportAssetDescriptor>? assetDescriptors = null)
    {
        ReadableExportNaming.RequireSafeSegment(rootDirectoryName, nameof(rootDirectoryName));
        // Both GUIDs must be non-empty, so a default ProjectStoreIdentity is rejected.
        if (sourceIdentity.ProjectId.Value == Guid.Empty || sourceIdentity.StoreInstanceId.Value == Guid.Empty)
            throw new ArgumentException("Source project and store identities must be non-empty.", nameof(sourceIdentity));
        // Accepted generations run from 1 through long.MaxValue - 1.
        if (saveGeneration <= 0 || saveGeneration == long.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(saveGeneration));
        BackupContractValidation.ValidateHash(contentRootHash, nameof(contentRootHash));
        BackupContractValidation.ValidateCanonicalUtc(createdUtc, nameof(createdUtc));
        ArgumentNullException.ThrowIfNull(entries);
        var collection = entries.ToImmutableArray();
        if (collection.IsEmpty || collection.Any(entry => entry is null))
            throw new ArgumentException("Export entries cannot be empty or contain null.", nameof(entries));
        var assets = (assetDescriptors ?? []).ToImmutableArray();
        if (assets.Any(asset => asset is null))
            throw new ArgumentException("Asset descriptors cannot contain null.", nameof(assetDescriptors));
        // Entries and assets share one case-insensitive set, so "readme.md" collides with
        // "README.md", and an asset path cannot reuse an entry path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in collection)
            if (!paths.Add(entry.RelativePath))
                throw new ArgumentException("Export entries cannot contain duplicate or case-colliding paths.", nameof(entries));
        foreach (var asset in assets)
            if (!paths.Add(asset.EntryPath))
                throw new ArgumentException("Asset descriptors cannot collide with an export entry or another asset path.", nameof(assetDescriptors));
        // Sorting happens only after the duplicate checks, so the ordinal sort never has to order
        // two equal paths.
        collection = collection.OrderBy(entry => entry.RelativePath, StringComparer.Ordinal).ToImmutableArray();
        assets = assets.OrderBy(asset => asset.EntryPath, StringComparer.Ordinal).ToImmutableArray();
        foreach (var document in RequiredDocuments)
            if (collection.SingleOrDefault(candidate => string.Equals(candidate.RelativePath, document, StringComparison.Ordinal))?.Bytes.IsEmpty != false)
                throw new ArgumentException($"Required document '{document}' must occur once and be nonempty.", nameof(entries));

        RootDirectoryName = rootDirectoryName;
        SourceIdentity = sourceIdentity;
        SaveGeneration = saveGeneration;
        ContentRootHash = contentRootHash;
        CreatedUtc = createdUtc;
        Entries = collection;
        AssetDescriptors = assets;
        // Callers never see null here; a missing presentation becomes
        // ReadableWebsitePresentation.Empty.
        WebsitePresentation = websitePresentation ?? ReadableWebsitePresentation.Empty;
    }

    public string RootDirectoryName { get; }
    public ProjectStoreIdentity SourceIdentity { get; }
    public long SaveGeneration { get; }
    public string ContentRootHash { get; }
    public DateTimeOffset CreatedUtc { get; }
    public ImmutableArray<ReadableExportEntry> Entries { get; }
    public ImmutableArray<ReadableExportAssetDescriptor> AssetDescriptors { get; }
    public ReadableWebsitePresentation WebsitePresentation { get; }
}
