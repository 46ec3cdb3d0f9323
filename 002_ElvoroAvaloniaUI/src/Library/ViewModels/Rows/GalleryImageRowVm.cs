/*
 * Wraps an ImageAsset as a leaf reorder node: its Id is the asset id's Guid, it is never a
 * container and is always draggable.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

public sealed class GalleryImageRowVm : IReorderNode
{
    public GalleryImageRowVm(ImageAsset asset)
    {
        Asset = asset;
    }

    public ImageAsset Asset { get; }

    public AssetId AssetId => Asset.Id;

    public Guid Id => Asset.Id.Value;

    public bool IsContainer => false;

    public bool IsDragSource => true;

    public bool IsDropInto
    {
        get => false;
        // Writes are discarded, so IsDropInto always reads false.
        set { }
    }
}
