using Elvoro.AppDomain.Project;
using Elvoro.Persistence.Assets;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Strictly loaded project plus the exact store admission for a later writable session.
/// </summary>
public sealed record SqliteProjectLoadResult(
    ProjectManager Project,
    ProjectStoreMetadata Metadata,
    ProjectStoreAdmission Admission,
    VerifiedAssetFileSet AssetFiles);
