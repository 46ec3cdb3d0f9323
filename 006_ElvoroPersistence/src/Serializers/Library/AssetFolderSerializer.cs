/*
 * Converts asset folders to records and back, with each child stored as a kind-tagged id reference
 * rather than an embedded object. Loading happens in two steps: Extract builds an empty folder and
 * registers it in the pool, and WireCore later resolves the stored child references against that
 * pool. Subfolders come from the same serializer, so a child may not yet exist when its parent is
 * extracted. CollectFrom picks the folders to save by walking breadth-first from the two library
 * roots and from recycled folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Dtos.Library;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Dtos.Shared.Kinds;

namespace Elvoro.Persistence.Serializers.Library;

internal sealed class AssetFolderSerializer : EntitySerializer<AssetFolder, AssetFolderDto>
{
    public override int Layer => 1;
    public override string RecordKind => "entity.asset-folder";

    /// <summary>
    /// Shared by every WireCore call on this serializer instance and handed to
    /// FolderChildWiring.Wire, so it lives for the whole load rather than one folder.
    /// </summary>
    private readonly HashSet<Guid> _wiredChildIds = new();

    /// <summary>
    /// Select keeps the stack order, so the stored Items list matches the folder's current child
    /// order. Any IAssetExplore that is neither an ImageAsset nor an AssetFolder throws, which
    /// aborts serializing this folder.
    /// </summary>
    protected override AssetFolderDto Serialize(AssetFolder domain) =>
        new()
        {
            Id = domain.Id.Value,
            Name = domain.Name,
            Kind = domain.Kind,
            IconGlyph = domain.IconGlyph,
            IconWeight = domain.IconWeight,
            IconColorHex = domain.IconColorHex,
            IconAssetId = domain.IconAssetId,
            Items = domain.Items.Items.Select(item => item switch
            {
                ImageAsset i         => new AssetExploreRefDto { Kind = AssetExploreKind.ImageAsset,   Id = i.Id.Value },
                AssetFolder f        => new AssetExploreRefDto { Kind = AssetExploreKind.AssetFolder,  Id = f.Id.Value },
                _ => throw new InvalidOperationException("Unknown IAssetExplore: " + item.GetType().Name),
            }).ToList(),
        };

    protected override AssetFolder Extract(AssetFolderDto dto, ObjectPool pool)
    {
        // The folder starts with an empty stack. Children are attached in WireCore because
        // subfolders at the same layer may not have been extracted yet.
        var items = TrackFactory.NewIdentityStack<IAssetExplore>();
        var entity = new AssetFolder(new AssetFolderId(dto.Id), dto.Name, items, dto.Kind);
        // Icon fields are applied here rather than in the constructor. The pool is passed along,
        // presumably so an icon asset id can be looked up.
        FolderIconWiring.ApplyIcon(entity, dto.Id, nameof(AssetFolder),
            dto.IconGlyph, dto.IconWeight, dto.IconColorHex, dto.IconAssetId, pool);
        pool.Register<AssetFolder>(entity.Id.Value, entity);
        // The second registration lets WireCore, and other callers that only know the
        // IAssetExplore interface, find this folder by the same id.
        pool.RegisterAlso<IAssetExplore>(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// Attaches image assets and subfolders, in stored order, once both kinds are in the pool.
    /// </summary>
    protected override void WireCore(AssetFolderDto dto, AssetFolder domain, RecordDecoder decoder, ObjectPool pool) =>
        FolderChildWiring.Wire(domain, dto.Items, childRef => childRef.Kind.ToString(),
            childRef => childRef.Id, _wiredChildIds, childRef => childRef.Kind switch
            {
                AssetExploreKind.ImageAsset => FolderChildWiring.Resolved<IAssetExplore>(
                    pool.TryGetNullable<ImageAsset>(childRef.Id), nameof(ImageAsset)),
                AssetExploreKind.AssetFolder => FolderChildWiring.Resolved<IAssetExplore>(
                    pool.TryGetNullable<AssetFolder>(childRef.Id), nameof(AssetFolder)),
                _ => FolderChildWiring.UnknownKind<IAssetExplore>(),
            }, decoder);

    protected override IEnumerable<AssetFolder> CollectFrom(Elvoro.AppDomain.Project.ProjectManager project)
    {
        // Only recycle-bin receipts of kind AssetFolder are used. Their ItemIds decide which
        // recycled folders count as extra roots.
        var recycledRootIds = project.LibraryRecycleBin.Items.Items
            .OfType<Elvoro.AppDomain.Project.RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == Elvoro.AppDomain.Project.RecycledItemKind.AssetFolder)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        // For example, a bin that holds folder F plus an AssetFolder receipt whose ItemId equals
        // F's id makes F a root. A folder in the bin without such a receipt is only saved if
        // another root reaches it. The traversal follows only AssetFolder children and keys each
        // folder on its Id.Value.
        return ReferenceIdentityTraversal.BreadthFirst(
            new[] { project.LibraryManager.ImageAssetRoot, project.LibraryManager.IconAssetRoot }
                .Concat(project.LibraryRecycleBin.Items.Items
                    .OfType<AssetFolder>()
                    .Where(folder => recycledRootIds.Contains(folder.Id.Value))),
            folder => folder.Items.Items.OfType<AssetFolder>(),
            folder => folder.Id.Value,
            "asset folder");
    }
}
