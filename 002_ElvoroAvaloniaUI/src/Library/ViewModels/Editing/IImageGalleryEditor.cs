/*
 * An image gallery editor that also accepts dropped image files and reorders by id, exposing its
 * image rows, their count and an async add command.
 */
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Core.Ids;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

public interface IImageGalleryEditor : IImageFileDropTarget, IReorderTarget
{
    IReadOnlyList<GalleryImageRowVm> Images { get; }
    bool HasImages { get; }
    int ImageCount { get; }
    /// <summary>
    /// Takes asset ids rather than rows, so several images can be removed in one call.
    /// </summary>
    void RemoveImages(IReadOnlyList<AssetId> imageIds);
    IAsyncRelayCommand AddImageCommand { get; }
}
