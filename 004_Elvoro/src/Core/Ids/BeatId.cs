/*
 * Gives beats their own Guid-backed key type with value equality and ordering.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for beats.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<BeatId>))]
public readonly record struct BeatId(Guid Value) : IEntityId<BeatId>
{
    public static readonly BeatId None = new(Guid.Empty);

    public static BeatId New() => new(Guid.NewGuid());
    public static BeatId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by Guid.CompareTo, so the sort order of ids from New() is unrelated to when they were
    /// created.
    /// </summary>
    public int CompareTo(BeatId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
