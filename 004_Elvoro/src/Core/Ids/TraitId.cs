/*
 * Trait identifier over a Guid. None wraps Guid.Empty, while New produces a fresh random value for
 * each call.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<TraitId>))]
public readonly record struct TraitId(Guid Value) : IEntityId<TraitId>
{
    public static readonly TraitId None = new(Guid.Empty);
    public static TraitId New() => new(Guid.NewGuid());
    public static TraitId FromGuid(Guid value) => new(value);

    public int CompareTo(TraitId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
