/*
 * Accepts storage files dropped onto it and adds them as images asynchronously.
 */
using Avalonia.Platform.Storage;

namespace Elvoro.AvaloniaUI.Shared.Media;

public interface IImageFileDropTarget
{
    Task AddDroppedImagesAsync(IReadOnlyList<IStorageFile> files);
}
