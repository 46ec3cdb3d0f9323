using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Reads one committed project store strictly: the database must carry this product's
/// application id and schema version, exactly the canonical schema, one metadata row of the
/// current format, records whose payload hashes match their bytes, and a content root hash that
/// matches the records. Any deviation is a <see cref="SqliteStoreValidationException"/>.
/// </summary>
internal static class StrictProjectRecordReader
{
    /// <summary>
    /// Opens the database read-only for the duration of the read.
    /// </summary>
    internal static StrictProjectStoreReadResult Read(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // A missing file is reported as a validation error before any connection is attempted.
        if (!File.Exists(databasePath))
            throw new SqliteStoreValidationException("The project database does not exist.");

        try
        {
            using var connection = SqliteConnectionFactory.OpenReadOnly(databasePath);
            return Read(connection);
        }
        catch (SqliteException exception)
        {
            throw new SqliteStoreValidationException("The project database could not be read.", exception);
        }
    }

    /// <summary>
    /// Reads through an already open connection inside one read transaction, so the metadata and
    /// the records come from the same committed state.
    /// </summary>
    internal static StrictProjectStoreReadResult Read(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        try
        {
            // With a deferred transaction, the read snapshot starts at the first statement, and
            // every later query in this method sees that same committed state.
            using var transaction = connection.BeginTransaction(deferred: true);
            RequirePragma(connection, transaction, "application_id", SqliteStoreConstants.ApplicationId);
            RequirePragma(connection, transaction, "user_version", SqliteStoreConstants.SchemaVersion);
            SqliteSchema.ValidateVersionOne(connection, transaction);

            ProjectStoreMetadata metadata = ReadMetadata(connection, transaction);
            ImmutableArray<ProjectRecord> records = ReadRecords(connection, transaction);
            // The commit only ends the read snapshot; the hashing and extraction below work on the
            // records already held in memory.
            transaction.Commit();

            // The hash is recomputed from the format version and the records in the query's Area,
            // RecordKey order. It does not involve the identity or the timestamps, so rewriting
            // those leaves it valid.
            ImmutableArray<byte> rootHash = ProjectContentHasher.ComputeRootHash(metadata.ProjectFormatVersion, records);
            if (!rootHash.AsSpan().SequenceEqual(metadata.ContentRootHash.AsSpan()))
                throw new SqliteStoreValidationException("The stored content root hash does not match the stored records.");

            // Only records of kind "asset.file" are decoded into asset references; any exception
            // from the codec is not caught here.
            ImmutableArray<AssetFileReference> assets = records
                .Where(static record => string.Equals(record.Kind, "asset.file", StringComparison.Ordinal))
                .Select(AssetIntegrityRecordCodec.Extract)
                .ToImmutableArray();

            return new StrictProjectStoreReadResult(
                metadata,
                new ProjectRecordCatalog(records),
                assets,
                ReadProjectTitle(records));
        }
        catch (SqliteException exception)
        {
            throw new SqliteStoreValidationException("The project database could not be read.", exception);
        }
    }

