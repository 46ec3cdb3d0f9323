/*
 * Exception raised when a SQLite project store fails validation, optionally wrapping an underlying
 * cause.
 */
namespace Elvoro.Persistence.Sqlite;

public sealed class SqliteStoreValidationException : Exception
{
    public SqliteStoreValidationException(string message)
        : base(message)
    {
    }

    public SqliteStoreValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
