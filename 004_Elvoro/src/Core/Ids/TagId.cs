/*
 * Tag identifier wrapping a Guid. Sorting uses Guid.CompareTo, and ToString yields the bare Guid.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<TagId>))]
public readonly record struct TagId(Guid Value) : IEntityId<TagId>
{
    public static readonly TagId None = new(Guid.Empty);
    public static TagId New() => new(Guid.NewGuid());
    public static TagId FromGuid(Guid value) => new(value);

    public int CompareTo(TagId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
