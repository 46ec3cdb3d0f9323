/*
 * Saves and restores trait-key folders, which hold trait keys and nested trait-key folders.
 * Serialize records each child as a kind-plus-id reference. Extract builds the folder with an
 * empty child stack and registers it in the pool. WireCore then attaches the children by looking
 * those ids up in the pool. CollectFrom walks the single tree under the library's trait root.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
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

internal sealed class TraitKeyFolderSerializer : EntitySerializer<TraitKeyFolder, TraitKeyFolderDto>
{
    /// <summary>
    /// Layer 1, between trait keys (0) and trait folders (2).
    /// </summary>
    public override int Layer => 1;

    public override string RecordKind => "entity.trait-key-folder";

    protected override TraitKeyFolderDto Serialize(TraitKeyFolder domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        IconGlyph = domain.IconGlyph,
        IconWeight = domain.IconWeight,
        IconColorHex = domain.IconColorHex,
        IconAssetId = domain.IconAssetId,
        Items = domain.Items.Items.Select(item => item switch
        {
            TraitKey traitKey => new TraitKeyItemRefDto
            {
                Kind = TraitKeyItemKind.TraitKey,
                Id = traitKey.Id.Value,
            },
            TraitKeyFolder folder => new TraitKeyItemRefDto
            {
                Kind = TraitKeyItemKind.TraitKeyFolder,
                Id = folder.Id.Value,
            },
            _ => throw new InvalidOperationException($"Unknown ITraitKeyItem: {item.GetType().Name}"),
        }).ToList(),
    };

    protected override TraitKeyFolder Extract(TraitKeyFolderDto dto, ObjectPool pool)
    {
        // The stack stays empty until WireCore resolves the stored references.
        var items = TrackFactory.NewIdentityStack<ITraitKeyItem>();
        var entity = new TraitKeyFolder(new TraitKeyFolderId(dto.Id), dto.Name, items);
        FolderIconWiring.ApplyIcon(entity, dto.Id, "TraitKeyFolder", dto.IconGlyph, dto.IconWeight, dto.IconColorHex, dto.IconAssetId, pool);
        // The folder is registered by its Guid so that a parent's TraitKeyFolder reference can
        // resolve to it.
        pool.Register(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// This set is shared by every folder this instance wires, since the same set is passed to each
    /// Wire call.
    /// </summary>
    private readonly HashSet<Guid> _wiredChildIds = [];

    /// <summary>
    /// Attaches trait keys and subfolders, in stored order, once both kinds are in the pool.
    /// </summary>
    protected override void WireCore(TraitKeyFolderDto dto, TraitKeyFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef.Kind switch
            {
                TraitKeyItemKind.TraitKey => FolderChildWiring.Resolved<ITraitKeyItem>(
                    pool.TryGetNullable<TraitKey>(childRef.Id), nameof(TraitKey)),
                TraitKeyItemKind.TraitKeyFolder => FolderChildWiring.Resolved<ITraitKeyItem>(
                    pool.TryGetNullable<TraitKeyFolder>(childRef.Id), nameof(TraitKeyFolder)),
                _ => FolderChildWiring.UnknownKind<ITraitKeyItem>(),
            }, decoder);

    /// <summary>
    /// Only folders reachable from TraitRoot through TraitKeyFolder children are collected; a
    /// folder outside that tree is not saved.
    /// </summary>
    protected override IEnumerable<TraitKeyFolder> CollectFrom(ProjectManager project) =>
        ReferenceIdentityTraversal.BreadthFirst(
            new[] { project.LibraryManager.TraitRoot },
            folder => folder.Items.Items.OfType<TraitKeyFolder>(),
            folder => folder.Id.Value,
            entityDescription: "trait-key folder");
}
