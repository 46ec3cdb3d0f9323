/*
 * Scene identifier: a readonly record struct holding one Guid, with equality and hashing taken
 * from that Guid.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<SceneId>))]
public readonly record struct SceneId(Guid Value) : IEntityId<SceneId>
{
    public static readonly SceneId None = new(Guid.Empty);
    public static SceneId New() => new(Guid.NewGuid());
    public static SceneId FromGuid(Guid value) => new(value);

    public int CompareTo(SceneId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
