/*
 * Saves and restores WorkspaceScene, a placement of a Scene with a start and a length. Serialize
 * stores the Scene by id. Extract resolves that id to the Scene already registered in the
 * ObjectPool, throwing SqliteStoreValidationException if it is absent, and then registers the
 * placement under its own id.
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

internal sealed class WorkspaceSceneSerializer : EntitySerializer<WorkspaceScene, WorkspaceSceneDto>
{
    public override int Layer => 16;
    public override string RecordKind => "entity.workspace-scene";

    protected override WorkspaceSceneDto Serialize(WorkspaceScene domain) => new()
    {
        Id = domain.Id.Value,
        SceneId = domain.Scene.Id.Value,
        Start = domain.Start,
        Length = domain.Length
    };

    protected override WorkspaceScene Extract(WorkspaceSceneDto dto, ObjectPool pool)
    {
        if (!pool.TryGet(dto.SceneId, out Scene? scene))
            throw new SqliteStoreValidationException($"WorkspaceScene {dto.Id} references missing Scene {dto.SceneId}.");
        // The constructor takes length before start, the reverse of the DTO's field order.
        // Swapping these arguments would still compile and would silently transpose the two
        // values.
        WorkspaceScene workspaceScene = new(new WorkspaceSceneId(dto.Id), scene, dto.Length, dto.Start);
        pool.Register(workspaceScene.Id.Value, workspaceScene);
        return workspaceScene;
    }

    protected override IEnumerable<WorkspaceScene> CollectFrom(ProjectManager project) =>
        ProjectSerializer.WorkspacePersistenceGraph.AllScenes(project);
}
