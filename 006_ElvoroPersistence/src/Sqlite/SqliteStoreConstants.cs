namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// These names and numbers are written into or looked up in project files on disk, so changing one
/// stops existing projects from being found or accepted.
/// </summary>
public static class SqliteStoreConstants
{
    /// <summary>
    /// The main database file within the project folder.
    /// </summary>
    public const string DatabaseFileName = "project.elvoro";
    public const string AssetsDirectoryName = "assets";
    /// <summary>
    /// A private folder that holds the lease file.
    /// </summary>
    public const string PrivateDirectoryName = ".elvoro";
    public const string LeaseFileName = "lock";
    /// <summary>
    /// The schema version of the database and the project format version count separately; either
    /// may change without the other.
    /// </summary>
    public const int SchemaVersion = 1;
    public const int ProjectFormatVersion = 2;

    /// <summary>
    /// The "application_id" PRAGMA value identifying a project database as this
    /// product's — the decimal form of the bytes "THRL". The value is asserted only, never imposed: a project created by
    /// something else at the bucket path must be refused where it asserted a
    /// different value, which stamping it would make accepted.
    /// </summary>
    public const int ApplicationId = 0x54_48_52_4C;
    /// <summary>
    /// Both connection roles' busy-wait: transaction-control operations retry
    /// SQLITE_BUSY for up to this long.
    /// </summary>
    public const int BusyTimeoutMilliseconds = 5_000;
}
