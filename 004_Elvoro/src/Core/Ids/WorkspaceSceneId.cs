/*
 * Workspace scene identifier wrapping a Guid, distinct at compile time from SceneId and
 * PotentialSceneId although all three hold the same kind of value.
 */
namespace Elvoro.Core.Ids;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EntityIdJsonConverter<WorkspaceSceneId>))]
public readonly record struct WorkspaceSceneId(Guid Value) : IEntityId<WorkspaceSceneId>
{
    public static readonly WorkspaceSceneId None = new(Guid.Empty);
    public static WorkspaceSceneId New() => new(Guid.NewGuid());
    public static WorkspaceSceneId FromGuid(Guid value) => new(value);

    public int CompareTo(WorkspaceSceneId other) => Value.CompareTo(other.Value);

    public override string ToString() => Value.ToString();
}
