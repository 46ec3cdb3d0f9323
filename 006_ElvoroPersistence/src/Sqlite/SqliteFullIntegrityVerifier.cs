/*
 * Runs SQLite's full integrity check over a read-only connection and accepts the database only
 * when the check returns exactly one row reading "ok". Any other answer, or a provider error,
 * becomes a SqliteStoreValidationException.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Full integrity verification of a canonical database through a read-only connection.
/// </summary>
internal static class SqliteFullIntegrityVerifier
{
    internal static void Verify(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        try
        {
            using SqliteConnection connection = SqliteConnectionFactory.OpenReadOnly(databasePath);

            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";

            using SqliteDataReader reader = command.ExecuteReader();
            // A clean database yields a single "ok" row, so a row count of zero also fails below.
            int resultCount = 0;
            while (reader.Read())
            {
                resultCount++;
                if (!string.Equals(reader.GetString(0), "ok", StringComparison.Ordinal))
                {
                    throw new SqliteStoreValidationException("SQLite full integrity check failed.");
                }
            }

            if (resultCount != 1)
            {
                throw new SqliteStoreValidationException("SQLite full integrity check did not return one canonical result.");
            }
        }
        catch (SqliteStoreValidationException)
        {
            // Rethrows validation failures unchanged so they are not wrapped as provider errors.
            throw;
        }
        catch (SqliteException ex)
        {
            // Wraps provider errors such as open or read failures into the store's validation
            // type; other exception types pass through unchanged.
            throw new SqliteStoreValidationException("SQLite full integrity check could not complete.", ex);
        }
    }
}