    private static void RequirePragma(SqliteConnection connection, SqliteTransaction transaction, string pragma, long expected)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"PRAGMA {pragma};";
        // ExecuteScalar returns a boxed integer, so it is normalized to long before the
        // comparison.
        long actual = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (actual != expected)
            throw new SqliteStoreValidationException($"The database {pragma} {actual} is not this product's project store.");
    }

    private static ProjectStoreMetadata ReadMetadata(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT Singleton, ProjectId, StoreInstanceId, ProjectFormatVersion, SaveGeneration,
                   ContentRootHash, CreatedUtc, SavedUtc
            FROM ProjectMeta;
            """;
        using var reader = command.ExecuteReader();
        // An empty ProjectMeta table fails here; a second row is caught after the first row has
        // been fully validated.
        if (!reader.Read())
            throw new SqliteStoreValidationException("The project store has no committed metadata.");

        // The Singleton column must hold 1, matching the WHERE Singleton = 1 used when the store
        // identity is rewritten.
        if (reader.GetInt64(0) != 1)
            throw new SqliteStoreValidationException("The project metadata row is not the singleton.");
        var projectId = ParseCanonicalGuid(reader.GetString(1), "project");
        var storeInstanceId = ParseCanonicalGuid(reader.GetString(2), "store");
        int formatVersion = reader.GetInt32(3);
        if (formatVersion != SqliteStoreConstants.ProjectFormatVersion)
            throw new SqliteStoreValidationException($"Project format version {formatVersion} is not supported.");
        long generation = reader.GetInt64(4);
        // The generation is accepted only from 1 up to long.MaxValue minus 1, so both 0 and
        // long.MaxValue are rejected.
        if (generation is <= 0 or long.MaxValue)
            throw new SqliteStoreValidationException("The project save generation is out of range.");
        byte[] rootHash = (byte[])reader.GetValue(5);
        // The stored digest must be exactly HashLength bytes before it can be compared with the
        // recomputed one.
        if (rootHash.Length != ProjectContentHasher.HashLength)
            throw new SqliteStoreValidationException("The content root hash is not a SHA-256 digest.");
        var created = ParseTimestamp(reader.GetString(6));
        var saved = ParseTimestamp(reader.GetString(7));

        if (reader.Read())
            throw new SqliteStoreValidationException("The project metadata contains more than one row.");

        return new ProjectStoreMetadata(
            new ProjectStoreIdentity(new Elvoro.Core.Ids.ProjectId(projectId), new StoreInstanceId(storeInstanceId)),
            formatVersion,
            generation,
            ImmutableArray.Create(rootHash),
            created,
            saved);
    }

    private static ImmutableArray<ProjectRecord> ReadRecords(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT Area, RecordKey, Kind, EntityId, Payload, PayloadHash
            FROM Records
            ORDER BY Area, RecordKey;
            """;
        using var reader = command.ExecuteReader();
        var records = ImmutableArray.CreateBuilder<ProjectRecord>();
        while (reader.Read())
        {
            long area = reader.GetInt64(0);
            // The range check must come before the int cast. An unchecked cast of 4294967296 gives
            // 0, which would otherwise pass Enum.IsDefined as a valid area.
            if (area is < 0 or > int.MaxValue || !Enum.IsDefined((ProjectRecordArea)(int)area))
                throw new SqliteStoreValidationException($"A stored record names unknown area {area}.");
            string recordKey = reader.GetString(1);
            string kind = reader.GetString(2);
            // EntityId is the only nullable column read here; every other column is read as
            // non-null.
            string? entityId = reader.IsDBNull(3) ? null : reader.GetString(3);
            byte[] payload = (byte[])reader.GetValue(4);
            byte[] payloadHash = (byte[])reader.GetValue(5);
            // The stored digest must be the digest of the stored bytes; a flipped byte in either
            // fails here rather than loading silently altered content.
            if (!SHA256.HashData(payload).AsSpan().SequenceEqual(payloadHash))
                throw new SqliteStoreValidationException($"Stored record '{(ProjectRecordArea)(int)area}/{recordKey}' does not match its payload hash.");

            // An ArgumentException from the ProjectRecord constructor means the stored key, kind
            // or entity id is unacceptable, and it is reported as a validation error naming the
            // record key.
            try
            {
                records.Add(new ProjectRecord((ProjectRecordArea)(int)area, recordKey, kind, entityId, payload, payloadHash));
            }
            catch (ArgumentException exception)
            {
                throw new SqliteStoreValidationException($"Stored record '{recordKey}' has invalid catalog metadata.", exception);
            }
        }

        return records.ToImmutable();
    }

    /// <summary>
    /// The title shown for a store without opening it fully: the active workspace's name, or the
    /// first workspace's. Null when the workspace manifest is absent or unreadable.
    /// </summary>
    private static string? ReadProjectTitle(ImmutableArray<ProjectRecord> records)
    {
        // Only the Live area's workspace manifest counts; a record with the same key in another
        // area is ignored.
        var manifest = records.FirstOrDefault(static record =>
            record.Area == ProjectRecordArea.Live
            && string.Equals(record.RecordKey, ProjectRecordKeys.WorkspaceManifest, StringComparison.Ordinal));
        if (manifest is null)
            return null;

        try
        {
            var dto = JsonSerializer.Deserialize<WorkspaceManagerDto>(manifest.Payload.AsSpan(), CanonicalJson.Options);
            // The active workspace is matched by id, falling back to the first entry. A null DTO
            // or an empty list yields null.
            var workspace = dto?.Workspaces.FirstOrDefault(entry => entry.Id == dto.ActiveWorkspaceId)
                ?? dto?.Workspaces.FirstOrDefault();
            // A blank or whitespace-only name gives no title rather than an empty one.
            return string.IsNullOrWhiteSpace(workspace?.Name) ? null : workspace.Name;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A GUID is accepted only when it parses in "D" form, is not all zeros, and equals its own
    /// re-formatting. For example, an uppercase string parses, but ToString("D") gives lowercase,
    /// so it is rejected.
    /// </summary>
    private static Guid ParseCanonicalGuid(string value, string name) =>
        Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty && string.Equals(value, id.ToString("D"), StringComparison.Ordinal)
            ? id
            : throw new SqliteStoreValidationException($"The stored {name} identity is not a canonical GUID.");

    /// <summary>
    /// Only the exact round-trip "O" form is accepted, the form AssignStoreIdentity writes with
    /// ToString("O").
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : throw new SqliteStoreValidationException("A stored project timestamp is not in round-trip form.");
}
