using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// A recycled library folder, displayed read-only, built eagerly from its own snapshot. Its children are populated the same way as an ordinary asset folder's.
/// </summary>
public sealed class RecycledAssetFolderNodeViewModel : RecycledFolderNodeViewModel
{
    /// <summary>
    /// Children are filled in the constructor, after the base has hooked CollectionChanged, so
    /// every child added here is marked inspection-only.
    /// </summary>
    public RecycledAssetFolderNodeViewModel(AssetFolder folder, RecycledPlacementReceipt? receipt) : base(folder.Id.Value, folder.Name, SummaryFor(folder), "#7a7a8a")
    {
        Folder = folder;
        Receipt = receipt;
        AssetFolderNodeViewModel.PopulateChildren(Children, folder);
    }

    public AssetFolder Folder { get; }

    /// <summary>The snapshot's folder metadata, read from the recycled folder instance.</summary>
    public override IFolderIconSource? IconSource => Folder;

    public RecycledPlacementReceipt? Receipt { get; }

    /// <summary>The snapshot folder's display name.</summary>
    public static string DisplayNameFor(AssetFolder folder) => folder.Name;

    /// <summary>The header summary: how many images sit in the folder, then how many nested folders.</summary>
    public static string SummaryFor(AssetFolder folder)
    {
        // The count covers every ImageAsset returned by GetAllOfType, while the noun depends only
        // on the folder's Kind.
        int images = folder.GetAllOfType<ImageAsset>().Count;
        string noun = folder.Kind == AssetKind.Image ? "image" : "icon";
        // Worked example: 1 gives "1 image", and 3 in an icon folder give "3 icons".
        string leaf = $"{images} {(images == 1 ? noun : noun + "s")}";

        // For example, "3 images" with two nested folders becomes "3 images · 2 folders".
        return WithNestedFolderCount(leaf, folder.GetAllOfType<AssetFolder>().Count);
    }
}
