/*
 * Wraps a Guid so annotation keys can't be mixed with other entity keys; the record struct
 * compares by Value, and JSON goes through the converter named on the type.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for annotations.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<AnnotationId>))]
public readonly record struct AnnotationId(Guid Value) : IEntityId<AnnotationId>
{
    public static readonly AnnotationId None = new(Guid.Empty);

    public static AnnotationId New() => new(Guid.NewGuid());
    public static AnnotationId FromGuid(Guid value) => new(value);

    public int CompareTo(AnnotationId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
