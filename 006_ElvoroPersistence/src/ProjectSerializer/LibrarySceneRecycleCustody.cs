/*
 * Picks out the recycle bin's top-level scenes whose recycle receipts trace back to a folder of
 * the given workspace. The folder ids of the workspace's three scene positions are gathered first.
 * The bin's recycled folders and placement receipts are then indexed by id. A local recursive
 * check follows a scene's receipt to its original parent folder. When that folder sits inside
 * another recycled folder, it follows that folder's own receipt, until it reaches a workspace
 * folder or runs out of links.
 */
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;

namespace Elvoro.Persistence.ProjectSerializer;

/// <summary>
/// Derives the scenes which have one exact recycled-folder lineage. Scene ids are
/// graph-unique, so the membership sets do not need to be proven globally disjoint.
/// </summary>
internal static class LibrarySceneRecycleCustody
{
    internal static IReadOnlyList<SceneData> ForWorkspace(
        ProjectWorkspace workspace,
        RecycleBin recycleBin)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(recycleBin);

        // These ids belong to the pre-restore tree. A recycled copy of the same exact
        // folder id must not be considered one of those live roots after restore.
        HashSet<Guid> workspaceFolderIds = EnumerateFolders(
                workspace.StoryScenePosition,
                workspace.OffScreenScenePosition,
                workspace.PotentialScenePosition)
            .Select(folder => folder.Id.Value)
            .ToHashSet();

        // ToDictionary throws if two recycled folders share an id; the receipt dictionaries below
        // throw the same way when two scene receipts, or two folder receipts, share an ItemId.
        Dictionary<Guid, SceneFolder> recycledFolders = recycleBin.Items.Items
            .OfType<SceneFolder>()
            .ToDictionary(folder => folder.Id.Value);
        RecycledPlacementReceipt[] receipts = recycleBin.Items.Items
            .OfType<RecycledPlacementReceipt>()
            .ToArray();
        RecycledPlacementReceipt[] folderReceipts = receipts
            .Where(receipt => receipt.Kind == RecycledItemKind.SceneFolder)
            .ToArray();
        Dictionary<Guid, RecycledPlacementReceipt> directSceneReceipts = receipts
            .Where(receipt => receipt.Kind == RecycledItemKind.SceneData)
            .ToDictionary(receipt => receipt.ItemId);

        // For each recycled folder receipt, this holds the ids of every folder in that folder's
        // subtree, root included. A receipt whose folder is not in the bin maps to an empty set,
        // so it can never match.
        Dictionary<Guid, HashSet<Guid>> folderMembersByRootId = folderReceipts
            .ToDictionary(
                receipt => receipt.ItemId,
                receipt => recycledFolders.TryGetValue(receipt.ItemId, out SceneFolder? folder)
                    ? EnumerateFolders(folder).Select(member => member.Id.Value).ToHashSet()
                    : []);
        Dictionary<Guid, HashSet<Guid>> sceneMembersByRootId = folderReceipts
            .ToDictionary(
                receipt => receipt.ItemId,
                receipt => recycledFolders.TryGetValue(receipt.ItemId, out SceneFolder? folder)
                    ? folder.GetAllOfType<SceneData>()
                        .Select(sceneData => sceneData.Id.Value)
                        .ToHashSet()
                    : []);

        // Example: a scene receipt names parent F2, F2 lies inside recycled folder R, and R's
        // receipt names parent W from the workspace. IsRecycled(F2) finds F2 in R's member set and
        // recurses to W, which returns true.
        bool IsRecycled(Guid parentFolderId, HashSet<Guid> visitedFolderIds)
        {
            if (workspaceFolderIds.Contains(parentFolderId))
            {
                return true;
            }

            // An id that was already visited returns false, which keeps cycles among receipts from
            // recursing forever.
            if (!visitedFolderIds.Add(parentFolderId))
            {
                return false;
            }

            foreach (RecycledPlacementReceipt receipt in folderReceipts)
            {
                if (folderMembersByRootId[receipt.ItemId].Contains(parentFolderId) &&
                    IsRecycled(receipt.OriginalParentId, visitedFolderIds))
                {
                    return true;
                }
            }

            return false;
        }

        bool IsRecycledScene(SceneData sceneData)
        {
            Guid sceneId = sceneData.Id.Value;
            // Each lineage check starts with a fresh visited set, so folders marked on one path do
            // not block the next check.
            if (directSceneReceipts.TryGetValue(sceneId, out RecycledPlacementReceipt? receipt) &&
                IsRecycled(receipt.OriginalParentId, []))
            {
                return true;
            }

            foreach (RecycledPlacementReceipt folderReceipt in folderReceipts)
            {
                if (sceneMembersByRootId[folderReceipt.ItemId].Contains(sceneId) &&
                    IsRecycled(folderReceipt.OriginalParentId, []))
                {
                    return true;
                }
            }

            return false;
        }

        // Only scenes stored directly in the bin's item list are candidates; the filter runs while
        // ToArray copies the results.
        return recycleBin.Items.Items
            .OfType<SceneData>()
            .Where(IsRecycledScene)
            .ToArray();
    }

    private static IEnumerable<SceneFolder> EnumerateFolders(params SceneFolder[] roots)
    {
        // Reversing the roots and each folder's children keeps the depth-first, pre-order output
        // in their given order.
        Stack<SceneFolder> pending = new(roots.Reverse());
        HashSet<Guid> observedIds = [];

        while (pending.TryPop(out SceneFolder? folder))
        {
            // A repeated id is skipped, so shared or cyclic folders are yielded once and the loop
            // ends.
            if (!observedIds.Add(folder.Id.Value))
            {
                continue;
            }

            yield return folder;
            foreach (SceneFolder childFolder in folder.Items.Items
                         .OfType<SceneFolder>()
                         .Reverse())
            {
                pending.Push(childFolder);
            }
        }
    }
}
