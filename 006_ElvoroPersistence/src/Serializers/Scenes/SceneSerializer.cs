/*
 * Saves and restores Scene, which pairs a SceneData with an ItemColor. Extract needs the SceneData
 * already in the ObjectPool and registers the Scene so WorkspaceScene records can resolve it.
 * CollectFrom reaches scenes only through workspace scenes.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Scenes;

/// <summary>Graph identity for canonical SceneData instances represented in the scene world.</summary>
internal sealed class SceneSerializer : EntitySerializer<Scene, SceneDto>
{
    public override int Layer => 14;
    public override string RecordKind => "entity.scene";

    protected override SceneDto Serialize(Scene domain) => new()
    {
        Id = domain.Id.Value,
        SceneDataId = domain.Data.Id.Value,
        Color = ItemColorDto.From(domain.Color)
    };

    protected override Scene Extract(SceneDto dto, ObjectPool pool)
    {
        if (!pool.TryGet(dto.SceneDataId, out SceneData? data))
            throw new SqliteStoreValidationException($"Scene {dto.Id} references missing SceneData {dto.SceneDataId}.");
        AppDomain.Workspace.Support.Properties.ItemColor color = ItemColorDto.ToDomain(dto.Color);
        Scene scene = new(new SceneVisualId(dto.Id), data, color);
        pool.Register(scene.Id.Value, scene);
        return scene;
    }

    /// <summary>
    /// WorkspaceSceneSerializer.Extract hands each WorkspaceScene the pooled Scene for its id, so
    /// several placements can hold the same Scene object. The list is therefore passed through
    /// ReferenceIdentityTraversal.Distinct, keyed on the Scene id value under the label "scene".
    /// </summary>
    protected override IEnumerable<Scene> CollectFrom(ProjectManager project) =>
        ProjectSerializer.ReferenceIdentityTraversal.Distinct(
            ProjectSerializer.WorkspacePersistenceGraph.AllScenes(project).Select(workspaceScene => workspaceScene.Scene),
            scene => scene.Id.Value,
            "scene");
}
