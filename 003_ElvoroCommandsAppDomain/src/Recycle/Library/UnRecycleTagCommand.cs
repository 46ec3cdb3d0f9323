/*
 * Restores recycled tags from the recycle bin into the library, either into one chosen destination
 * folder or back into the folder each tag's receipt names. ValidateResolution checks that every
 * selected tag is still in the bin and that the target folder exists. PopulateCommands then queues
 * child commands: registry re-adds, folder placements, and finally one removal of the tags and
 * their placement receipts from the bin. PrepareUndo requires that every restored tag sits in some
 * folder. Library and bin are reached through resolver delegates, so CreateShadowCommand can
 * rebuild the same command over shallow clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library
{
    /// <summary>
    /// Restores recycled tags either into a chosen destination folder or back to each tag's original folder,
    /// then removes the tags and their placement receipts from the recycle bin.
    /// </summary>
    public class UnRecycleTagCommand : GroupCommand
    {
        /// <summary>
        /// Resolvers are invoked at each use rather than cached, which lets the shadow command
        /// substitute cloned instances.
        /// </summary>
        private readonly Func<LibraryManager> resolveLibrary;
        private readonly Func<RecycleBin> resolveRecycle;
        /// <summary>
        /// When null, each tag is restored to its receipt's original folder and dropIndex is not
        /// read.
        /// </summary>
        private readonly TagFolderId? folderId;
        private readonly int? dropIndex;
        private readonly IReadOnlyList<TagId> tagIds;

        public UnRecycleTagCommand(
            Func<LibraryManager> resolveLibrary,
            Func<RecycleBin> resolveRecycle,
            TagFolderId? folderId,
            int? dropIndex,
            IReadOnlyList<TagId> tagIds)
        {
            this.resolveLibrary = resolveLibrary;
            this.resolveRecycle = resolveRecycle;
            this.folderId = folderId;
            this.dropIndex = dropIndex;
            this.tagIds = tagIds;
        }

        /// <summary>
        /// Wraps the fixed library and bin in delegates and copies the tag ids into a new list at
        /// construction.
        /// </summary>
        public UnRecycleTagCommand(LibraryManager library, RecycleBin recycle, TagFolder folder, int? dropIndex, IReadOnlyList<BaseTag> tags)
            : this(() => library, () => recycle, folder.Id, dropIndex, tags.Select(t => t.Id).ToList())
        { }

        /// <summary>
        /// Passes no destination or index, so restoring falls back to each tag's original folder.
        /// </summary>
        public UnRecycleTagCommand(LibraryManager library, RecycleBin recycle, IReadOnlyList<BaseTag> tags)
            : this(() => library, () => recycle, null, null, tags.Select(t => t.Id).ToList())
        { }

        /// <summary>
        /// The shadow works on shallow clones so that a trial run leaves the live library and bin
        /// untouched. The folder the tags are restored into (the destination, or else each receipt's
        /// original folder) is isolated in the clone before the command is rebuilt over it.
        /// </summary>
        protected override Command CreateShadowCommand()
        {
            var libraryClone = resolveLibrary().CloneShallow();
            var recycleClone = resolveRecycle().CloneShallow();
            // Receipts identify tags by the raw value, which is why matching compares id.Value
            // with ItemId.
            if (folderId is TagFolderId isolatedFolderId)
                RecycleShadowFolderIsolation.IsolateTagFolder(libraryClone, isolatedFolderId);
            else
                // Without a destination each tag goes back to the folder its receipt names, so
                // those folders are the ones isolated.
                foreach (var receipt in recycleClone.Items.Items.OfType<RecycledPlacementReceipt>()
                    .Where(r => r.Kind == RecycledItemKind.Tag && tagIds.Any(id => id.Value == r.ItemId)))
                    RecycleShadowFolderIsolation.IsolateTagFolder(libraryClone, new TagFolderId(receipt.OriginalParentId));
            // The rebuilt command resolves to the clones, so its child commands change only the
            // clones.
            return new UnRecycleTagCommand(
                () => libraryClone,
                () => recycleClone,
                folderId,
                dropIndex,
                tagIds);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            var library = resolveLibrary();
            var recycle = resolveRecycle();
            // Tag ids currently in the bin; a selected id that is missing fails validation, while
            // a duplicate id passes.
            var recycled = recycle.Items.Items.OfType<BaseTag>().Select(tag => tag.Id).ToHashSet();

            foreach (var id in tagIds)
                if (!recycled.Contains(id))
                    throw new HighLevelValidateException("A tag selected for restore is no longer in the recycle bin.");

            // With a destination, receipts are irrelevant and only the destination's existence is
            // checked.
            if (folderId is TagFolderId destinationId)
            {
                if (library.FindFolder(destinationId) is null)
                    throw new HighLevelValidateException("The destination tag folder no longer exists.");
                return;
            }

            foreach (var tagId in tagIds)
            {
                // The first matching receipt is used; a missing receipt fails with the same
                // message as a deleted original folder.
                var receipt = recycle.Items.Items.OfType<RecycledPlacementReceipt>()
                    .FirstOrDefault(r => r.Kind == RecycledItemKind.Tag && r.ItemId == tagId.Value);
                if (receipt is null || library.FindFolder(new TagFolderId(receipt.OriginalParentId)) is null)
                    throw new HighLevelValidateException("The original folder no longer exists; drag the recycled tag onto a destination instead.");
            }
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            var library = resolveLibrary();
            // Every tag must end up inside a folder after the restore, otherwise undo preparation
            // throws.
            foreach (var id in tagIds)
                if (library.FindContainingFolder(id.Value) is null)
                    throw new HighLevelValidateException("A restored tag no longer has a live folder placement.");
        }

        protected override void PopulateCommands()
        {
            var library = resolveLibrary();
            var recycle = resolveRecycle();
            // Only tags still in the bin are matched, and they follow the bin's order rather than
            // the order of tagIds.
            var matchedTags = recycle.Items.Items.OfType<BaseTag>()
                .Where(tag => tagIds.Contains(tag.Id))
                .ToList();

            // Registry re-adds are queued before any folder placement.
            foreach (var tag in matchedTags)
                AddCommand(AddTagToRegistryCommand.ForRestoredTag(() => resolveLibrary().Registry, tag));

            if (folderId is TagFolderId destinationId)
            {
                var folder = library.FindFolder(destinationId);
                // The placement command needs the first library entry whose Type equals the
                // folder's Type; if none exists, or the folder is gone, no placement is queued.
                var sameFolder = folder is null ? null : library.Tags.Items.FirstOrDefault(candidate => candidate.Type.Equals(folder.Type));
                // All matched tags are inserted together at dropIndex in the destination.
                if (folder is not null && sameFolder is not null)
                    AddCommand(new Elvoro.Commands.AppDomain.FileExplorer.AddFolderCommand<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ITagExplore>(sameFolder, folder, matchedTags.Cast<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ITagExplore>().ToList(), dropIndex));
            }
            else
            {
                foreach (var tag in matchedTags)
                {
                    var receipt = recycle.Items.Items.OfType<RecycledPlacementReceipt>()
                        .FirstOrDefault(r => r.Kind == RecycledItemKind.Tag && r.ItemId == tag.Id.Value);
                    if (receipt != null)
                    {
                        var destination = library.FindFolder(new TagFolderId(receipt.OriginalParentId));
                        var sameFolder = destination is null ? null : library.Tags.Items.FirstOrDefault(candidate => candidate.Type.Equals(destination.Type));
                        // The original index is clamped to the folder's current size: an
                        // OriginalIndex of 7 in a folder of 4 items inserts at 4, the end.
                        if (destination is not null && sameFolder is not null)
                            AddCommand(new Elvoro.Commands.AppDomain.FileExplorer.AddFolderCommand<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ITagExplore>(sameFolder, destination, [tag], Math.Min(receipt.OriginalIndex, destination.Items.Count)));
                    }
                }
            }

            // Removal targets both the tag ids and the ids of their receipts; restoring two tags
            // with two receipts removes four bin items.
            var removedIds = tagIds.Select(id => id.Value).ToList();
            var purgeIds = recycle.Items.Items.OfType<RecycledPlacementReceipt>()
                .Where(receipt => receipt.Kind == RecycledItemKind.Tag && removedIds.Contains(receipt.ItemId))
                .Select(receipt => receipt.Id);
            // Removal is queued last, and ToList fixes the receipt ids at population time.
            AddCommand(new IdentityRemoveCommand<IRecyclable>(
                () => resolveRecycle().Items,
                removedIds.Concat(purgeIds).ToList()));
        }
    }
}
