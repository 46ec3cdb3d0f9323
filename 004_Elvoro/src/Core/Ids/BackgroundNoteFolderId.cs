namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

/// <summary>
/// Strongly-typed identifier for a background note folder.
/// </summary>
[JsonConverter(typeof(EntityIdJsonConverter<BackgroundNoteFolderId>))]
public readonly record struct BackgroundNoteFolderId(Guid Value) : IEntityId<BackgroundNoteFolderId>
{
    /// <summary>
    /// Wraps Guid.Empty; compares equal to an unset BackgroundNoteFolderId.
    /// </summary>
    public static readonly BackgroundNoteFolderId None = new(Guid.Empty);
    public static BackgroundNoteFolderId New() => new(Guid.NewGuid());
    public static BackgroundNoteFolderId FromGuid(Guid value) => new(value);

    /// <summary>
    /// Orders by the wrapped GUID, so the order carries no meaning beyond that.
    /// </summary>
    public int CompareTo(BackgroundNoteFolderId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
