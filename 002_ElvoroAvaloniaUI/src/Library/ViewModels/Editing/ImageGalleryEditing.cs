using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Avalonia.Platform.Storage;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Commands.AppDomain.Library.Tags.Images;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>Shared orchestration for an owner's image gallery (Tag or Trait): exposes the owner's
/// image rows and the add/remove/reorder commands.
/// Owner-specific pieces — resolving the images and building the add/remove/reorder commands (they differ
/// by owner id type: <c>TagId</c> / <c>TraitId</c>) — are supplied as delegates; the picker and the file-drop importer are app-wide
/// workflows injected from the shell. The owner's façade delegates its gallery surface here.</summary>
internal sealed class ImageGalleryEditing
{
    /// <summary>
    /// Called on every read of Images, HasImages and ImageCount, so each reads the owner's current
    /// list rather than a snapshot.
    /// </summary>
    private readonly Func<IReadOnlyList<ImageAsset>> _resolveItems;
    /// <summary>
    /// Null when the shell wires no picker; AddImageAsync then does nothing.
    /// </summary>
    private readonly Func<AssetKind, string?, string?, Task<ImageAsset?>>? _picker;
    private readonly Func<IReadOnlyList<IStorageFile>, Task<IReadOnlyList<ImageAsset>>>? _importer;
    private readonly Func<ImageAsset, Command> _buildAdd;
    private readonly Func<AssetId, Command> _buildRemove;
    private readonly Func<AssetId, int, Command> _buildReorder;
    private readonly Action<Command> _execute;
    private readonly Action _notifyChanged;
    private readonly Func<bool> _isLive;
    private readonly IStatusNotificationService? _statusNotifications;

    // Built once: the owner's façade property forwards `Editing.AddImageCommand`, so bindings resolve to this command.
    // (CanExecute falls back to CanAlwaysExecute — we didn't declare `canExecute:`.)
    public ImageGalleryEditing(Func<IReadOnlyList<ImageAsset>> resolveItems, Func<AssetKind, string?, string?, Task<ImageAsset?>>? picker,
        Func<IReadOnlyList<IStorageFile>, Task<IReadOnlyList<ImageAsset>>>? importer,
        Func<ImageAsset, Command> buildAdd, Func<AssetId, Command> buildRemove,
        Func<AssetId, int, Command> buildReorder, Action<Command> execute, Action notifyChanged, Func<bool> isLive,
        IStatusNotificationService? statusNotifications)
    {
        _resolveItems = resolveItems;
        _picker = picker;
        _importer = importer;
        _buildAdd = buildAdd;
        _buildRemove = buildRemove;
        _buildReorder = buildReorder;
        _execute = execute;
        _notifyChanged = notifyChanged;
        _isLive = isLive;
        _statusNotifications = statusNotifications;
        AddImageCommand = new AsyncRelayCommand(AddImageAsync);
    }

    public IReadOnlyList<GalleryImageRowVm> Images => [.. _resolveItems().Select(image => new GalleryImageRowVm(image))];

    // `ImageCount` notifies along with `HasImages` (see NotifyImagesChanged in the owner's VM), so the gallery header and the
    // image count both update on add / remove / reorder — not just on the empty-vs-not flip.
    public bool HasImages => _resolveItems().Count > 0;

    public int ImageCount => _resolveItems().Count;

    public IAsyncRelayCommand AddImageCommand { get; }

    private async Task AddImageAsync()
    {
        if (_picker is null)
        {
            return;
        }

        var chosen = await _picker(AssetKind.Image, null, null);
        if (chosen is null)
        {
            return;
        }
        // Checked after the await: the library may have stopped being live while the picker was
        // open, and building a command then is skipped.
        if (!_isLive())
        {
            return;
        }

        _execute(_buildAdd(chosen));
        _notifyChanged();
    }

