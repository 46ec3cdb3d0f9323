/*
 * Adapts one tag's image list to the gallery editing, file drop and reorder interfaces by
 * forwarding every member to a single ImageGalleryEditing instance. The constructor gives that
 * helper closures that build add, remove and reorder tag-image commands, which it hands to the
 * supplied execute callback. It also passes NotifyImagesChanged as the helper's change callback,
 * and RefreshFromDomain raises the same notifications on demand.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Commands.AppDomain.Library.Tags.Images;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
public sealed class TagGalleryViewModel : ObservableObject, IImageGalleryEditor, IImageFileDropTarget, IReorderTarget
{
    private readonly ImageGalleryEditing _gallery;

    public TagGalleryViewModel(
        LibraryViewModel library,
        Elvoro.AppDomain.Library.Tags.BaseTag tag,
        Action<Command> execute)
    {
        // The resolveItems and isLive lambdas run each time they are invoked, so the helper reads
        // the tag's current images and the library's live flag then, not as they were at
        // construction.
        _gallery = new ImageGalleryEditing(
            resolveItems: () => tag.Images.Items,
            picker: library.ImageAssetPicker,
            importer: library.ImageFilesImporter,
            buildAdd: image => new AddTagImageCommand(
                library.Definitions.FindTag, tag.Id, image.Id, library.Definitions.FindImageAsset),
            buildRemove: imageId => new RemoveTagImageCommand(
                library.Definitions.FindTag, tag.Id, imageId),
            buildReorder: (imageId, dropIndex) => new ReorderTagImageCommand(
                library.Definitions.FindTag, tag.Id, imageId, dropIndex),
            execute: execute,
            notifyChanged: NotifyImagesChanged,
            isLive: () => library.IsLive,
            statusNotifications: library.StatusNotifications);
    }

    /// <summary>
    /// These properties forward to the helper without caching, so raising change notifications is
    /// enough for bindings to pick up new values.
    /// </summary>
    public IReadOnlyList<GalleryImageRowVm> Images => _gallery.Images;
    public bool HasImages => _gallery.HasImages;
    public int ImageCount => _gallery.ImageCount;

    public IAsyncRelayCommand AddImageCommand => _gallery.AddImageCommand;

    public Task AddDroppedImagesAsync(IReadOnlyList<IStorageFile> files) =>
        _gallery.AddDroppedImagesAsync(files);

    public void RemoveImages(IReadOnlyList<AssetId> imageIds) =>
        _gallery.RemoveImages(imageIds);

    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) =>
        _gallery.CanReorder(draggedIds, targetId, placement);

    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) =>
        _gallery.Reorder(draggedIds, targetId, placement);

    /// <summary>
    /// Raises the notifications without executing any command, for when the tag's images changed by
    /// some other path.
    /// </summary>
    public void RefreshFromDomain() => NotifyImagesChanged();

    private void NotifyImagesChanged()
    {
        // HasImages and ImageCount come from the same list, so all three are raised together.
        OnPropertyChanged(nameof(Images));
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(ImageCount));
    }
}
