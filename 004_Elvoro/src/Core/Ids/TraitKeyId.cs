/*
 * Trait key identifier around one Guid, with Guid-based ordering and a JSON form that is just the
 * Guid string.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<TraitKeyId>))]
public readonly record struct TraitKeyId(Guid Value) : IEntityId<TraitKeyId>
{
    public static readonly TraitKeyId None = new(Guid.Empty);
    public static TraitKeyId New() => new(Guid.NewGuid());
    public static TraitKeyId FromGuid(Guid value) => new(value);

    public int CompareTo(TraitKeyId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
