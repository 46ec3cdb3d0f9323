/*
 * Marker identifier over a Guid: New draws a random Guid, FromGuid wraps an existing one, and None
 * wraps Guid.Empty.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<MarkerId>))]
public readonly record struct MarkerId(Guid Value) : IEntityId<MarkerId>
{
    public static readonly MarkerId None = new(Guid.Empty);
    public static MarkerId New() => new(Guid.NewGuid());
    public static MarkerId FromGuid(Guid value) => new(value);

    public int CompareTo(MarkerId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
