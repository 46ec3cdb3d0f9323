/*
 * A folder of tag items (traits and nested trait folders) in the explorer tree, with clone
 * variants that differ in how they treat ids. CloneDeep gives the folder a fresh id and recurses
 * through each item's own CloneDeep. CloneDeepPreservingIds keeps folder ids, recursing into
 * subfolders and taking shallow copies of traits; an overload can also swap each trait's key.
 * CloneShallow keeps the id and leaves item copying to the track, while the query helpers walk the
 * tree through GetAllOfType and a recursive key search.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library.Tags.TagItems;

public class TraitFolder :
    ExploreFolder<ITagItem, TraitFolderId>,
    ITagItem<TraitFolder>,
    IDeepCloneable<TraitFolder>
{
    public TraitFolder(
        TraitFolderId id,
        string title,
        IdentityTrack<ITagItem> items)
        : base(id, title, items)
    {
    }

    /// <summary>
    /// Starts a folder with a fresh id and an empty identity stack.
    /// </summary>
    public TraitFolder(string title)
        : this(
            TraitFolderId.New(),
            title,
            TrackFactory.NewIdentityStack<ITagItem>())
    {
    }

    public TraitFolder CloneDeep()
    {
        // Each child goes through ITagItem.CloneDeep, so nested folders also get fresh ids.
        List<ITagItem> clonedItems = Items.Items.Select(t => t.CloneDeep())
                                          .ToList();

        TraitFolder clone =
            new(
                TraitFolderId.New(),
                Name,
                TrackFactory.NewIdentityStack<ITagItem>(clonedItems));
        
        // The constructor takes no icon, so without this copy the clone would lose the folder's
        // icon.
        CopyIconTo(clone);
        return clone;
    }

    /// <summary>
    /// Explicit interface form, so callers holding only an ITagItem get the same fresh-id deep
    /// clone.
    /// </summary>
    ITagItem ITagItem.CloneDeep() => CloneDeep();

    public TraitFolder CloneDeepPreservingIds()
    {
        List<ITagItem> clonedItems =
            Items.Items.Select(CloneItemPreservingId)
                .ToList();

        TraitFolder clone =
            new(
                Id,
                Name,
                TrackFactory.NewIdentityStack<ITagItem>(clonedItems));
        
        CopyIconTo(clone);
        return clone;
    }

    private static ITagItem CloneItemPreservingId(ITagItem item)
    {
        // Only Trait and TraitFolder are handled. Any other ITagItem implementation throws
        // InvalidOperationException naming its runtime type.
        return item switch
        {
            Trait trait => trait.CloneShallow(),
            TraitFolder folder => folder.CloneDeepPreservingIds(),
            _ => throw new InvalidOperationException($"Unknown tag item type '{item.GetType().Name}'.")
        };
    }

    /// <summary>
    /// Works like the id-preserving clone, but each trait is rebuilt with mapTraitKey applied to
    /// its current key. The same mapping is passed down to every nested folder.
    /// </summary>
    public TraitFolder CloneDeepPreservingIds(
        Func<TraitKey, TraitKey> mapTraitKey)
    {
        List<ITagItem> clonedItems =
            Items.Items.Select(item =>
                     CloneItemPreservingId(
                         item,
                         mapTraitKey))
                 .ToList();

        TraitFolder clone =
            new(
                Id,
                Name,
                TrackFactory.NewIdentityStack<ITagItem>(clonedItems));
        
        CopyIconTo(clone);
        return clone;
    }

    private static ITagItem CloneItemPreservingId(
        ITagItem item,
        Func<TraitKey, TraitKey> mapTraitKey)
    {
        return item switch
        {
            Trait trait => trait.CloneShallowWithKey(
                mapTraitKey(trait.Key)),
            TraitFolder folder => folder.CloneDeepPreservingIds(mapTraitKey),
            _ => throw new InvalidOperationException(
                $"Unknown tag item type '{item.GetType().Name}'.")
        };
    }

    /// <summary>
    /// Keeps the id and name. How the items themselves are copied is left to the track's
    /// CloneShallow.
    /// </summary>
    public override TraitFolder CloneShallow()
    {
        TraitFolder clone =
            new(
                Id,                       // same id
                Name,                     // same name
                Items.CloneShallow());
        
        CopyIconTo(clone);
        return clone;
    }
    
    
    public List<Trait> GetAllTraits() => GetAllOfType<Trait>();
    
    /// <summary>
    /// Collects the key of every trait that GetAllOfType finds, in that order, keeping duplicates.
    /// </summary>
    public List<TraitKey> GetAllTraitKeys() =>
        GetAllOfType<Trait>()
            .Select(trait => trait.Key)
            .ToList();

    public List<TraitFolder> GetAllFolders() =>
        GetAllOfType<TraitFolder>();

    /// <summary>
    /// A Trait matches when its key equals the given key, and a TraitFolder recurses into its own
    /// items. Any stops at the first match.
    /// </summary>
    internal static bool IsTraitKeyPresent(IEnumerable<ITagItem> items, TraitKey key) =>
        items.Any(item => item is Trait trait
            ? trait.Key.Equals(key)
            : item is TraitFolder folder && folder.IsTraitKeyPresent(key));

    public bool IsTraitKeyPresent(TraitKey key) =>
        IsTraitKeyPresent(Items.Items, key);
}
