/*
 * Turns gestures on a trait folder tree into commands and passes each one to the execute callback.
 * For drags, BuildMove resolves a move command: CanReorder only tests it against the command's own
 * CanExecute, while Reorder executes it. Adds, removals and renames first locate their folder from
 * the current tree. The root is read through a delegate on every call, so each lookup sees the
 * latest tree. The caller supplies the factories that build the move, add and remove commands.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.GlobalSupport.Naming;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.CommandCore;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;

/// <summary>
/// Drag-resolution and edit logic for moving items within a trait folder tree.
/// </summary>
internal sealed class TraitTreeReorderController
{
    /// <summary>
    /// The index is already a slot index when sameFolder is true, because BuildMove converts it
    /// with GapToSlot. Otherwise it is the raw gap index in the destination folder.
    /// </summary>
    internal delegate Command MoveCommandFactory(
        TraitFolder sourceFolder, TraitFolder destFolder,
        Guid fromId, Guid toId, int index, bool sameFolder);

    private readonly Func<TraitFolder> _root;
    private readonly Action<Command> _execute;
    private readonly MoveCommandFactory _move;
    private readonly Func<TraitFolder, IReadOnlyList<ITagItem>, int, Command> _add;
    private readonly Func<TraitFolder, IReadOnlyList<Guid>, Command> _remove;
    /// <summary>
    /// Only RemoveTraitItems uses this, to report that an id could not be found. When it is null,
    /// the refusal passes silently.
    /// </summary>
    private readonly Action<string>? _notifyRefused;

    public TraitTreeReorderController(
        Func<TraitFolder> root,
        Action<Command> execute,
        MoveCommandFactory move,
        Func<TraitFolder, IReadOnlyList<ITagItem>, int, Command> add,
        Func<TraitFolder, IReadOnlyList<Guid>, Command> remove,
        Action<string>? notifyRefused = null)
    {
        _root = root;
        _execute = execute;
        _move = move;
        _add = add;
        _remove = remove;
        _notifyRefused = notifyRefused;
    }

    private TraitFolder Root => _root();

    /// <summary>Whether the block of <paramref name="draggedIds"/> can be dropped at the target.</summary>
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        var command = BuildMove(draggedIds, targetId, placement);
        // An unresolvable drop gives null and so false. Nothing is executed; the check only asks
        // the built command whether it could run.
        return command is not null && command.CanExecute().Success;
    }

    /// <summary>Execute the reorder. Returns false if the drop cannot be resolved.</summary>
    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        // Only a drop that cannot be resolved returns false. A resolved command goes to the
        // execute callback as built, without a CanExecute check here.
        var command = BuildMove(draggedIds, targetId, placement);
        if (command is null)
            return false;
        _execute(command);
        return true;
    }

    /// <summary>Insert a new trait after the anchor item (or at root end when anchor is empty).</summary>
    public void AddTraitAfter(TraitKey key, Guid anchorId)
    {
        var insert = ResolveInsertDestination(anchorId);
        if (insert is null)
            return;
        var (folder, index) = insert.Value;
        // The key is wrapped in a new Trait item and inserted as a one-item list at the resolved
        // index.
        _execute(_add(folder, [new Elvoro.AppDomain.Library.Tags.TagItems.Trait(key)], index));
    }

    /// <summary>Insert a new uniquely-named folder after the anchor item.</summary>
    public void AddFolderAfter(string folderName, Guid anchorId)
    {
        // A blank name is ignored without notice.
        if (string.IsNullOrWhiteSpace(folderName))
            return;

        var insert = ResolveInsertDestination(anchorId);
        if (insert is null)
            return;
        var (target, index) = insert.Value;
        // A candidate is accepted only if the target folder holds no TraitFolder with that name,
        // so sibling folders stay uniquely named.
        var name = UniqueNameGenerator.Generate(folderName,
            candidate => !target.IsNamePresent(candidate, typeof(TraitFolder)));
        _execute(_add(target, [new TraitFolder(name)], index));
    }

    /// <summary>
    /// Resolve where a new leaf/folder lands. An anchor that is a folder inserts INTO it;
    /// otherwise inserts after the anchor in its parent. An empty anchor appends at root end.
    /// </summary>
    private (TraitFolder Target, int Index)? ResolveInsertDestination(Guid anchorId)
    {
        var root = Root;
        // The index equals the item count, so the new item is appended after the root's last item.
        if (anchorId == Guid.Empty)
            return (root, root.Items.Items.Count);

        var folder = TraitFolderNavigation.FindFolderById(root, anchorId);
        // A folder anchor receives the item as its own last child, not as a sibling after it.
        if (folder is not null)
            return (folder, folder.Items.Items.Count);

        // For a leaf anchor, this returns null when the anchor is no longer in the tree, and the
        // add is dropped.
        return InsertPositionAfter(anchorId);
    }

    public void RemoveTraitItem(Guid itemId) => RemoveTraitItems([itemId]);

    public void RemoveTraitItems(IReadOnlyList<Guid> itemIds)
    {
        if (itemIds.Count == 0)
            return;

        var root = Root;
        var byParent = new Dictionary<TraitFolder, List<Guid>>();
        // Every id is resolved before any command runs, so a single missing id aborts the whole
        // removal and nothing is half-removed.
        foreach (var itemId in itemIds)
        {
            var parent = TraitFolderNavigation.FindParentFolder(root, itemId);
            if (parent is null)
            {
                _notifyRefused?.Invoke("One or more of those items no longer exist; nothing was removed.");
                return;
            }
            if (!byParent.TryGetValue(parent, out var list))
                byParent[parent] = list = [];
            list.Add(itemId);
        }

        // Ids are grouped by parent folder, so one remove command runs for each folder involved.
        // Ids from two folders produce two commands.
        foreach (var (parent, ids) in byParent)
            _execute(_remove(parent, ids));
    }

    public void RenameFolder(Guid folderId, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            return;

        var root = Root;
        var parent = TraitFolderNavigation.FindParentFolder(root, folderId);
        if (parent is null)
            return;

        // Only direct children of the parent are searched. If the id belongs to a leaf, nothing
        // matches and the rename is skipped.
        var folder = parent.Items.Items.OfType<TraitFolder>()
            .FirstOrDefault(f => f.Id.Value == folderId);
        if (folder is null)
            return;

        _execute(new RenameFolderCommand<ITagItem>(parent, folder, newName));
    }

    /// <summary>Destination folder and index for inserting right after the anchor leaf/folder.</summary>
    private (TraitFolder, int)? InsertPositionAfter(Guid anchorId)
    {
        var root = Root;
        if (anchorId == Guid.Empty)
            return (root, root.Items.Items.Count);

        var parent = TraitFolderNavigation.FindParentFolder(root, anchorId);
        if (parent is null)
            return null;

        // The anchor's position plus one places the new item directly after it. For example, an
        // anchor at index 2 gives insertion index 3.
        int index = TraitFolderNavigation.IndexOfTraitItem(parent.Items.Items, anchorId) + 1;
        return (parent, index);
    }

    private Command? BuildMove(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        if (draggedIds.Count == 0) return null;
        var root = Root;

        // Block membership check uses the first dragged item's folder; all dragged siblings must share it.
        var first = TraitFolderNavigation.FindPositionInFolder(root, draggedIds[0]);
        if (first.folder is null) return null;
        var sourceFolder = first.folder;

        // Resolve destination for before/after/into placements.
        TraitFolder? destFolder;
        int raw;
        // An Into drop appends the block at the end of the target folder.
        if (placement == ReorderPlacement.Into)
        {
            var into = TraitFolderNavigation.FindFolderById(root, targetId);
            if (into is null) return null;
            destFolder = into;
            raw = into.Items.Items.Count;
        }
        else
        {
            // Dropping a block before or after one of its own members is refused.
            if (draggedIds.Contains(targetId)) return null;
            var pos = TraitFolderNavigation.FindPositionInFolder(root, targetId);
            if (pos.folder is null) return null;
            destFolder = pos.folder;
            // raw is a gap index. With the target at index 4, Before gives gap 4 and After gives
            // gap 5.
            raw = placement == ReorderPlacement.After ? pos.index + 1 : pos.index;
        }

        (Guid from, Guid to) = TraitFolderNavigation.FindRangeBoundaries(sourceFolder, draggedIds);
        // from and to are the block's boundary ids in the source folder. Guid.Empty means the
        // block could not be resolved there.
        if (from == Guid.Empty) return null;

        // This refuses a move that would place a folder inside itself or inside one of its own
        // descendants.
        if (TraitFolderNavigation.BlockCreatesCycle(sourceFolder, from, to, destFolder.Id.Value))
            return null;

        bool same = ReferenceEquals(sourceFolder, destFolder);
        // Within one folder, GapToSlot converts the gap using the block's first item, because
        // removing the block shifts the positions after it. Across folders, the raw gap is used
        // unchanged.
        int index = same ? TraitFolderNavigation.GapToSlot(sourceFolder, from, raw) : raw;
        return _move(sourceFolder, destFolder, from, to, index, same);
    }
}
