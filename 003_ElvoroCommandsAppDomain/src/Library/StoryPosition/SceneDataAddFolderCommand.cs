/*
 * Adds scene items (single scenes or scene folders) into a story folder and, in its recycle-aware
 * form, pairs each added item with a custody command that gets the recycle bin resolver, a
 * still-referenced check and a row builder. Execute validates against the root, runs every custody
 * step, then does the base add; undo runs the base undo, then every custody undo. PrepareUndo must
 * run while the items still sit in the destination: it records each item's folder id and index
 * and, if any item's scenes are still referenced, builds the shared cached rows. A failed custody
 * step is raised as an exception, never returned as a command error.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Library.StoryPosition
{
    /// <summary>
    /// Add interacted scene cards into a story folder. Draggable scene handles into an allowed story folder, including
    /// <see cref="Elvoro.AppDomain.Library.StoryPosition.SceneFolder"/>'s.
    /// </summary>
    public class SceneDataAddFolderCommand : AddFolderCommand<ISceneExplore>
    {
        /// <summary>
        /// Resolvers are kept and called at execute and undo time, so they see the current root and
        /// destination.
        /// </summary>
        private readonly Func<SceneFolder> _resolveRoot;
        private readonly Func<SceneFolder> _resolveFolder;
        private readonly IReadOnlyList<ISceneExplore> _addItems;
        /// <summary>
        /// Receives every scene id found under one added item; it is only called when that set is
        /// non-empty.
        /// </summary>
        private readonly Func<IReadOnlyCollection<SceneId>, bool> _hasCanonicalReferences;
        /// <summary>
        /// One entry per added item in the recycle-aware constructors, empty in the internal ones,
        /// which makes PrepareUndo return early and leaves MovedAnyToRecycleBin false.
        /// </summary>
        private readonly List<CreationUndoCustodyCommand<IRecyclable>> _custody;
        /// <summary>
        /// Built on first use and reset by PrepareUndo, so each undo gets fresh receipt ids and the
        /// placements recorded just before it.
        /// </summary>
        private IReadOnlyDictionary<Guid, IReadOnlyList<IRecyclable>>? _custodyRows;
        /// <summary>
        /// Keyed by added item id; holds the destination folder id and the item's index there,
        /// taken before undo removes the item.
        /// </summary>
        private readonly Dictionary<Guid, (Guid FolderId, int Index)> _pendingPlacements = [];


        /// <summary>
        /// Use during Recycle.
        /// </summary>
        public SceneDataAddFolderCommand(
            Func<SceneFolder> resolveRoot,
            Func<SceneFolder> resolveFolder,
            IReadOnlyList<ISceneExplore> addItems,
            Func<RecycleBin> resolveRecycle,
            Func<IReadOnlyCollection<SceneId>, bool> hasCanonicalReferences,
            int? addIndex = null)
            : base(resolveRoot, resolveFolder, addItems, addIndex)
        {
            // The base constructor has already run by now, so these null checks come after it.
            _resolveRoot = resolveRoot;
            _resolveFolder = resolveFolder;
            _addItems = addItems;
            ArgumentNullException.ThrowIfNull(resolveRecycle);
            _hasCanonicalReferences = hasCanonicalReferences
                ?? throw new ArgumentNullException(nameof(hasCanonicalReferences));
            // Needs hasCanonicalReferences checked first, because each custody predicate captures
            // it.
            _custody = BuildCustody(addItems, resolveRecycle, hasCanonicalReferences);
        }

        /// <summary>
        /// Recycle-aware add constructor taking already resolved folders and recycle bin.
        /// </summary>
        public SceneDataAddFolderCommand(
            SceneFolder root,
            SceneFolder folder,
            IReadOnlyList<ISceneExplore> addItems,
            RecycleBin? recycle,
            Func<IReadOnlyCollection<SceneId>, bool> hasCanonicalReferences,
            int? addIndex = null)
            : this(
                resolveRoot: () => root,
                resolveFolder: () => folder,
                addItems: addItems,
                resolveRecycle: () => recycle!,
                hasCanonicalReferences: hasCanonicalReferences,
                addIndex: addIndex)
        {
        }

        /// <summary>
        /// Internal constructor to set up the command with resolved dependencies.
        /// </summary>
        internal SceneDataAddFolderCommand(
            Func<SceneFolder> resolveRoot,
            Func<SceneFolder> resolveFolder,
            IReadOnlyList<ISceneExplore> addItems,
            int? addIndex = null)
            : base(resolveRoot, resolveFolder, addItems, addIndex)
        {
            _resolveRoot = resolveRoot;
            _resolveFolder = resolveFolder;
            _addItems = addItems;
            // No custody: execute and undo reduce to validation plus the base add and remove.
            _custody = [];
        }

        /// <summary>
        /// Internal constructor to set up the command with resolved dependencies.
        /// Throwaway add.
        /// </summary>
        internal SceneDataAddFolderCommand(
            SceneFolder root,
            SceneFolder folder,
            IReadOnlyList<ISceneExplore> addItems,
            int? addIndex = null)
            : this(
                resolveRoot: () => root,
                resolveFolder: () => folder,
                addItems: addItems,
                addIndex: addIndex)
        {
        }

        /// <summary>
        /// Gets whether any child command moved data into the recycle bin.
        /// </summary>
        public bool MovedAnyToRecycleBin
            => _custody.Any(custody => custody.MovedToRecycleBin);

        protected override void DoExecute()
        {
            // Validate Add
            var folder = _resolveFolder();
            // Runs before any custody step, so a rejected add leaves custody untouched.
            folder.ValidateAdd(_resolveRoot(), _addItems);

            foreach (var custody in _custody)
            {
                // Custody commands run in add order, each before the base add.
                RunCustodyStep(custody.Execute);
            }

            // The actual insert into the destination happens only after every custody step
            // succeeded.
            base.DoExecute();
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            // Throwaway adds skip placement capture entirely.
            if (_custody.Count == 0)
            {
                return;
            }

            var destination = _resolveFolder();

            // Record where each added item sits in the destination before undo removes it.
            _pendingPlacements.Clear();
            // Dropping the cache here makes the next BuildCustodyRows compose rows against the
            // placements recorded below.
            _custodyRows = null;
            foreach (var added in _addItems)
            {
                // A duplicate id overwrites the earlier entry, leaving one placement per id.
                _pendingPlacements[added.Id] =
                    (
                    FolderId: destination.Id.Value,
                    Index: Elvoro.Core.Structures.Lists.UniqueListSearch.IndexOfById(destination.Items.Items, added.Id)
                    );
            }

            // Compose custody rows now, while placements are known, for items that are still referenced.
            foreach (var added in _addItems)
            {
                // Items whose scenes are unreferenced, or that hold no scenes, trigger no build
                // here, though the first build composes rows for every item.
                if (IsStillReferenced(added, _hasCanonicalReferences))
                {
                    BuildCustodyRows(added);
                }
            }
        }

        protected override void DoUndo()
        {
            // Base undo removes the items first; custody undos then run in add order against
            // placements captured in PrepareUndo.
            base.DoUndo();

            foreach (var custody in _custody)
            {
                RunCustodyStep(custody.Undo);
            }
        }

        // Throw. Never propogating project invariant failures into the user CommandError pipeline.
        // Structually infrastructure.
        private static void RunCustodyStep(Func<CommandResult> step)
        {
            // Example: a failed result whose error type is InvariantError becomes
            // ChildCommandInvariantFailException; any other failure, including one with a null
            // Error, becomes ChildCommandSoftFailException.
            var child = step();

            if (child.Success) return;

            if (child.Error?.Type == CommandErrorType.InvariantError)
            {
                throw new ChildCommandInvariantFailException(child);
            }

            throw new ChildCommandSoftFailException(child);
        }

        private List<CreationUndoCustodyCommand<IRecyclable>> BuildCustody(
            IReadOnlyList<ISceneExplore> addItems,
            Func<RecycleBin> resolveRecycle,
            Func<IReadOnlyCollection<SceneId>, bool> hasCanonicalReferences)
        {
            // Capacity matches the one-per-item count.
            var custody = new List<CreationUndoCustodyCommand<IRecyclable>>(addItems.Count);

            foreach (var item in addItems)
            {
                // One custody command per added root.
                custody.Add(new CreationUndoCustodyCommand<IRecyclable>(
                    resolveRecycle,
                    (IRecyclable)item,
                    () => IsStillReferenced(item, hasCanonicalReferences),
                    () => BuildCustodyRows(item),
                    nameof(item),
                    null));
            }

            return custody;
        }

        // True when any scene under the item is still canonically referenced.
        private static bool IsStillReferenced(
            ISceneExplore item,
            Func<IReadOnlyCollection<SceneId>, bool> hasCanonicalReferences)
        {
            // Walks the whole subtree, so a folder counts as referenced if any nested scene is.
            var sceneIds = EnumerateScenes([item])
                .Select(scene => scene.Id)
                .ToList();

            // An empty set short-circuits to false without calling the callback.
            return sceneIds.Count > 0 && hasCanonicalReferences(sceneIds);
        }

        /// <summary>
        /// The first call builds rows for every added item at once and caches them, so all items of
        /// one command share the same creation pass and later calls of the same undo reuse them. Duplicate
        /// ids keep only the first item. It throws if the item has no placement recorded.
        /// </summary>
        private IReadOnlyList<IRecyclable> BuildCustodyRows(ISceneExplore item)
            => (_custodyRows ??= _addItems
                .DistinctBy(added => added.Id)
                .ToDictionary(
                    added => added.Id,
                    added => ComposeCustodyRows(added, Guid.NewGuid(), DateTimeOffset.UtcNow)))[item.Id];

        private IReadOnlyList<IRecyclable> ComposeCustodyRows(ISceneExplore item, Guid receiptId, DateTimeOffset deletedAtUtc)
        {
            // Throws KeyNotFoundException if PrepareUndo did not record a placement for this id.
            var (folderId, index) = _pendingPlacements[item.Id];

            // A lone scene yields two rows, the scene and its receipt with zero swept items.
            if (item is SceneData scene)
            {
                return
                [
                    scene,
                        new RecycledPlacementReceipt(
                            id: receiptId,
                            itemId: scene.Id.Value,
                            kind: RecycledItemKind.SceneData,
                            originalParentId: folderId,
                            originalIndex: index,
                            deletedAtUtc: deletedAtUtc,
                            sweptItemCount: 0,
                            scrubbedReferenceCount: 0)
                ];
            }

            // Anything that is neither SceneData nor SceneFolder fails this cast.
            var folder = (SceneFolder)item;
            var descendantFolders = folder.GetAllOfType<SceneFolder>();
            var descendantScenes = folder.GetAllOfType<SceneData>();

            // The extra two slots hold the folder itself and the receipt. Example: a folder with 2
            // subfolders and 5 scenes yields 9 rows and sweptItemCount 5.
            var rows = new List<IRecyclable>(descendantFolders.Count + descendantScenes.Count + 2)
            {
                folder
            };

            rows.AddRange(descendantFolders);
            rows.AddRange(descendantScenes);
            // The receipt goes last, after the folder, its descendant folders and its descendant
            // scenes.
            rows.Add(
                new RecycledPlacementReceipt(
                    id: receiptId,
                    itemId: folder.Id.Value,
                    kind: RecycledItemKind.SceneFolder,
                    originalParentId: folderId,
                    originalIndex: index,
                    deletedAtUtc: deletedAtUtc,
                    sweptItemCount: descendantScenes.Count,
                    scrubbedReferenceCount: 0));

            return rows;
        }

        /// <summary>
        /// Lazy depth-first walk; items that are neither scenes nor folders are skipped.
        /// </summary>
        private static IEnumerable<SceneData> EnumerateScenes(IEnumerable<ISceneExplore> items)
        {
            foreach (var item in items)
            {
                if (item is SceneData scene)
                {
                    yield return scene;
                    continue;
                }

                if (item is SceneFolder folder)
                {
                    // Recursion follows the folder's own item list, so nesting depth sets the
                    // recursion depth.
                    foreach (var nested in EnumerateScenes(folder.Items.Items))
                    {
                        yield return nested;
                    }
                }
            }
        }
    }
}
