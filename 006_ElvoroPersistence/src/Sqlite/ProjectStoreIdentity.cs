#nullable enable

using Elvoro.Core.Ids;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Names one project store together with its storage lineage.
/// </summary>
/// <param name="ProjectId">The stable document identity.</param>
/// <param name="StoreInstanceId">The physical store lineage identity.</param>
public readonly record struct ProjectStoreIdentity(ProjectId ProjectId, StoreInstanceId StoreInstanceId);
