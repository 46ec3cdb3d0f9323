/*
 * Moves trait keys from the library registry into the recycle bin. For each key it queues a
 * removal from the containing folder, if one is found, then a removal from the registry. It then
 * queues a single add of all keys to the bin. No placement receipts are recorded. Children reach
 * the library and bin only through resolver delegates. The shadow copy clones both and isolates
 * each affected folder in the library clone, so the shadow's folder edits stay in the clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library {
    /// <summary>Recycles Trait Keys by physical key/folder identity.</summary>
    public class RecycleTraitKeyCommand : GroupCommand {
        private readonly Func<LibraryManager> resolveLibrary;
        private readonly Func<RecycleBin> resolveRecycle;
        private readonly IReadOnlyList<TraitKeyId> keyIds;

        public RecycleTraitKeyCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle,
            IReadOnlyList<TraitKeyId> keyIds) {
            this.resolveLibrary = resolveLibrary;
            this.resolveRecycle = resolveRecycle;
            this.keyIds = keyIds;
        }

        public RecycleTraitKeyCommand(LibraryManager library, RecycleBin recycle,
            IReadOnlyList<TraitKey> keys)
            : this(() => library, () => recycle, keys.Select(k => k.Id).ToList()) {
        }

        protected override Command CreateShadowCommand() {
            var libraryClone = this.resolveLibrary().CloneShallow();
            var recycleClone = this.resolveRecycle().CloneShallow();
            // A key without a containing folder is skipped here, and no isolation is done for it.
            foreach (TraitKeyId id in this.keyIds) {
                TraitKeyFolder? folder = libraryClone.FindContainingTraitKeyFolder(id);
                if (folder != null)
                    RecycleShadowFolderIsolation.IsolateTraitKeyFolder(libraryClone, folder.Id);
            }
            return new RecycleTraitKeyCommand(() => libraryClone, () => recycleClone, this.keyIds);
        }

        protected override void ValidateResolution() {
            base.ValidateResolution();
            this.resolveRecycle();
            // The result is discarded; only resolving the keys against the registry matters here.
            _ = this.resolveLibrary().Registry.TraitKeys.Get(this.keyIds.Select(id => id.Value).ToList());
        }

        protected override void PrepareUndo() {
            base.PrepareUndo();
            var recycle = this.resolveRecycle();
            foreach (TraitKeyId keyId in this.keyIds) {
                // Only the keys' presence in the bin is checked; no folder or receipt data is
                // verified.
                if (!recycle.Items.Contains(keyId.Value))
                    throw new HighLevelValidateException("A recycled trait key is no longer in the recycle bin.");
            }
        }

        protected override void PopulateCommands() {
            var library = this.resolveLibrary();
            var keys = library.Registry.TraitKeys.Get(this.keyIds.Select(id => id.Value).ToList()).ToList();
            foreach (TraitKey key in keys) {
                TraitKeyFolder? containingFolder = library.FindContainingTraitKeyFolder(key.Id);
                if (containingFolder != null) {
                    // Stores the folder id rather than the folder, so ResolveFolder finds the
                    // folder again in whichever library the resolver returns when the child runs.
                    TraitKeyFolderId containingFolderId = containingFolder.Id;
                    this.AddCommand(new RemoveFolderCommand<ITraitKeyItem>(() => this.ResolveFolder(containingFolderId), new[] { key.Id.Value }));
                }
                // The registry removal is queued whether or not a containing folder was found.
                this.AddCommand(new RemoveTraitKeyFromRegistryCommand(() => this.resolveLibrary().Registry, key.Id, true));
            }
            // Keys are added to the bin in registry order as one batch, after every removal has
            // been queued.
            this.AddCommand(new IdentityAddCommand<IRecyclable>(() => this.resolveRecycle().Items, keys.Cast<IRecyclable>().ToList()));
        }

        /// <summary>
        /// Throws if the folder has disappeared by the time the child command resolves it.
        /// </summary>
        private TraitKeyFolder ResolveFolder(TraitKeyFolderId folderId) {
            return this.resolveLibrary().FindTraitKeyFolder(folderId)
                ?? throw new HighLevelValidateException("The trait key's Library folder no longer exists.");
        }
    }
}
