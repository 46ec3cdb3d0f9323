/*
 * Outcome identifier around a Guid, serialized to JSON as the bare Guid string through
 * EntityIdJsonConverter and compared by Guid order.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<OutcomeId>))]
public readonly record struct OutcomeId(Guid Value) : IEntityId<OutcomeId>
{
    public static readonly OutcomeId None = new(Guid.Empty);
    public static OutcomeId New() => new(Guid.NewGuid());
    public static OutcomeId FromGuid(Guid value) => new(value);

    public int CompareTo(OutcomeId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
