/*
 * Typed Guid key for format spans, with value equality supplied by the record struct.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for format spans.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<FormatSpanId>))]
public readonly record struct FormatSpanId(Guid Value) : IEntityId<FormatSpanId>
{
    public static readonly FormatSpanId None = new(Guid.Empty);

    public static FormatSpanId New() => new(Guid.NewGuid());
    public static FormatSpanId FromGuid(Guid value) => new(value);

    public int CompareTo(FormatSpanId other) => Value.CompareTo(other.Value);
    /// <summary>
    /// Uses Guid's default "D" format: 32 hex digits in hyphen-separated groups of 8-4-4-4-12, 36
    /// characters long.
    /// </summary>
    public override string ToString() => Value.ToString();
}
