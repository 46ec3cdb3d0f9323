/*
 * Moves tag types from the library into the recycle bin. For each type it finds the type's single
 * root folder, then queues child commands that remove that folder, every tag under it and the type
 * itself from the registry. It then queues one final command that adds all of them to the bin,
 * along with two placement receipts per type. The library and the bin are reached only through
 * resolver delegates, so a shadow copy can replay the same steps against shallow clones. The
 * validation hooks check that the ids resolve and that each type has exactly one root; the undo
 * hook checks that the recycled items and receipts are still in the bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library {
    /// <summary>Recycles Tag Types by physical Library identity and returns every physical descendant.</summary>
    public class RecycleTagTypeCommand : GroupCommand {
        /// <summary>
        /// Resolvers are called each time they are needed rather than cached, so every check and
        /// child command sees whatever library or bin the delegate currently returns.
        /// </summary>
        private readonly Func<LibraryManager> resolveLibrary;
        private readonly Func<RecycleBin> resolveRecycle;
        private readonly IReadOnlyList<TagTypeId> typeIds;

        public RecycleTagTypeCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle,
            IReadOnlyList<TagTypeId> typeIds) {
            this.resolveLibrary = resolveLibrary;
            this.resolveRecycle = resolveRecycle;
            this.typeIds = typeIds;
        }

        /// <summary>
        /// Captures the given instances in closures and copies the type ids into a new list, so
        /// later changes to the caller's list do not affect this command.
        /// </summary>
        public RecycleTagTypeCommand(LibraryManager library, RecycleBin recycle, IReadOnlyList<TagType> types)
            : this(() => library, () => recycle, types.Select(type => type.Id).ToList()) {
        }

        protected override Command CreateShadowCommand() {
            // Shallow clones give the shadow command its own library and bin to change; the id
            // list is passed on as the same reference.
            var libraryClone = this.resolveLibrary().CloneShallow();
            var recycleClone = this.resolveRecycle().CloneShallow();
            return new RecycleTagTypeCommand(() => libraryClone, () => recycleClone, this.typeIds);
        }

        protected override void ValidateResolution() {
            base.ValidateResolution();
            this.resolveRecycle();
            // The result is discarded; only resolving the ids against the registry matters here.
            _ = this.resolveLibrary().Registry.Types.Get(this.typeIds.Select(id => id.Value).ToList());
        }

        protected override void ValidateAdmission() {
            base.ValidateAdmission();
            var library = this.resolveLibrary();
            foreach (TagType type in library.Registry.Types.Get(this.typeIds.Select(id => id.Value).ToList())) {
                // Zero roots or two roots both fail; with exactly one, the FirstOrDefault lookup
                // in PopulateCommands has only one candidate.
                int rootCount = library.Tags.Items.Where(folder => folder.Type.Id == type.Id).ToList().Count;
                if (rootCount != 1)
                    throw new HighLevelValidateException("Tag type '" + type.Name + "' must have exactly one matching root folder.");
            }
        }

        protected override void PrepareUndo() {
            base.PrepareUndo();
            var recycle = this.resolveRecycle();
            foreach (TagTypeId typeId in this.typeIds) {
                if (!recycle.Items.Contains(typeId.Value))
                    throw new HighLevelValidateException("A recycled tag type is no longer in the recycle bin.");
                // Checks the type's own receipt, matched by item id and the TagType kind, so a
                // receipt for a different kind with the same id does not count.
                var placement = recycle.Items.Items.OfType<RecycledPlacementReceipt>().Where(receipt =>
                    receipt.ItemId == typeId.Value &&
                    receipt.Kind == RecycledItemKind.TagType);
                if (!placement.Any())
                    throw new HighLevelValidateException("The tag-type placement receipt no longer exists.");
                // The root is found in the bin by the type id it points to, not by its own id,
                // because only the type ids are stored.
                TagFolder root = recycle.Items.Items.OfType<TagFolder>()
                    .FirstOrDefault(folder => folder.Type.Id == typeId)
                    ?? throw new HighLevelValidateException("The recycled tag type's root folder is no longer in the recycle bin.");
                var rootPlacement = recycle.Items.Items.OfType<RecycledPlacementReceipt>().Where(receipt =>
                    receipt.ItemId == root.Id.Value &&
                    receipt.Kind == RecycledItemKind.TagFolder);
                if (!rootPlacement.Any())
                    throw new HighLevelValidateException("The tag type's root-folder placement receipt no longer exists.");
            }
        }

        protected override void PopulateCommands() {
            var library = this.resolveLibrary();
            var types = library.Registry.Types.Get(this.typeIds.Select(id => id.Value).ToList()).ToList();
            // Roots are built in the same order as types, so the Zip below pairs each type with
            // its own root.
            var roots = types.Select(type => library.Tags.Items.FirstOrDefault(folder => folder.Type.Id == type.Id)
                ?? throw new HighLevelValidateException("Tag type '" + type.Name + "' has no matching root folder.")).ToList();
            var recyclables = new List<IRecyclable>();
            foreach ((TagType type, TagFolder root) in types.Zip(roots)) {
                // Both indexes are read while the children are only being queued, so they record
                // positions before any removal and are stored in the receipts.
                int typeIndex = library.Registry.Types.IndexOf(type.Id.Value);
                int rootIndex = library.Tags.IndexOfId(root.Id.Value);
                var descendants = root.GetAllOfType<TagFolder>();
                var tags = root.GetAllOfType<BaseTag>();
                // Child lambdas re-resolve the library rather than capturing the local, so a
                // shadow command's clone is used.
                this.AddCommand(new IdentityRemoveCommand<TagFolder>(() => this.resolveLibrary().Tags, new[] { root.Id.Value }));
                foreach (BaseTag tag in tags)
                    this.AddCommand(new RemoveTagFromRegistryCommand(() => this.resolveLibrary().Registry, tag.Id));
                this.AddCommand(new RemoveTagTypeFromRegistryCommand(() => this.resolveLibrary().Registry, type.Id, true));
                recyclables.Add(type);
                recyclables.Add(root);
                recyclables.AddRange(descendants);
                recyclables.AddRange(tags);
                recyclables.Add(new RecycledPlacementReceipt(type.Id.Value, RecycledItemKind.TagType, Guid.Empty, typeIndex));
                // The folder receipt also records the tag count; for example, a root holding 3
                // tags stores rootIndex and 3.
                recyclables.Add(new RecycledPlacementReceipt(root.Id.Value, RecycledItemKind.TagFolder, Guid.Empty, rootIndex, tags.Count));
            }
            // All recyclables for every type go into the bin in one batch, after all removals have
            // been queued.
            this.AddCommand(new IdentityAddCommand<IRecyclable>(() => this.resolveRecycle().Items, recyclables));
        }
    }
}
