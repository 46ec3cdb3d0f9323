/*
 * Wraps a Guid as the shift key so shifts keep a type apart from other entity ids.
 */
using System;
using System.Text.Json.Serialization;

namespace Elvoro.Core.Ids;

/// <summary>
/// Strongly-typed identifier for shifts.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<ShiftId>))]
public readonly record struct ShiftId(Guid Value) : IEntityId<ShiftId>
{
    public static readonly ShiftId None = new(Guid.Empty);

    public static ShiftId New() => new(Guid.NewGuid());
    public static ShiftId FromGuid(Guid value) => new(value);

    public int CompareTo(ShiftId other) => Value.CompareTo(other.Value);
    public override string ToString() => Value.ToString();
}
