using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Elvoro.Persistence.Sqlite;

public static class SqliteSchema
{
    private const string CreateSchemaSql =
        "CREATE TABLE ProjectMeta (\n" +
        "    Singleton              INTEGER PRIMARY KEY CHECK (Singleton = 1),\n" +
        "    ProjectId              TEXT NOT NULL,\n" +
        "    StoreInstanceId        TEXT NOT NULL,\n" +
        "    ProjectFormatVersion   INTEGER NOT NULL,\n" +
        "    SaveGeneration         INTEGER NOT NULL,\n" +
        "    ContentRootHash        BLOB NOT NULL,\n" +
        "    CreatedUtc             TEXT NOT NULL,\n" +
        "    SavedUtc               TEXT NOT NULL\n" +
        ");\n\n" +
        "CREATE TABLE Records (\n" +
        "    Area                    INTEGER NOT NULL,\n" +
        "    RecordKey               TEXT NOT NULL,\n" +
        "    Kind                    TEXT NOT NULL,\n" +
        "    EntityId                TEXT NULL,\n" +
        "    Payload                 BLOB NOT NULL,\n" +
        "    PayloadHash             BLOB NOT NULL,\n" +
        "    PRIMARY KEY (Area, RecordKey)\n" +
        ");\n\n" +
        "CREATE INDEX IX_Records_Area_Kind\n" +
        "    ON Records (Area, Kind);";

    public static void CreateVersionOne(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The check happens here because BeginTransaction needs an open connection, so a closed
        // one fails early with a clear message.
        if (connection.State != System.Data.ConnectionState.Open)
            throw new InvalidOperationException("The SQLite connection must be open.");

        // If any statement throws before Commit, disposing the uncommitted transaction rolls back
        // the DDL.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = CreateSchemaSql;
        // The single CommandText holds three statements, which Microsoft.Data.Sqlite runs in
        // sequence.
        command.ExecuteNonQuery();
        command.CommandText =
            $"PRAGMA application_id = {1414025804}; " +
            $"PRAGMA user_version = {1};";
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// The caller's transaction must be attached to the command, because Microsoft.Data.Sqlite
    /// rejects commands that leave out an active transaction on the connection.
    /// </summary>
    internal static void ValidateVersionOne(SqliteConnection connection, SqliteTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // This spacing differs from CreateSchemaSql, but normalization makes the two match. For
        // example, "ProjectMeta (\n    Singleton" and "ProjectMeta ( Singleton" both become
        // "ProjectMeta ( Singleton".
        var expectedObjects = new Dictionary<(string Type, string Name, string TableName), string>
        {
            [("table", "ProjectMeta", "ProjectMeta")] =
                "CREATE TABLE ProjectMeta ( " +
                "Singleton INTEGER PRIMARY KEY CHECK (Singleton = 1), " +
                "ProjectId TEXT NOT NULL, " +
                "StoreInstanceId TEXT NOT NULL, " +
                "ProjectFormatVersion INTEGER NOT NULL, " +
                "SaveGeneration INTEGER NOT NULL, " +
                "ContentRootHash BLOB NOT NULL, " +
                "CreatedUtc TEXT NOT NULL, " +
                "SavedUtc TEXT NOT NULL )",
            [("table", "Records", "Records")] =
                "CREATE TABLE Records ( Area INTEGER NOT NULL, RecordKey TEXT NOT NULL, Kind TEXT NOT NULL, " +
                "EntityId TEXT NULL, Payload BLOB NOT NULL, PayloadHash BLOB NOT NULL, PRIMARY KEY (Area, RecordKey) )",
            [("index", "IX_Records_Area_Kind", "Records")] = "CREATE INDEX IX_Records_Area_Kind ON Records (Area, Kind)"
        };

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The prefix filter skips SQLite's internal objects, such as the sqlite_autoindex entry
        // created for the composite Records primary key.
        command.CommandText = "SELECT type, name, tbl_name, sql\nFROM sqlite_schema\nWHERE substr(name, 1, 7) <> 'sqlite_'\nORDER BY type, name;";
        using var reader = command.ExecuteReader();
        var actualObjects = new Dictionary<(string Type, string Name, string TableName), string>();
        while (reader.Read())
        {
            var key = (reader.GetString(0), reader.GetString(1), reader.GetString(2));
            // An internal object with NULL sql becomes an empty string, which cannot match any
            // expected definition.
            var sql = reader.IsDBNull(3) ? string.Empty : reader.GetString(3);
            if (!actualObjects.TryAdd(key, NormalizeSchemaSql(sql)))
                throw new SqliteStoreValidationException("SQLite schema contains duplicate persistent objects.");
        }
        // The count check catches extra objects such as added triggers or indexes, and the Any
        // check catches missing or altered ones; the ordinal comparison means differences in case
        // also count.
        if (actualObjects.Count != expectedObjects.Count ||
            expectedObjects.Any(expected => !actualObjects.TryGetValue(expected.Key, out var actualSql) ||
                !string.Equals(actualSql, NormalizeSchemaSql(expected.Value), StringComparison.Ordinal)))
            throw new SqliteStoreValidationException("SQLite physical schema does not exactly match the canonical version-one schema.");
    }

    /// <summary>
    /// A null separator splits on any whitespace and dropping empty entries collapses runs of it,
    /// so "X\n    ON Records (Area, Kind);" becomes "X ON Records (Area, Kind)".
    /// </summary>
    private static string NormalizeSchemaSql(string value)
        => string.Join(' ', value.Trim().TrimEnd(';').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
