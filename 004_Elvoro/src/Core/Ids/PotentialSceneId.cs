/*
 * Gives potential scenes a separate Guid-backed id type, so the compiler rejects passing one where
 * a SceneId or WorkspaceSceneId is expected.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<PotentialSceneId>))]
public readonly record struct PotentialSceneId(Guid Value) : IEntityId<PotentialSceneId>
{
    public static readonly PotentialSceneId None = new(Guid.Empty);
    public static PotentialSceneId New() => new(Guid.NewGuid());
    public static PotentialSceneId FromGuid(Guid value) => new(value);

    public int CompareTo(PotentialSceneId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
