/*
 * Gives projects a dedicated Guid-backed key type, serialized to JSON through
 * EntityIdJsonConverter.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for projects.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<ProjectId>))]
public readonly record struct ProjectId(Guid Value) : IEntityId<ProjectId>
{
    public static readonly ProjectId None = new(Guid.Empty);

    public static ProjectId New() => new(Guid.NewGuid());
    /// <summary>
    /// Does no validation and gives the same result as calling the positional constructor with that
    /// Guid.
    /// </summary>
    public static ProjectId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Delegates to Guid.CompareTo, giving a total order over ids that is consistent with record
    /// equality.
    /// </summary>
    public int CompareTo(ProjectId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
