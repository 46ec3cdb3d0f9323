namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a asset folder.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<AssetFolderId>))]
public readonly record struct AssetFolderId(Guid Value) : IEntityId<AssetFolderId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset AssetFolderId.
    /// </summary>
    public static readonly AssetFolderId None = new(Guid.Empty);
    public static AssetFolderId New() => new(Guid.NewGuid());
    public static AssetFolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(AssetFolderId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
