/*
 * A folder of trait keys and nested key folders in the explorer tree. It adds two rules on top of
 * the base folder: adding a key already present anywhere under this folder is rejected, and a
 * structure check fails when the same key id appears more than once in the subtree. CloneDeep
 * gives folders fresh ids but shares the keys themselves, while CloneShallow keeps the id.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AppDomain.Library.Tags.TagItems;

public class TraitKeyFolder :
    ExploreFolder<ITraitKeyItem, TraitKeyFolderId>,
    ITraitKeyItem<TraitKeyFolder>,
    IDeepCloneable<TraitKeyFolder>,
    IRecyclable
{
    public TraitKeyFolder(
        TraitKeyFolderId id,
        string title,
        IdentityTrack<ITraitKeyItem> items)
        : base(id, title, items)
    {
    }

    public TraitKeyFolder(string title)
        : this(
            TraitKeyFolderId.New(),
            title,
            TrackFactory.NewIdentityStack<ITraitKeyItem>())
    {
    }

    public TraitKeyFolder CloneDeep()
    {
        // TraitKey.CloneDeep returns the key itself, so keys are shared while nested folders are
        // recreated with new ids.
        List<ITraitKeyItem> clonedItems =
            Items
                .Items
                .Select(item => item.CloneDeep())
                .ToList();

        TraitKeyFolder clone =
            new(
                TraitKeyFolderId.New(),
                Name,
                TrackFactory.NewIdentityStack<ITraitKeyItem>(clonedItems));
        
        CopyIconTo(clone);
        return clone;
    }

    ITraitKeyItem ITraitKeyItem.CloneDeep() => CloneDeep();

    /// <summary>
    /// Keeps the id and name. How the items are copied is left to the track's CloneShallow.
    /// </summary>
    public override TraitKeyFolder CloneShallow()
    {
        TraitKeyFolder clone =
            new(
                Id,                       // same id
                Name,                     // same name
                Items.CloneShallow());

        CopyIconTo(clone);
        return clone;
    }

    public override void ValidateAdd(
        ExploreFolder<ITraitKeyItem> root,
        IReadOnlyList<ITraitKeyItem> items)
    {
        // Each incoming TraitKey is checked against every key in this folder's subtree, not the
        // root's. A match throws before the base validation runs. Folders among the added items
        // are not searched here.
        if (items.OfType<TraitKey>().ToList().Any(IsTraitKeyPresent))
        {
            throw new HighLevelValidateException(
                "Folder already contains one of the trait keys");
        }

        base.ValidateAdd(root, items);
    }

    public List<TraitKey> GetAllTraitKeys() => GetAllOfType<TraitKey>();
    public List<TraitKeyFolder> GetAllFolders() => GetAllOfType<TraitKeyFolder>();
    
    /// <summary>
    /// Collects every key under this folder, including subfolders, then compares each one by
    /// Equals.
    /// </summary>
    public bool IsTraitKeyPresent(TraitKey key) =>
        GetAllOfType<TraitKey>().Any(presentKey => presentKey.Equals(key));

    public override void ThrowInvalidFolderStructure()
    {
        // The base structure checks run first, so their failures are reported before any
        // duplicate-key error.
        base.ThrowInvalidFolderStructure();

        // Groups all keys in the subtree by Id. For example, two keys sharing an id in different
        // subfolders form a group of 2, and the first key's name is reported.
        List<TraitKey> duplicateTraitKeys =
            GetAllTraitKeys()
                .GroupBy(key => key.Id)
                .Where(group => group.Count() > 1)
                .Select(group => group.First())
                .ToList();

        // The message lists one name for each duplicated id.
        if (duplicateTraitKeys.Count != 0)
        {
            throw new HighLevelValidateException(
                $"Structure validation failed. Duplicate trait keys found for: {string.Join(", ", duplicateTraitKeys.Select(duplicate => duplicate.Name))}");
        }
    }
}
