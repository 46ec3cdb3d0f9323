/*
 * Tag type identifier, kept as a separate type from TagId even though both wrap a single Guid and
 * serialize identically.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<TagTypeId>))]
public readonly record struct TagTypeId(Guid Value) : IEntityId<TagTypeId>
{
    public static readonly TagTypeId None = new(Guid.Empty);
    public static TagTypeId New() => new(Guid.NewGuid());
    public static TagTypeId FromGuid(Guid value) => new(value);

    public int CompareTo(TagTypeId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
