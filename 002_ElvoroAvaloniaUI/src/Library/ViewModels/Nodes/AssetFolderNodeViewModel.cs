/*
 * Wraps an asset folder as a library tree row that can be dragged and can take drops, using the
 * asset accent color. Building it fills its child rows: each subfolder becomes another folder
 * node, which fills its own children in turn, and each image asset becomes a leaf row. Any other
 * item kind maps to null.
 */
using System.Collections.ObjectModel;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes
{
    /// <summary>
    /// A user folder in the Assets library: selectable and drag-droppable.
    /// </summary>
    public sealed class AssetFolderNodeViewModel : LibraryNodeViewModel
    {
        public AssetFolderNodeViewModel(AssetFolder folder)
            : base(folder.Id.Value, folder.Name, AssetNodeViewModel.AssetColorHex)
        {
            Folder = folder;
            // Runs after Folder is set. The nested subfolder constructors build the whole subtree
            // at once, one level for each folder depth.
            PopulateChildren(Children, folder);
        }

        public AssetFolder Folder { get; }

        public override bool IsDragSource => true;

        /// <summary>
        /// The folder object itself supplies the row's icon.
        /// </summary>
        public override IFolderIconSource? IconSource => Folder;

        public override bool IsDropFolder => true;

        public override bool HasColorSwatch => false;

        internal static void PopulateChildren(
            ObservableCollection<LibraryNodeViewModel> children, AssetFolder folder) =>
            Tree.FolderNodePopulator.Populate<IAssetExplore>(
                children,
                folder.Items.Items,
                item => item switch
                {
                    AssetFolder subfolder => new AssetFolderNodeViewModel(subfolder),
                    ImageAsset asset => new AssetNodeViewModel(asset),
                    _ => null
                });
    }
}
