/*
 * Restores a recycled trait-key folder together with its subfolders and keys. ValidateResolution
 * finds the folder in the recycle bin. ValidateAdmission then finds its placement receipt, picks
 * the destination (the explicit one, otherwise the receipt's original parent) and the drop index,
 * and stores both. PopulateCommands registers every key, places the folder, and removes the
 * receipt, the folders and the keys from the bin. The shadow command runs on shallow clones, with
 * the destination chosen the same way isolated on the library clone.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;

namespace Elvoro.Commands.AppDomain.Recycle.Library
{
    // Receipt-backed restore of a recycled trait-key folder, resolved from the live recycle receipts at every execution.
    // The restored folder is a creation-owned command field.
    public class UnRecycleTraitKeyFolderCommand : GroupCommand
    {
        private readonly Func<LibraryManager> resolveLibrary;
        private readonly Func<RecycleBin> resolveRecycle;
        private readonly TraitKeyFolderId folderId;
        /// <summary>
        /// Null means: restore to the parent recorded in the receipt.
        /// </summary>
        private readonly TraitKeyFolderId? destinationFolderId;
        private readonly int? dropIndex;

        [CreationOwned]
        private TraitKeyFolder _folder = null!;
        /// <summary>
        /// Both are filled by ValidateAdmission and read later by ResolveDestination and
        /// PopulateCommands.
        /// </summary>
        private TraitKeyFolderId? _resolvedDestinationId;
        private int? _resolvedIndex;
        /// <summary>
        /// Stored so the receipt can be removed from the bin along with the restored items.
        /// </summary>
        private Guid _receiptId;

        public UnRecycleTraitKeyFolderCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle, TraitKeyFolderId folderId, TraitKeyFolderId? destinationFolderId, int? dropIndex)
        {
            this.resolveLibrary = resolveLibrary;
            this.resolveRecycle = resolveRecycle;
            this.folderId = folderId;
            this.destinationFolderId = destinationFolderId;
            this.dropIndex = dropIndex;
        }

        public UnRecycleTraitKeyFolderCommand(LibraryManager library, RecycleBin recycle, TraitKeyFolderId folderId, TraitKeyFolder? destinationFolder, int? dropIndex)
            : this(() => library, () => recycle, folderId, destinationFolder?.Id, dropIndex)
        {
        }

        protected override Command CreateShadowCommand()
        {
            var libraryClone = resolveLibrary().CloneShallow();
            var recycleClone = resolveRecycle().CloneShallow();
            // With no explicit destination the target comes from the receipt's original parent.
            var shadowReceipt = destinationFolderId is null
                ? recycleClone.Items.Items
                    .OfType<RecycledPlacementReceipt>()
                    .FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.TraitKeyFolder && candidate.ItemId == folderId.Value)
                : null;
            // Example: with an explicit destination D, D is isolated; without one, the receipt's
            // parent is isolated; with neither, no folder is isolated.
            var isolatedDestinationId = destinationFolderId
                ?? (shadowReceipt is null ? null : new TraitKeyFolderId(shadowReceipt.OriginalParentId));
            if (isolatedDestinationId is { } isolatedId)
                RecycleShadowFolderIsolation.IsolateTraitKeyFolder(libraryClone, isolatedId);

            return new UnRecycleTraitKeyFolderCommand(() => libraryClone, () => recycleClone, folderId, destinationFolderId, dropIndex);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // ValidateAdmission uses _folder.Name in its error message, so this has to have run
            // first.
            _folder = resolveRecycle().Items.Items
                .OfType<TraitKeyFolder>()
                .FirstOrDefault(folder => folder.Id == folderId)
                ?? throw new HighLevelValidateException("The recycled trait-key folder no longer exists.");
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            var library = resolveLibrary();
            var receipt = resolveRecycle().Items.Items
                .OfType<RecycledPlacementReceipt>()
                .FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.TraitKeyFolder && candidate.ItemId == folderId.Value)
                ?? throw new HighLevelValidateException($"No recycle receipt was found for trait-key folder '{_folder.Name}'.");
            _receiptId = receipt.Id;

            // An explicit destination takes priority over the receipt's original parent.
            var destinationId = destinationFolderId ?? new TraitKeyFolderId(receipt.OriginalParentId);
            _ = library.FindTraitKeyFolder(destinationId) ?? throw new HighLevelValidateException("The destination folder no longer exists; drag the recycled folder onto a destination instead.");
            _resolvedDestinationId = destinationId;
            // Examples: dropIndex 2 gives 2. A null dropIndex with no explicit destination gives
            // receipt.OriginalIndex. A null dropIndex with an explicit destination stays null.
            _resolvedIndex = dropIndex ?? (destinationFolderId is null ? receipt.OriginalIndex : null);
        }

        private TraitKeyFolder ResolveDestination()
        {
            // The ! relies on ValidateAdmission having set the destination before any child runs.
            return resolveLibrary().FindTraitKeyFolder(_resolvedDestinationId!.Value)
                ?? throw new HighLevelValidateException("The destination folder no longer exists; drag the recycled folder onto a destination instead.");
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            // Undo needs the restored folder to still be in the library.
            if (resolveLibrary().FindTraitKeyFolder(folderId) == null)
                throw new HighLevelValidateException("The restored trait-key folder no longer exists.");
        }

        protected override void PopulateCommands()
        {
            // The top folder and everything GetAllFolders returns, collected so all of their ids
            // leave the bin.
            var folders = new List<TraitKeyFolder> { _folder };
            folders.AddRange(_folder.GetAllFolders());
            var keys = _folder.GetAllTraitKeys();

            foreach (var key in keys)
            {
                // Every key from the subtree is registered before the folder is placed.
                AddCommand(new AddTraitKeyToRegistryCommand(
                    () => resolveLibrary().Registry,
                    key,
                    preserveReferencesOnUndo: true));
            }

            // Only the top folder is passed for placement, at the resolved index.
            AddCommand(new AddFolderCommand<ITraitKeyItem>(
                () => resolveLibrary().TraitRoot,
                ResolveDestination,
                new[] { _folder },
                _resolvedIndex));

            // Receipt first, then folder ids, then key ids, all removed by a single child command.
            var removedIds = new List<Guid> { _receiptId };
            removedIds.AddRange(folders.Select(folder => folder.Id.Value));
            removedIds.AddRange(keys.Select(key => key.Id.Value));
            AddCommand(new IdentityRemoveCommand<IRecyclable>(() => resolveRecycle().Items, removedIds));
        }
    }
}
