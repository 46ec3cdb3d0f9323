namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a map image.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<MapImageId>))]
public readonly record struct MapImageId(Guid Value) : IEntityId<MapImageId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset MapImageId.
    /// </summary>
    public static readonly MapImageId None = new(Guid.Empty);
    public static MapImageId New() => new(Guid.NewGuid());
    public static MapImageId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(MapImageId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
