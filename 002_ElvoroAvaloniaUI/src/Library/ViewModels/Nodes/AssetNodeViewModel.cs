using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes
{
    /// <summary>
    /// A member asset in the Assets library tree. Leaf, draggable onto a TagType
    /// folder, which is the sole assignment gesture; nothing else in the explorer
    /// pane consumes assets as a category.
    /// </summary>
    public sealed class AssetNodeViewModel : LibraryNodeViewModel
    {
        /// <summary>The Assets library node's accent color, reused for leaf rows.</summary>
        internal const string AssetColorHex = "#7a7a8a";

        public AssetNodeViewModel(ImageAsset asset)
            : base(asset.Id.Value, asset.DisplayLabel, AssetColorHex)
        {
            Asset = asset;
            // The path is captured once at construction; a later change in the asset's path is not
            // reflected until the node is rebuilt.
            LocalPath = asset.LocalPath;
        }

        public ImageAsset Asset { get; }

        /// <summary>Absolute PNG path, or null when the workspace can't resolve it.</summary>
        public string? LocalPath { get; }

        public override bool IsDragSource => true;

        /// <summary>
        /// Both asset node kinds hide the swatch even though a color is passed to the base.
        /// </summary>
        public override bool HasColorSwatch => false;
    }
}
