/*
 * Typed Guid key for metric values; equality, hashing and ordering all come from the wrapped Guid.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for metric values.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<MetricValueId>))]
public readonly record struct MetricValueId(Guid Value) : IEntityId<MetricValueId>
{
    /// <summary>
    /// Shared sentinel; FromGuid(Guid.Empty) compares equal to it because record equality is by
    /// Value.
    /// </summary>
    public static readonly MetricValueId None = new(Guid.Empty);

    public static MetricValueId New() => new(Guid.NewGuid());
    public static MetricValueId FromGuid(Guid value) => new(value);

    public int CompareTo(MetricValueId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
