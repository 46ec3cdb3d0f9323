/*
 * Looks up scene data by id across the library's story, off-screen and potential roots, and also
 * across the recycle bin when a bin resolver is given. It also decides whether a scene may own
 * potential links. Resolve and All are the shared lookups, and IsReferenced builds on All.
 * IsEligibleOwner combines the folder-tree checks, IsReferenced and the bin's placement receipts.
 * CloneRecycleForShadow gives shadow commands a bin copy in which the owner scene is a separate
 * object, so it can be edited without touching the live owner.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials
{
    using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;
    internal static class PotentialSceneResolver
    {
        /// <summary>
        /// The library lookup wins, and the recycle bin is searched only when the library has no
        /// match. With a null resolveRecycle, bin items are never found and the result is null.
        /// </summary>
        public static SceneData Resolve(LibraryManager library, Func<RecycleBin> resolveRecycle, SceneId sceneDataId)
        {
            SceneData found = library.FindSceneData(sceneDataId);
            if (found != null)
                return found;
            if (resolveRecycle == null)
                return null;
            return resolveRecycle().Items.Items.OfType<SceneData>()
                .FirstOrDefault(data => data.Id == sceneDataId);
        }

        /// <summary>
        /// The result lists the story tree first, then the off-screen tree, the potential tree and
        /// finally the recycle bin. The shared seen set keeps only the first copy of each id, so a
        /// scene present in two places is listed once, under the earliest source.
        /// </summary>
        public static IReadOnlyList<SceneData> All(LibraryManager library, Func<RecycleBin> resolveRecycle)
        {
            HashSet<SceneId> seen = new HashSet<SceneId>();
            List<SceneData> result = new List<SceneData>();
            AddTree(library.StoryScenePosition, seen, result);
            AddTree(library.OffScreenScenePosition, seen, result);
            AddTree(library.PotentialScenePosition, seen, result);
            if (resolveRecycle != null)
            {
                foreach (SceneData data in resolveRecycle().Items.Items.OfType<SceneData>())
                {
                    if (seen.Add(data.Id))
                        result.Add(data);
                }
            }
            return result;
        }

        /// <summary>
        /// Searches the whole tree under folder, not just its direct children. Any root can be
        /// passed in; IsEligibleOwner uses it with all three.
        /// </summary>
        public static bool IsInPotentialRoot(SceneFolder folder, SceneId sceneDataId)
        {
            return folder.GetAllOfType<SceneData>().Any(data => data.Id == sceneDataId);
        }

        /// <summary>
        /// True when any scene from All, recycled scenes included, holds a potential link whose
        /// Data has the target id, that is, when the target is already some scene's potential.
        /// </summary>
        public static bool IsReferenced(LibraryManager library, Func<RecycleBin> resolveRecycle, SceneId targetSceneDataId)
        {
            return All(library, resolveRecycle)
                .SelectMany(data => data.Potentials.Items)
                .Any(link => link.Data.Id == targetSceneDataId);
        }

        public static bool IsEligibleOwner(LibraryManager library, Func<RecycleBin> resolveRecycle, SceneId ownerSceneDataId)
        {
            // A scene filed in the potential tree is never an owner. This check runs first, so it
            // wins even if the same id also sits under another root.
            if (IsInPotentialRoot(library.PotentialScenePosition, ownerSceneDataId))
                return false;
            // A live story or off-screen scene may own potentials only while no scene links to it
            // as a potential.
            if (IsInPotentialRoot(library.StoryScenePosition, ownerSceneDataId)
                || IsInPotentialRoot(library.OffScreenScenePosition, ownerSceneDataId))
            {
                return !IsReferenced(library, resolveRecycle, ownerSceneDataId);
            }
            // Without a bin resolver, a scene found under none of the roots cannot be eligible.
            if (resolveRecycle == null)
                return false;
            RecycleBin recycle = resolveRecycle();
            if (recycle.Items.Items.OfType<SceneData>().All(data => data.Id != ownerSceneDataId))
                return false;

            // The receipt is the one recorded for the owner itself or, failing that, a
            // SceneData-kind receipt whose ItemId names a recycled SceneFolder containing the
            // owner. The recycled scene is eligible only if that receipt's original parent is the
            // story or off-screen root, or a folder beneath one of them.
            List<RecycledPlacementReceipt> placements = recycle.Items.Items.OfType<RecycledPlacementReceipt>().ToList();
            RecycledPlacementReceipt sceneReceipt =
                placements.FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.SceneData
                    && candidate.ItemId == ownerSceneDataId.Value)
                ?? placements.Where(candidate => candidate.Kind == RecycledItemKind.SceneData)
                    .FirstOrDefault(candidate => recycle.Items.Items.OfType<SceneFolder>()
                        .FirstOrDefault(folder => folder.Id.Value == candidate.ItemId)
                        ?.GetAllOfType<SceneData>()
                        .Any(data => data.Id == ownerSceneDataId) == true);
            if (sceneReceipt == null)
                return false;
            return IsFolderInRoot(library.StoryScenePosition, sceneReceipt.OriginalParentId)
                || IsFolderInRoot(library.OffScreenScenePosition, sceneReceipt.OriginalParentId);
        }

        /// <summary>
        /// The bin is copied shallowly, and the owner is rebuilt with its fields copied,
        /// shallow-cloned Beats and Metrics, and the same links added to the new object's
        /// Potentials. Link edits made by a shadow command then land on this new owner, not on the
        /// live source. If the owner is not in the bin, the plain shallow clone is returned.
        /// </summary>
        public static RecycleBin CloneRecycleForShadow(RecycleBin recycle, SceneId ownerSceneDataId)
        {
            RecycleBin clone = recycle.CloneShallow();
            SceneData source = clone.Items.Items.OfType<SceneData>()
                .FirstOrDefault(data => data.Id == ownerSceneDataId);
            if (source == null)
                return clone;
            SceneData owner = new SceneData(
                source.Id,
                source.Title,
                source.Summary,
                source.OnScreen,
                source.Beats.CloneShallow(),
                source.Metrics.CloneShallow())
            {
                Status = source.Status,
                PovCharacterId = source.PovCharacterId,
                Notes = source.Notes,
                DraftStatusNudgeDismissed = source.DraftStatusNudgeDismissed
            };
            owner.Potentials.AddRange(source.Potentials.Items);
            clone.Items.Replace(source, owner);
            return clone;
        }

        /// <summary>
        /// Matches the root folder's own id or the id of any folder beneath it. For example, a
        /// receipt whose original parent is the story root itself is accepted by the first
        /// comparison.
        /// </summary>
        internal static bool IsFolderInRoot(SceneFolder folder, Guid folderId)
        {
            return folder.Id.Value == folderId
                || folder.GetAllOfType<SceneFolder>().Any(f => f.Id.Value == folderId);
        }

        private static void AddTree(SceneFolder folder, ISet<SceneId> seen, ICollection<SceneData> result)
        {
            foreach (SceneData data in folder.GetAllOfType<SceneData>())
            {
                if (seen.Add(data.Id))
                    result.Add(data);
            }
        }
    }
}
