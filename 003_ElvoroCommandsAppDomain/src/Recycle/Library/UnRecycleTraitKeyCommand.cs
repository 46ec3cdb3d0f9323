/*
 * Restores recycled trait keys by grouping child commands: one registry add per key, one placement
 * of all keys into the destination folder, then one removal of the ids from the recycle bin.
 * Validation rejects an unresolvable bin lookup, a missing destination folder, or a key that is
 * already registered. PrepareUndo requires every key to still be registered. The shadow command
 * runs on shallow clones of the library and bin, with the destination folder isolated on the
 * library clone.
 */
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;

namespace Elvoro.Commands.AppDomain.Recycle.Library
{
    // Composite restore of recycled trait keys: registry membership per key, placement in the destination folder
    // and removal from the recycle bin. State resolves at execution.
    public class UnRecycleTraitKeyCommand : GroupCommand
    {
        private readonly Func<LibraryManager> resolveLibrary;
        private readonly Func<RecycleBin> resolveRecycle;
        private readonly TraitKeyFolderId folderId;
        private readonly int? dropIndex;
        /// <summary>
        /// Ids rather than objects; the key objects are looked up in the recycle bin when the
        /// children are built.
        /// </summary>
        private readonly IReadOnlyList<TraitKeyId> keyIds;

        public UnRecycleTraitKeyCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle, TraitKeyFolderId folderId, int? dropIndex, IReadOnlyList<TraitKeyId> keyIds)
        {
            this.resolveLibrary = resolveLibrary;
            this.resolveRecycle = resolveRecycle;
            this.folderId = folderId;
            this.dropIndex = dropIndex;
            this.keyIds = keyIds;
        }

        /// <summary>
        /// Converts the folder and keys to ids and wraps the fixed managers in lambdas.
        /// </summary>
        public UnRecycleTraitKeyCommand(LibraryManager library, RecycleBin recycle, TraitKeyFolder folder, int? dropIndex, IReadOnlyList<TraitKey> keys)
            : this(() => library, () => recycle, folder.Id, dropIndex, keys.Select(k => k.Id).ToList())
        {
        }

        protected override Command CreateShadowCommand()
        {
            var libraryClone = resolveLibrary().CloneShallow();
            var recycleClone = resolveRecycle().CloneShallow();
            // Isolates only the destination folder on the clone, since that is where the shadow's
            // placement writes.
            RecycleShadowFolderIsolation.IsolateTraitKeyFolder(libraryClone, folderId);
            return new UnRecycleTraitKeyCommand(() => libraryClone, () => recycleClone, folderId, dropIndex, keyIds);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            var library = resolveLibrary();
            resolveRecycle().Items.GetItems(keyIds.Select(id => id.Value).ToList());
            // Fails early if the destination folder has gone, before any child command is built.
            _ = library.FindTraitKeyFolder(folderId) ?? throw new HighLevelValidateException("The destination trait-key folder no longer exists.");
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            var library = resolveLibrary();
            // All-or-nothing: restoring k1 and k2 fails entirely if k2 is already registered.
            if (keyIds.Any(id => library.Registry.TraitKeys.Exists(id.Value)))
                throw new HighLevelValidateException("Cannot unrecycle trait keys that are already registered.");
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            var registry = resolveLibrary().Registry;
            // Undo needs every restored key still present in the registry; one missing key blocks
            // it.
            if (keyIds.Any(id => !registry.TraitKeys.Exists(id.Value)))
                throw new HighLevelValidateException("A restored trait key is no longer registered.");
        }

        protected override void PopulateCommands()
        {
            // Only ids that match a TraitKey currently in the bin become objects; the removal
            // below still receives the full id list.
            var keys = resolveRecycle().Items.Items
                .OfType<TraitKey>()
                .Where(k => keyIds.Contains(k.Id))
                .ToList();

            foreach (var key in keys)
            {
                // Each key gets its own registry command, and all of them are added before the
                // placement.
                AddCommand(new AddTraitKeyToRegistryCommand(
                    () => resolveLibrary().Registry,
                    key,
                    preserveReferencesOnUndo: true));
            }

            AddCommand(new AddFolderCommand<ITraitKeyItem>(
                () => resolveLibrary().TraitRoot,
                ResolveDestination,
                keys.Cast<ITraitKeyItem>().ToList(),
                dropIndex));

            // Removal from the bin is added last, after registration and placement.
            AddCommand(new IdentityRemoveCommand<IRecyclable>(() => resolveRecycle().Items, keyIds.Select(id => id.Value).ToList()));
        }

        private TraitKeyFolder ResolveDestination()
        {
            return resolveLibrary().FindTraitKeyFolder(folderId)
                ?? throw new HighLevelValidateException("The destination trait-key folder no longer exists.");
        }
    }
}
