/*
 * Holds the results of a strict read of a SQLite project store: the store metadata, a catalog of
 * stored records, the committed asset references and an optional title. The catalog indexes
 * records by (Area, RecordKey). Each Claim hands out one record and fails if that record is
 * missing or has already been claimed. After all claims are made, RequireAllClaimed fails if any
 * stored record was never claimed.
 */
using System.Collections.Immutable;
using Elvoro.Persistence.Assets;

namespace Elvoro.Persistence.Sqlite;

public sealed record ProjectStoreMetadata(
    ProjectStoreIdentity Identity,
    int ProjectFormatVersion,
    long SaveGeneration,
    ImmutableArray<byte> ContentRootHash,
    DateTimeOffset CreatedUtc,
    DateTimeOffset SavedUtc);

public sealed class ProjectRecordCatalog
{
    private readonly Dictionary<(ProjectRecordArea Area, string RecordKey), ProjectRecord> _records;
    private readonly ProjectRecord[] _orderedRecords;
    private readonly HashSet<(ProjectRecordArea Area, string RecordKey)> _claimed = [];

    internal ProjectRecordCatalog(IEnumerable<ProjectRecord> records)
    {
        // ToDictionary throws if two incoming records share the same (Area, RecordKey), so every
        // address in the catalog is unique.
        _records = records.ToDictionary(static record => (record.Area, record.RecordKey));
        // Sorting by Area and then by ordinal key gives Records a stable order that does not
        // depend on the input order.
        _orderedRecords = _records.Values
            .OrderBy(static record => record.Area)
            .ThenBy(static record => record.RecordKey, StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<ProjectRecord> Records => _orderedRecords;

    public ProjectRecord Claim(ProjectRecordArea area, string recordKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordKey);
        var address = (area, recordKey);
        if (!_records.TryGetValue(address, out var record))
            throw new SqliteStoreValidationException($"Required record '{area}/{recordKey}' is missing.");
        // HashSet.Add returns false for an address already in the set, so a second claim of the
        // same record throws.
        if (!_claimed.Add(address))
            throw new SqliteStoreValidationException($"Record '{area}/{recordKey}' was claimed more than once.");
        return record;
    }

    public void RequireAllClaimed()
    {
        var unclaimed = _records.Keys.Where(address => !_claimed.Contains(address)).ToArray();
        if (unclaimed.Length == 0) return;
        // The same sort is used so that the reported record is deterministic: with unclaimed
        // (2,"a") and (1,"z"), the error names 1/z.
        var first = unclaimed.OrderBy(static address => address.Area)
            .ThenBy(static address => address.RecordKey, StringComparer.Ordinal).First();
        throw new SqliteStoreValidationException(
            $"Stored record '{first.Area}/{first.RecordKey}' is not owned by the current project format.");
    }
}

public sealed record StrictProjectStoreReadResult(
    ProjectStoreMetadata Metadata,
    ProjectRecordCatalog Catalog,
    ImmutableArray<AssetFileReference> CommittedAssets,
    string? ProjectTitle);
