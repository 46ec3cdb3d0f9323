using System.IO.Compression;
using Elvoro.Viewer.Contracts.Review;

namespace Elvoro.Viewer.Contracts;

/// <summary>
/// Writes a reviewer's response sets into a copy of the package they reviewed. Every other entry is
/// copied byte for byte, so the artifact identity the responses answer stays the same.
/// </summary>
public static class ViewerReviewedPackageWriter
{
    /// <summary>
    /// Fixed entry timestamps keep the package bytes independent of when it was written;
    /// 1980-01-01 is the earliest date the zip format stores.
    /// </summary>
    private static readonly DateTimeOffset ZipTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Returns the package with the given response sets added. Stored sets listed as superseded,
    /// and stored sets with the identity of a new one, are dropped. The result is read back, and
    /// InvalidDataException is thrown when the source or a new set does not hold.
    /// </summary>
    public static byte[] Write(
        byte[] reviewedPackage,
        IReadOnlyCollection<ViewerResponseSet> responseSets,
        IEnumerable<Guid> supersededResponseSetIds)
    {
        ArgumentNullException.ThrowIfNull(reviewedPackage);
        ArgumentNullException.ThrowIfNull(responseSets);
        ArgumentNullException.ThrowIfNull(supersededResponseSetIds);
        if (responseSets.Any(responseSet => responseSet is null))
        {
            throw new ArgumentException("Response sets must not contain a missing set.", nameof(responseSets));
        }

        var added = responseSets
            .Select(responseSet => (
                EntryName: ViewerArtifactContract.ResponseSetEntryName(responseSet.ResponseSetId),
                Content: ViewerArtifactJson.SerializeResponseSet(responseSet)))
            .ToArray();
        if (added.Select(entry => entry.EntryName).Distinct(StringComparer.Ordinal).Count() != added.Length)
        {
            throw new ArgumentException("Response sets carry one identity more than once.", nameof(responseSets));
        }
        var dropped = supersededResponseSetIds
            .Select(ViewerArtifactContract.ResponseSetEntryName)
            .Concat(added.Select(entry => entry.EntryName))
            .ToHashSet(StringComparer.Ordinal);

        using var output = new MemoryStream();
        using (var source = ViewerArtifactArchive.Open(new MemoryStream(reviewedPackage, writable: false)))
        using (var target = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true, System.Text.Encoding.UTF8))
        {
            foreach (var (entry, content) in source.ReadAllEntries())
            {
                if (dropped.Contains(entry.FullName))
                {
                    continue;
                }
                WriteEntry(target, entry.FullName, content, entry.LastWriteTime);
            }
            foreach (var (entryName, content) in added)
            {
                WriteEntry(target, entryName, content, ZipTimestamp);
            }
        }

        var updated = output.ToArray();
        // Reading the new sets back checks their identity and their answers against the package's
        // own review specification.
        using (var check = ViewerArtifactArchive.Open(new MemoryStream(updated, writable: false)))
        {
            foreach (var responseSet in responseSets)
            {
                check.ReadResponseSet(responseSet.ResponseSetId);
            }
        }
        return updated;
    }

    private static void WriteEntry(ZipArchive archive, string entryName, byte[] content, DateTimeOffset lastWriteTime)
    {
        var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        entry.LastWriteTime = lastWriteTime;
        using var stream = entry.Open();
        stream.Write(content);
    }
}
