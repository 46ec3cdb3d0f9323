/*
 * Models a folder node in a tree of explorer items, with an id, a name, an ordered track of child
 * items and an optional icon. A folder's icon is either a trimmed glyph, which can carry a weight
 * and a colour, or an asset id, and the two setters keep these choices exclusive. Adding children
 * always goes through ValidateAdd against the tree's root before the track is touched. Lookups and
 * structure checks hand the folder to ExplorerUtils. The two-parameter subclass adds a strongly
 * typed id built from the same Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Structures.Tracks;


namespace Elvoro.Core.Structures.Trees;

public abstract class ExploreFolder<TItem> : Identity<ExploreFolder<TItem>, FolderId>, IFolder<TItem>, IFolderIconSource
    where TItem : class, IExplore
{
    /// <summary>
    /// A null track gives the folder a new empty one.
    /// </summary>
    protected ExploreFolder(FolderId id, string name, IdentityTrack<TItem>? items) : base(id)
    {
        Name = name;
        Items = items ?? TrackFactory.NewIdentityStack<TItem>();
    }

    public abstract ExploreFolder<TItem> CloneShallow();
    /// <summary>
    /// Gives non-generic IFolder consumers the same children, typed as IExplore.
    /// </summary>
    IEnumerable<IExplore> IFolder.Items => Items.Items;
    public string Name { get; set; }
    public IdentityTrack<TItem> Items { get; }
    public string? IconGlyph { get; set; }
    public string? IconWeight { get; set; }
    public string? IconColorHex { get; set; }
    public Guid? IconAssetId { get; set; }
    /// <summary>
    /// A weight or colour with no glyph or asset does not count as an icon.
    /// </summary>
    public bool HasAuthoredIcon => IconAssetId is not null || !string.IsNullOrWhiteSpace(IconGlyph);

    public void SetIconGlyph(string? glyph, string? weight, string? colorHex)
    {
        // A blank glyph becomes null, and then weight and colour are cleared too, so both only
        // ever exist alongside a glyph; the asset is dropped so the two icon kinds never coexist.
        var trimmed = string.IsNullOrWhiteSpace(glyph) ? null : glyph.Trim();
        IconGlyph = trimmed;
        IconWeight = trimmed is null || string.IsNullOrWhiteSpace(weight) ? null : weight.Trim();
        IconColorHex = trimmed is null || string.IsNullOrWhiteSpace(colorHex) ? null : colorHex.Trim();
        IconAssetId = null;
    }

    public void SetIconAsset(Guid? assetId)
    {
        // Passing null here leaves the folder with no icon at all, since the glyph fields are
        // cleared unconditionally.
        IconAssetId = assetId;
        IconGlyph = null;
        IconWeight = null;
        IconColorHex = null;
    }

    public void CopyIconTo(ExploreFolder<TItem> target)
    {
        // Null values are copied as well, so the target ends up with exactly this icon, including
        // having none.
        target.IconGlyph = IconGlyph;
        target.IconWeight = IconWeight;
        target.IconColorHex = IconColorHex;
        target.IconAssetId = IconAssetId;
    }

    public virtual void Add(ExploreFolder<TItem> root, IReadOnlyList<TItem> items, int? addIndex = null)
    {
        // All items are validated before any is inserted, so a failing batch leaves the track
        // unchanged; a null addIndex appends.
        ValidateAdd(root, items);

        if(!addIndex.HasValue)
            Items.AddRange(items);
        else
            Items.InsertRange(addIndex.Value, items);
    }

    public virtual void ValidateAdd(ExploreFolder<TItem> root, IReadOnlyList<TItem> items)
    {
        // The folder itself must already be part of the given root, so root has to be the top of
        // the tree this folder sits in.
        if (!root.IsKeyPresent(Id.Value))
            throw new HighLevelValidateException($"This folder with id {Id} does not exist in the given root folder");
        
        foreach (var item in items)
        {
            // A child folder contributes its own id plus every descendant id, so attaching a
            // subtree fails if any of its nodes is already in the tree.
            var attachedKeys = item is IFolder childFolder
                ? ExplorerUtils.GetAllInOrder(childFolder)
                    .Select(descendant => descendant.Id)
                    .Prepend(item.Id)
                : [item.Id];
            
            if (root.IsKeyPresent(attachedKeys))
                throw new HighLevelValidateException(
                    $"Item with id {item.Id}, or one of its nested items, already exists in the root folder");
            
            // Names are compared only with this folder's direct items that already exist, not with
            // the other items in the same batch, and IFreelyNamed items skip the check.
            if(item is not IFreelyNamed && IsNamePresent(item))
                throw new HighLevelValidateException(
                    $"A {item.GetType().Name} named {item.Name} already exists in this folder {Name}");
        }
    }

    public List<IExplore> GetAllItems() => ExplorerUtils.GetAllInOrder(this);
    public List<TTarget> GetAllOfTypeLocal<TTarget>() where TTarget : class, IExplore =>
        ExplorerUtils.GetAllOfTypeLocal<TTarget>(this);
    public List<TTarget> GetAllOfType<TTarget>() where TTarget : class, IExplore =>
        ExplorerUtils.GetAllOfType<TTarget>(this);

    public bool IsKeyPresent(IEnumerable<Guid> ids) => ExplorerUtils.IsKeyPresent(this, ids);
    public bool IsKeyPresent(Guid id) => ExplorerUtils.IsKeyPresent(this, [id]);

    public bool IsNamePresent(string name, Type? kind, bool recurse = false, IExplore? exclude = null) =>
        ExplorerUtils.IsNamePresent(this, [name], kind, recurse, exclude);

    public bool IsNamePresent(IExplore item, string? proposedName = null, bool recurse = false) =>
        ExplorerUtils.IsNamePresent(Items.Items, item, proposedName, recurse);
    
    public virtual void ThrowInvalidFolderStructure()
    {
        ExplorerUtils.ValidateFolderStructureInternal(this, true);
    }
}

public abstract class ExploreFolder<TItem, TId> : ExploreFolder<TItem>
    where TItem : class, IExplore
    where TId : struct, IEntityId
{
    /// <summary>
    /// The typed id and the base folder id wrap the same Guid.
    /// </summary>
    protected ExploreFolder(TId id, string name, IdentityTrack<TItem>? items)
        : base(new FolderId(id.Value), name, items)
    {
        // The hiding Id and the base FolderId wrap the same Guid, so equality is the same through
        // either.
        Id = id;
    }

    public new TId Id { get; }
}
