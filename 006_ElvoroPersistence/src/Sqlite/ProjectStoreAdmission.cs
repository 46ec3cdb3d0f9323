using System.IO;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Opaque proof that one strict load observed one exact store identity and generation.
/// </summary>
public sealed class ProjectStoreAdmission
{
    internal ProjectStoreAdmission(string databasePath, ProjectStoreMetadata metadata)
    {
        // Stored as a full path so OpenExisting can compare it with its own normalized path.
        DatabasePath = Path.GetFullPath(databasePath);
        Metadata = metadata;
    }

    internal string DatabasePath { get; }

    internal ProjectStoreMetadata Metadata { get; }
}
