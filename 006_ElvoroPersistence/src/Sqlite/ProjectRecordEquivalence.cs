/*
 * Decides whether a recollected record set matches an expected one by key, kind, entity id and
 * payload hash, letting only listed asset-file records be missing. It also builds the user-facing
 * text for a failed match.
 */
using System.Text.Json;

namespace Elvoro.Persistence.Sqlite;

internal static class ProjectRecordEquivalence
{
    /// <summary>
    /// Order is ignored. A duplicate key in recollected overwrites the earlier entry. Payloads are
    /// compared by PayloadHash, not by bytes. An extra recollected key fails, and a tolerated asset
    /// record that is present must still match fully.
    /// </summary>
    public static bool Compare(
        IReadOnlyList<ProjectRecord> expected,
        IReadOnlyList<ProjectRecord> recollected,
        IReadOnlySet<Guid> toleratedMissingAssetIds)
    {
        var actual = new Dictionary<(ProjectRecordArea Area, string Key), ProjectRecord>();
        foreach (var record in recollected)
            actual[(record.Area, record.RecordKey)] = record;
        var expectedKeys = new HashSet<(ProjectRecordArea Area, string Key)>();
        foreach (var expectedRecord in expected)
        {
            var key = (expectedRecord.Area, expectedRecord.RecordKey);
            expectedKeys.Add(key);
            if (!actual.TryGetValue(key, out var actualRecord))
            {
                if (!IsToleratedMissingAssetRecord(expectedRecord, toleratedMissingAssetIds))
                    return false;
                continue;
            }
            if (!string.Equals(expectedRecord.Kind, actualRecord.Kind, StringComparison.Ordinal)
                || !string.Equals(expectedRecord.EntityId, actualRecord.EntityId, StringComparison.Ordinal)
                || !expectedRecord.PayloadHash.AsSpan().SequenceEqual(actualRecord.PayloadHash.AsSpan()))
                return false;
        }
        foreach (var actualRecord in recollected)
        {
            if (!expectedKeys.Contains((actualRecord.Area, actualRecord.RecordKey)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A count of zero or less gives the general round-trip message. For example, 3 gives "could
    /// not include 3 image asset(s)…".
    /// </summary>
    public static string DescribeMismatch(int unavailableAssetCount, string context)
    {
        if (unavailableAssetCount <= 0)
            return context + " does not round-trip to an identical canonical record set — the reconstructed project's re-collected records differ from the generation it was loaded from.";
        return context
            + $" could not include {unavailableAssetCount} image asset(s) whose file is currently "
            + "missing or unreadable. Retry once the file(s) are available.";
    }

    private static bool IsToleratedMissingAssetRecord(
        ProjectRecord record,
        IReadOnlySet<Guid> toleratedMissingAssetIds)
    {
        // Only "asset.file" records whose entity id parses in "D" format and appears in the set
        // may be absent. Every other missing record fails the comparison.
        return string.Equals(record.Kind, "asset.file", StringComparison.Ordinal)
            && record.EntityId != null
            && Guid.TryParseExact(record.EntityId, "D", out var assetId)
            && toleratedMissingAssetIds.Contains(assetId);
    }
}
