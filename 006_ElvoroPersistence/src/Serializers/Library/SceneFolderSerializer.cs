/*
 * Converts scene folders to and from entity.scene-folder records and reattaches their children
 * after loading. Serialize turns each folder's items into kind-and-id references. Extract rebuilds
 * the folder with an empty item stack and registers it in the object pool. WireCore later resolves
 * those references against the pool and attaches them in stored order. CollectFrom gathers folders
 * breadth-first from the three scene-position roots of every workspace.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Library;
using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Library;

internal sealed class SceneFolderSerializer
    : EntitySerializer<SceneFolder, SceneFolderDto>
{
    public override int Layer => 10;
    public override string RecordKind => "entity.scene-folder";

    /// <summary>
    /// Items must be SceneData or SceneFolder. Anything else throws InvalidOperationException with
    /// the runtime type name, which aborts the save. References keep the order of
    /// domain.Items.Items.
    /// </summary>
    protected override SceneFolderDto Serialize(SceneFolder domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconColorHex = domain.IconColorHex,
        IconAssetId = domain.IconAssetId,
        Items = domain.Items.Items.Select(item => item switch
        {
            SceneData                               d => new SceneExploreRefDto
            {
                Kind = SceneExploreKind.SceneData,    Id = d.Id.Value
            },
            SceneFolder                             f => new SceneExploreRefDto
            {
                Kind = SceneExploreKind.SceneFolder,  Id = f.Id.Value
            },
            _ => throw new InvalidOperationException(
                $"Unknown ISceneExplore: {item.GetType().Name}")
        }).ToList()
    };

    protected override SceneFolder Extract(SceneFolderDto dto, ObjectPool pool)
    {
        // The item stack starts empty because scene data and subfolders are attached later in
        // WireCore, once both kinds have been extracted into the pool.
        var items = TrackFactory.NewIdentityStack<
            ISceneExplore>();
        var folder = new SceneFolder(new Core.Ids.SceneFolderId(dto.Id),
                                     dto.Name, items);
        FolderIconWiring.ApplyIcon(folder, dto.Id, "SceneFolder",
            dto.IconGlyph, dto.IconWeight, dto.IconColorHex, dto.IconAssetId, pool);
        // The folder is registered under SceneFolder, the type a parent's WireCore looks up for
        // subfolders, and again under ISceneExplore.
        pool.Register<SceneFolder>(folder.Id.Value, folder);
        pool.RegisterAlso<ISceneExplore>(
            folder.Id.Value, folder);
        return folder;
    }

    protected override IEnumerable<SceneFolder> CollectFrom(ProjectManager project)
    {
        // Each workspace contributes three roots: its story, off-screen and potential scene
        // positions. For example, two workspaces give six starting folders. From those roots only
        // SceneFolder items are followed.
        return ReferenceIdentityTraversal.BreadthFirst(
            project.Workspaces.SelectMany(entry => new SceneFolder[]
            {
                entry.StoryScenePosition, entry.OffScreenScenePosition, entry.PotentialScenePosition }),
            folder => folder.Items.Items.OfType<SceneFolder>(),
            folder => folder.Id.Value,
            "scene folder");
    }

    /// <summary>
    /// The set is per serializer instance. The same set is passed to FolderChildWiring.Wire on
    /// every WireCore call, so it spans all scene folders wired by this instance.
    /// </summary>
    private readonly HashSet<Guid> _wiredChildIds = new();

    /// <summary>
    /// Attaches scene data and subfolders, in stored order, once both kinds are in the pool.
    /// </summary>
    protected override void WireCore(SceneFolderDto dto, SceneFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef.Kind switch
            {
                SceneExploreKind.SceneData => FolderChildWiring.Resolved<ISceneExplore>(
                    pool.TryGetNullable<SceneData>(childRef.Id), nameof(SceneData)),
                SceneExploreKind.SceneFolder => FolderChildWiring.Resolved<ISceneExplore>(
                    pool.TryGetNullable<SceneFolder>(childRef.Id), nameof(SceneFolder)),
                _ => FolderChildWiring.UnknownKind<ISceneExplore>(),
            }, decoder);
}
