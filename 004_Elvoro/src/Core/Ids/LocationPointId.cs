namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a location point placed on a map image.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<LocationPointId>))]
public readonly record struct LocationPointId(Guid Value) : IEntityId<LocationPointId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset LocationPointId.
    /// </summary>
    public static readonly LocationPointId None = new(Guid.Empty);
    public static LocationPointId New() => new(Guid.NewGuid());
    public static LocationPointId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(LocationPointId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
