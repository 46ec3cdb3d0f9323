/*
 * Scene visual identifier over a Guid, created randomly by New or from a stored value by FromGuid,
 * and written to JSON as its Guid string.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<SceneVisualId>))]
public readonly record struct SceneVisualId(Guid Value) : IEntityId<SceneVisualId>
{
    public static readonly SceneVisualId None = new(Guid.Empty);
    public static SceneVisualId New() => new(Guid.NewGuid());
    public static SceneVisualId FromGuid(Guid value) => new(value);

    public int CompareTo(SceneVisualId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
