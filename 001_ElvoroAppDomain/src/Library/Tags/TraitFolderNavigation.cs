/*
 * Static helpers that search a trait folder tree recursively, depth-first in item order. They turn
 * item ids into folders, positions and ranges for moves and drops. Failed lookups return null or
 * (null, -1) rather than throwing, so callers must test the result. The range, index, slot and
 * cycle helpers look only at one folder's direct items and hand the work to shared list and
 * drop-index utilities.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AppDomain.Library.Tags;

public static class TraitFolderNavigation
{
    public static TraitFolder? FindParentFolder(TraitFolder folder, Guid itemId)
    {
        // Each item is compared before its subtree is searched, and the search stops at the first
        // hit. A match deep inside an earlier subfolder therefore wins over a later sibling.
        foreach (var item in folder.Items.Items)
        {
            if (item.Id == itemId) return folder;
            if (item is TraitFolder subFolder)
            {
                var found = FindParentFolder(subFolder, itemId);
                if (found != null) return found;
            }
        }
        return null;
    }

    public static TraitFolder? FindFolderById(TraitFolder folder, Guid folderId)
    {
        // The root itself can match here, whereas FindParentFolder compares only child ids.
        if (folder.Id.Value == folderId) return folder;
        foreach (var item in folder.Items.Items)
        {
            if (item is TraitFolder subFolder)
            {
                var found = FindFolderById(subFolder, folderId);
                if (found != null) return found;
            }
        }
        return null;
    }

    public static (TraitFolder? folder, int index) FindPositionInFolder(TraitFolder folder, Guid itemId)
    {
        for (var i = 0; i < folder.Items.Items.Count; i++)
        {
            if (folder.Items.Items[i].Id == itemId)
                return (folder, i);
            if (folder.Items.Items[i] is TraitFolder subFolder)
            {
                var found = FindPositionInFolder(subFolder, itemId);
                if (found.folder != null) return found;
            }
        }
        return (null, -1);
    }

    public static (Guid startId, Guid endId) FindRangeBoundaries(TraitFolder folder, IReadOnlyList<Guid> ids)
    {
        var items = folder.Items.Items;
        var (first, last) = Core.Structures.Lists.UniqueListSearch.ContiguousBlockRange(items, ids);
        // When the returned first index is greater than last, no range is reported and both ids
        // come back as Guid.Empty.
        if (first <= last)
            return (items[first].Id, items[last].Id);
        return (Guid.Empty, Guid.Empty);
    }

    public static int IndexOfTraitItem(IReadOnlyList<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ITagItem> items, Guid id) =>
        Core.Structures.Lists.UniqueListSearch.IndexOfById(items, id);

    public static int GapToSlot(TraitFolder folder, Guid fromId, int gapIndex)
    {
        var fromIndex = IndexOfTraitItem(folder.Items.Items, fromId);
        return DropIndexMath.GapToSlot(gapIndex, fromIndex);
    }

    public static bool BlockCreatesCycle(TraitFolder source, Guid fromId, Guid toId, Guid destinationId) =>
        ExplorerUtils.BlockCreatesCycle<TraitFolder, Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ITagItem>(source.Items.Items, fromId, toId, destinationId);

    public static TraitFolder? FindNamedChildFolder(TraitFolder parent, string name) =>
        parent.Items.Items.OfType<TraitFolder>()
            .FirstOrDefault(folder => folder.Name == name);
}
