/*
 * Keeps a folder of asset explorer items limited to one AssetKind. Additions are checked item by
 * item before the base folder rules run. Both clone methods keep the folder's Id, name, kind and
 * icon.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.Library.Assets;

public class AssetFolder : ExploreFolder<IAssetExplore, AssetFolderId>, IAssetExplore, IRecyclable
{
    public AssetFolder(AssetFolderId id, string name, IdentityTrack<IAssetExplore>? items, AssetKind kind)
        : base(id, name, items)
    {
        Kind = kind;
    }

    /// <summary>
    /// A fresh folder gets a new id and an empty identity stack, so it starts with no items.
    /// </summary>
    public AssetFolder(string name, AssetKind kind)
        : this(AssetFolderId.New(), name, TrackFactory.NewIdentityStack<IAssetExplore>(), kind)
    {
    }

    public AssetKind Kind { get; }

    public override AssetFolder CloneShallow()
    {
        var folder = new AssetFolder(Id, Name, Items.CloneShallow(), Kind);
        CopyIconTo(folder);
        return folder;
    }

    /// <summary>
    /// Recursion rebuilds every nested AssetFolder as a new instance, while other items are placed
    /// in the new stacks as the same references. Example: folder F holds image A and subfolder S,
    /// and S holds image B. The result is a new F and a new S that still hold the original A and B.
    /// </summary>
    public AssetFolder CloneTreeShallowLeaves()
    {
        var items = Items.Items.Select(item => item is AssetFolder folder ? folder.CloneTreeShallowLeaves() : item).ToList();
        var folder = new AssetFolder(Id, Name, TrackFactory.NewIdentityStack<IAssetExplore>(items), Kind);
        CopyIconTo(folder);
        return folder;
    }

    public override void ValidateAdd(ExploreFolder<IAssetExplore>? root, IReadOnlyList<IAssetExplore> items)
    {
        foreach (var item in items)
        {
            // Items that are neither images nor folders take this folder's own Kind. Only images
            // and subfolders can fail the check.
            var itemKind = item switch
            {
                ImageAsset image => image.Kind,
                AssetFolder folder => folder.Kind,
                _ => Kind
            };
            // One mismatched item rejects the whole batch before base.ValidateAdd is reached.
            if (itemKind != Kind)
            {
                throw new HighLevelValidateException($"Asset folder '{Name}' can only contain {Kind} assets.");
            }
        }

        base.ValidateAdd(root, items);
    }
}
