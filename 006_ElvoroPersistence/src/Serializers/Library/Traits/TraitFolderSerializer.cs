/*
 * Saves and restores trait folders, which hold traits and nested trait folders. Serialize writes
 * each folder's name, its icon fields and its children as kind-plus-id references. Extract
 * rebuilds a folder with no children and registers it in the pool. WireCore later fills in the
 * children by resolving those references against the pool. CollectFrom finds every folder to save
 * by walking down from the folders owned by tag types and tags, both live and in the recycle bin.
 */
using System.Collections.Immutable;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Persistence.Dtos.Library.Traits;
using Elvoro.Persistence.Dtos.Shared.Kinds;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Library.Traits;

internal sealed class TraitFolderSerializer : EntitySerializer<TraitFolder, TraitFolderDto>
{
    /// <summary>
    /// Layer 2, above the trait-key folder serializer (1) and the trait key serializer (0).
    /// </summary>
    public override int Layer => 2;

    public override string RecordKind => "entity.trait-folder";

    protected override TraitFolderDto Serialize(TraitFolder domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconColorHex = domain.IconColorHex,
        IconAssetId = domain.IconAssetId,
        Items = domain.Items.Items.Select(item => item switch
        {
            Trait trait => new TagItemRefDto
            {
                Kind = TagItemKind.Trait,
                Id = trait.Id.Value,
            },
            TraitFolder folder => new TagItemRefDto
            {
                Kind = TagItemKind.TraitFolder,
                Id = folder.Id.Value,
            },
            _ => throw new InvalidOperationException($"Unknown ITagItem: {item.GetType().Name}"),
        }).ToList(),
    };

    protected override TraitFolder Extract(TraitFolderDto dto, ObjectPool pool)
    {
        // The stack starts empty because children are attached later by WireCore, once both traits
        // and trait folders are in the pool.
        var items = TrackFactory.NewIdentityStack<ITagItem>();
        var entity = new TraitFolder(new TraitFolderId(dto.Id), dto.Name, items);
        FolderIconWiring.ApplyIcon(entity, dto.Id, "TraitFolder", dto.IconGlyph, dto.IconWeight, dto.IconColorHex, dto.IconAssetId, pool);
        // Registering under the raw Guid lets a parent folder's WireCore find this folder when it
        // resolves a TraitFolder reference with the same id.
        pool.Register(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// There is one set per serializer instance, and it is handed to every Wire call, so what it
    /// holds carries over from one folder to the next.
    /// </summary>
    private readonly HashSet<Guid> _wiredChildIds = [];

    /// <summary>
    /// Attaches traits and subfolders, in stored order, once both kinds are in the pool.
    /// </summary>
    protected override void WireCore(TraitFolderDto dto, TraitFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef.Kind switch
            {
                TagItemKind.Trait => FolderChildWiring.Resolved<ITagItem>(
                    pool.TryGetNullable<Trait>(childRef.Id), nameof(Trait)),
                TagItemKind.TraitFolder => FolderChildWiring.Resolved<ITagItem>(
                    pool.TryGetNullable<TraitFolder>(childRef.Id), nameof(TraitFolder)),
                _ => FolderChildWiring.UnknownKind<ITagItem>(),
            }, decoder);

    protected override IEnumerable<TraitFolder> CollectFrom(ProjectManager project)
    {
        // Roots come from four sources: each tag type's default folder, each tag's trait folder,
        // and the same two for tag types and tags sitting in the library recycle bin. Because of
        // this, folders belonging to recycled items are saved too.
        var registry = project.LibraryManager.Registry;
        var roots = registry.Types.Items
            .Select(tagType => tagType.DefaultFolder)
            .Concat(registry.Tags.Items.Select(tag => tag.TraitFolder))
            .Concat(project.LibraryRecycleBin.Items.Items.OfType<TagType>().Select(tagType => tagType.DefaultFolder))
            .Concat(project.LibraryRecycleBin.Items.Items.OfType<BaseTag>().Select(tag => tag.TraitFolder));
        // Only TraitFolder children are followed, so subfolders at any depth are reached and Trait
        // children are skipped. Each folder is identified by its Guid.
        return ReferenceIdentityTraversal.BreadthFirst(
            roots,
            folder => folder.Items.Items.OfType<TraitFolder>(),
            folder => folder.Id.Value,
            entityDescription: "trait folder");
    }
}
