/*
 * Saves and restores PotentialScene, which wraps a SceneData stored by id. Extract looks the
 * SceneData up in the ObjectPool, so it must already be registered, and throws
 * SqliteStoreValidationException when it is not. The new PotentialScene is then registered under
 * its own id.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Scenes;

/// <summary>Optional SceneData link.</summary>
internal sealed class PotentialSceneSerializer : EntitySerializer<PotentialScene, PotentialSceneDto>
{
    public override int Layer => 15;
    public override string RecordKind => "entity.potential-scene";

    protected override PotentialSceneDto Serialize(PotentialScene domain) => new()
    {
        Id = domain.Id.Value,
        SceneDataId = domain.Data.Id.Value
    };

    protected override PotentialScene Extract(PotentialSceneDto dto, ObjectPool pool)
    {
        // Each PotentialScene receives the pooled SceneData instance for its id, so several
        // potentials naming the same id share one SceneData object.
        if (!pool.TryGet(dto.SceneDataId, out SceneData? data))
            throw new SqliteStoreValidationException($"PotentialScene {dto.Id} references missing SceneData {dto.SceneDataId}.");
        PotentialScene potential = new(new PotentialSceneId(dto.Id), data);
        pool.Register(potential.Id.Value, potential);
        return potential;
    }

    protected override IEnumerable<PotentialScene> CollectFrom(ProjectManager project) =>
        ProjectSerializer.PersistableGraph.AllPotentialLinks(project);
}
