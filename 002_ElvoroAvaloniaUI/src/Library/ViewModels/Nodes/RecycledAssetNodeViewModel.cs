using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// A recycled image or icon, displayed read-only.
/// </summary>
public sealed class RecycledAssetNodeViewModel : RecycledNodeViewModel
{
    /// <summary>
    /// The display label is captured at construction, so a later label change on the asset does not
    /// rename the row.
    /// </summary>
    public RecycledAssetNodeViewModel(ImageAsset asset, RecycledPlacementReceipt? receipt) : base(asset.Id.Value, asset.DisplayLabel, "#7a7a8a")
    {
        Asset = asset;
        Receipt = receipt;
    }

    public ImageAsset Asset { get; }

    public RecycledPlacementReceipt? Receipt { get; }

    /// <summary>Images show no semantic colour swatch.</summary>
    public override bool HasColorSwatch => false;
}
