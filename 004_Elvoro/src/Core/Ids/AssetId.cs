namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a image asset.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<AssetId>))]
public readonly record struct AssetId(Guid Value) : IEntityId<AssetId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset AssetId.
    /// </summary>
    public static readonly AssetId None = new(Guid.Empty);
    public static AssetId New() => new(Guid.NewGuid());
    public static AssetId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(AssetId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
