/*
 * Restores a scene folder from the recycle bin into the library, either under an explicit
 * destination folder or under the parent recorded on its recycle receipt. ValidateResolution finds
 * the folder among the bin's top-level items. ValidateAdmission then finds the matching receipt,
 * resolves the destination, requires it to share a root section with the original parent, and
 * settles the insertion index; its error message reads the _folder that ValidateResolution set.
 * PopulateCommands queues two child commands: an add into the destination, then a removal from the
 * bin of the receipt and of the ids of every restored folder and scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library
{
    public sealed class UnRecycleSceneFolderCommand : GroupCommand
    {
        private readonly Func<LibraryManager> _resolveLibrary;
        private readonly Func<RecycleBin> _resolveRecycle;
        private readonly SceneFolderId _folderId;
        private readonly SceneFolderId? _destinationFolderId;
        private readonly int? _dropIndex;
        /// <summary>
        /// Set during validation and read with null-forgiving operators in PopulateCommands, so
        /// they depend on validation having run first.
        /// </summary>
        private SceneFolder? _folder;
        private SceneFolder? _destination;
        private int? _resolvedIndex;
        private Guid _receiptId;

        public UnRecycleSceneFolderCommand(
            Func<LibraryManager> resolveLibrary,
            Func<RecycleBin> resolveRecycle,
            SceneFolderId folderId,
            SceneFolderId? destinationFolderId,
            int? dropIndex)
        {
            _resolveLibrary = resolveLibrary;
            _resolveRecycle = resolveRecycle;
            _folderId = folderId;
            _destinationFolderId = destinationFolderId;
            _dropIndex = dropIndex;
        }

        /// <summary>
        /// Wraps fixed instances in resolvers; a null destinationFolder leaves the destination id
        /// null, so the receipt's original parent is used.
        /// </summary>
        public UnRecycleSceneFolderCommand(
            LibraryManager library,
            RecycleBin recycle,
            SceneFolderId folderId,
            SceneFolder? destinationFolder,
            int? dropIndex)
            : this(() => library, () => recycle, folderId, destinationFolder?.Id, dropIndex)
        {
        }

        protected override Command? CreateShadowCommand()
        {
            var libraryClone = _resolveLibrary().CloneShallow();
            var recycleClone = _resolveRecycle().CloneShallow();
            // The shadow runs against shallow clones, so the drop target is isolated in the
            // library clone before the copy is built. With no explicit destination, that target is
            // the parent recorded on the folder's receipt.
            var shadowDestinationId = _destinationFolderId ?? (recycleClone.Items.Items.OfType<RecycledPlacementReceipt>().FirstOrDefault(candidate =>
                candidate.Kind == RecycledItemKind.SceneFolder && candidate.ItemId == _folderId.Value) is RecycledPlacementReceipt shadowReceipt
                ? new SceneFolderId(shadowReceipt.OriginalParentId)
                : (SceneFolderId?)null);
            // Isolation is skipped when no destination is given and no matching receipt exists in
            // the cloned bin.
            if (shadowDestinationId is SceneFolderId destinationFolderId) RecycleShadowFolderIsolation.IsolateSceneFolder(libraryClone, destinationFolderId);
            // The copy gets the original nullable destination rather than shadowDestinationId, so
            // it looks up the receipt again in the cloned bin.
            return new UnRecycleSceneFolderCommand(() => libraryClone, () => recycleClone, _folderId, _destinationFolderId, _dropIndex);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            var recycle = _resolveRecycle();
            // Only top-level bin items are searched, so a folder held inside another recycled
            // folder is not found here.
            _folder = recycle.Items.Items.OfType<SceneFolder>().FirstOrDefault(folder => folder.Id == _folderId)
                ?? throw new HighLevelValidateException("The recycled scene folder no longer exists.");
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            var library = _resolveLibrary();
            var receipt = _resolveRecycle().Items.Items.OfType<RecycledPlacementReceipt>().FirstOrDefault(candidate =>
                candidate.Kind == RecycledItemKind.SceneFolder && candidate.ItemId == _folderId.Value)
                ?? throw new HighLevelValidateException($"No recycle receipt was found for scene folder '{_folder!.Name}'.");
            _receiptId = receipt.Id;
            // An explicit destination overrides the receipt; otherwise the folder goes back under
            // its original parent.
            var destinationId = _destinationFolderId ?? new SceneFolderId(receipt.OriginalParentId);
            _destination = library.FindSceneFolder(destinationId)
                ?? throw new HighLevelValidateException("The destination folder no longer exists; drag the recycled folder onto a destination instead.");
            var originalRoot = ResolveDestinationRoot(library, new SceneFolderId(receipt.OriginalParentId));
            var destinationRoot = ResolveDestinationRoot(library, destinationId);
            // For example, if the original parent sits under the story root and the chosen
            // destination sits under the off-screen root, the root ids differ and the restore is
            // rejected.
            if (originalRoot.Id != destinationRoot.Id) throw new HighLevelValidateException("A recycled scene folder can only be restored within its original scene section.");
            // An explicit drop index always wins. Without one, a restore to the original parent
            // clamps the recorded index to the current child count: OriginalIndex 5 with 3
            // children gives 3. An explicit destination with no drop index passes null to the add
            // command.
            _resolvedIndex = _dropIndex ?? (_destinationFolderId is null ? Math.Min(receipt.OriginalIndex, _destination.Items.Count) : (int?)null);
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            // Undo needs the restored folder to still be in the library; if it has been removed
            // since, this throws.
            _ = _resolveLibrary().FindSceneFolder(_folderId) ?? throw new HighLevelValidateException("The restored scene folder no longer exists.");
        }

        protected override void PopulateCommands()
        {
            var library = _resolveLibrary();
            // Holds the restored folder first, then every nested folder, so all their ids can be
            // cleared from the bin.
            var folderIds = new List<SceneFolder> { _folder! };
            folderIds.AddRange(_folder!.GetAllOfType<SceneFolder>());
            var sceneIds = _folder!.GetAllOfType<SceneData>();
            base.AddCommand(new SceneDataAddFolderCommand(
                () => ResolveDestinationRoot(library, _destination!.Id),
                () => _destination!,
                new[] { _folder! },
                _resolvedIndex));
            // The receipt id comes first; each folder and scene id contributes its underlying
            // Guid, matching the receipts' ItemId values.
            var receiptIds = new List<Guid> { _receiptId };
            receiptIds.AddRange(folderIds.Select(folder => folder.Id.Value));
            receiptIds.AddRange(sceneIds.Select(scene => scene.Id.Value));
            base.AddCommand(new IdentityRemoveCommand<Elvoro.AppDomain.GlobalSupport.Interfaces.IRecyclable>(() => _resolveRecycle().Items, receiptIds));
        }

        private static SceneFolder ResolveDestinationRoot(LibraryManager library, SceneFolderId destinationId)
        {
            // Roots are tried in this fixed order, and the first root whose subtree contains the
            // id is returned.
            if (ContainsFolder(library.StoryScenePosition, destinationId)) return library.StoryScenePosition;
            if (ContainsFolder(library.OffScreenScenePosition, destinationId)) return library.OffScreenScenePosition;
            if (ContainsFolder(library.PotentialScenePosition, destinationId)) return library.PotentialScenePosition;
            throw new HighLevelValidateException("The scene-folder restore destination is outside the canonical roots.");
        }

        /// <summary>
        /// A depth-first search: a root matches itself, or any folder nested at any depth beneath
        /// it.
        /// </summary>
        private static bool ContainsFolder(SceneFolder root, SceneFolderId folderId) =>
            root.Id == folderId || root.Items.Items.OfType<SceneFolder>().Any(child => ContainsFolder(child, folderId));
    }
}