    /// <summary>Imports the file-drop storage items through the shell and
    /// adds the images to this gallery as a single undoable <see cref="BatchCommand"/>; a multi-file drop
    /// undoes in one step. A no-op when there are no files or no importer wired.</summary>
    public async Task AddDroppedImagesAsync(IReadOnlyList<IStorageFile> files)
    {
        if (_importer is null)
        {
            return;
        }

        // Whatever the importer returns is added; an empty result (no files, or none imported)
        // ends here with nothing executed.
        var imported = await _importer(files);
        if (imported.Count == 0)
        {
            return;
        }
        // Same post-await guard as AddImageAsync: the import can outlast the library being live.
        if (!_isLive())
        {
            return;
        }

        Command[] commands = [.. imported.Select(image => _buildAdd(image))];
        // A single image runs as its own command; two or more are wrapped so one undo takes back
        // the whole drop.
        _execute(commands.Length == 1 ? commands[0] : new BatchCommand(commands));
        _notifyChanged();
    }

    public void RemoveImages(IReadOnlyList<AssetId> imageIds)
    {
        // Deduplicated, so the same id passed twice counts once in the size check below.
        HashSet<AssetId> requested = [.. imageIds];
        var resolved = _resolveItems().Where(image => requested.Contains(image.Id)).ToList();
        if (resolved.Count == 0)
        {
            return;
        }
        // All-or-nothing: if any requested id is gone, none are removed, so a partial selection
        // never half-applies.
        if (resolved.Count != requested.Count)
        {
            _statusNotifications?.Warn("One or more of those images no longer exist; nothing was removed.");
            return;
        }
        // Every removal goes into one batch, so a multi-image removal is one undoable step.
        Command[] commands = [.. resolved.Select(image => _buildRemove(image.Id))];
        _execute(commands.Length == 1 ? commands[0] : new BatchCommand(commands));
        _notifyChanged();
    }

    /// <summary>True when dropping the one dragged image at (<paramref name="targetId"/>, <paramref name="placement"/>)
    /// would build a move that can execute. Gallery images are a flat ordered list, so a multi-image drag, a drop
    /// into an image, or a drop that leaves the image where it is yields false.</summary>
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        Command? command = BuildReorderCommand(draggedIds, targetId, placement);
        return command is not null && command.CanExecute().Success;
    }

    /// <summary>Executes the move of the one dragged image before or after the target image; returns false
    /// (nothing executed) when no move can be built.</summary>
    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        Command? command = BuildReorderCommand(draggedIds, targetId, placement);
        if (command is null)
        {
            return false;
        }

        _execute(command);
        _notifyChanged();
        return true;
    }

    /// <summary>
    /// Returns null for anything that is not a single image dropped before or after a different
    /// image.
    /// </summary>
    private Command? BuildReorderCommand(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        if (draggedIds.Count != 1 || placement == ReorderPlacement.Into)
        {
            return null;
        }

        // Images builds fresh rows each call, so it is read once here so that both indexes and
        // rows[fromIndex] come from the same list.
        var rows = Images;
        int fromIndex = IndexOf(rows, draggedIds[0]);
        int targetIndex = IndexOf(rows, targetId);
        if (fromIndex < 0 || targetIndex < 0 || fromIndex == targetIndex)
        {
            return null;
        }

        // Before/After turns the target into a gap index (target, or target + 1), which GapToSlot
        // maps to a final slot given where the image is taken from. E.g. for item 0 dropped after
        // item 2, the gap is 3 and the slot is expected to be 2.
        int dropIndex = DropIndexMath.GapToSlot(targetIndex + (placement == ReorderPlacement.After ? 1 : 0), fromIndex);
        // Dropping right beside itself (say, after the item just above it) lands on the same slot;
        // that is not a move.
        if (dropIndex == fromIndex)
        {
            return null;
        }

        // The reorder command takes the image's AssetId and its final index, not a gap.
        return _buildReorder(rows[fromIndex].AssetId, dropIndex);
    }

    private static int IndexOf(IReadOnlyList<GalleryImageRowVm> rows, Guid id)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Id == id)
            {
                return i;
            }
        }
        return -1;
    }
}
