using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Elvoro.Persistence.IO;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Opens Elvoro SQLite connections under one explicit atomic-file access discipline.
/// </summary>
public static class SqliteConnectionFactory
{
    /// <summary>
    /// Opens the database writable, creating it only when allowed by the caller.
    /// </summary>
    /// <remarks>
    /// Writable sessions pin <c>journal_mode=DELETE</c> and a private cache for the canonical single handle.
    /// </remarks>
    public static SqliteConnection OpenWritable(string databasePath, bool createIfMissing = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // ReadWriteCreate is used only when the caller allows creating a missing file; otherwise a
        // missing file fails to open.
        SqliteConnection connection = Open(databasePath, createIfMissing
            ? SqliteOpenMode.ReadWriteCreate
            : SqliteOpenMode.ReadWrite);

        try
        {
            ExecutePolicy(connection, includeWritePolicy: true);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens an already-materialized database in read-only mode.
    /// </summary>
    /// <remarks>
    /// Never requests file creation.
    /// </remarks>
    public static SqliteConnection OpenReadOnly(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        SqliteConnection connection = Open(databasePath, SqliteOpenMode.ReadOnly);

        try
        {
            ExecutePolicy(connection, includeWritePolicy: false);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    // Opens writable without applying any policy, so strict revalidation can run before the write policy is applied.
    internal static SqliteConnection OpenWritableForValidation(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        return Open(databasePath, SqliteOpenMode.ReadWrite);
    }

    internal static void ApplyWritablePolicy(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        ExecutePolicy(connection, includeWritePolicy: true);
    }

    // Pooling is disabled because explicit sharing handles, not provider eviction, bound process ownership.
    // Foreign keys are enabled per connection by the policy PRAGMAs.
    private static SqliteConnection Open(string databasePath, SqliteOpenMode mode)
    {
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = ToNativeDataSource(databasePath),
            Mode = mode,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };

        SqliteConnection connection = new(builder.ToString());
        connection.Open();
        return connection;
    }

    // Full path; on Windows converted to the extended form unless it already is one.
    internal static string ToNativeDataSource(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        string fullPath = Path.GetFullPath(databasePath);
        // Non-Windows paths and paths already in the \\?\ form are returned unchanged.
        if (!OperatingSystem.IsWindows() || fullPath.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return fullPath;
        }

        return WindowsNativePath.ToExtended(fullPath);
    }

    // PRAGMAs must be applied per connection at open time. WAL is deliberately absent from the write policy.
    private static void ExecutePolicy(SqliteConnection connection, bool includeWritePolicy)
    {
        using SqliteCommand command = connection.CreateCommand();

        if (includeWritePolicy)
        {
            command.CommandText = "PRAGMA journal_mode = DELETE;";
            // SQLite returns the mode actually in effect, which can differ from the one requested,
            // so the result is checked rather than assumed.
            string? journalMode = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (!string.Equals(journalMode, "delete", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqliteStoreValidationException(
                    "SQLite journal policy could not be set to DELETE (effective mode: " + (journalMode ?? "unknown") + ").");
            }
        }

        // The read-only policy leaves out journal_mode and synchronous, which only matter for
        // writes; busy_timeout is 5000 ms in both.
        command.CommandText = includeWritePolicy
            ? $"PRAGMA synchronous = FULL;\nPRAGMA foreign_keys = ON;\nPRAGMA busy_timeout = {5_000};\nPRAGMA trusted_schema = OFF;"
            : $"PRAGMA foreign_keys = ON;\nPRAGMA busy_timeout = {5_000};\nPRAGMA trusted_schema = OFF;";
        command.ExecuteNonQuery();
    }
}
