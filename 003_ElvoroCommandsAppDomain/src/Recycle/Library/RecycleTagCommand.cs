/*
 * Moves a set of Library tags into the recycle bin as one grouped command. The library and the bin
 * are reached through resolver delegates, so the same command can be rebuilt against shallow
 * clones for a shadow run. Validation requires every tag to sit in a folder. Population then
 * queues, per tag, a folder removal and a registry removal, and finally one add of all tags plus
 * their placement receipts to the bin. Undo preparation checks that each tag and its receipt are
 * still in the bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library
{
    /// <summary>
    /// Recycles Library tags together with receipts of their folder placements.
    /// </summary>
    public class RecycleTagCommand : GroupCommand
    {
        /// <summary>
        /// Resolvers are called again at each use, so nested commands act on whatever instance the
        /// delegate returns at that moment.
        /// </summary>
        private readonly Func<LibraryManager> _resolveLibrary;
        private readonly Func<RecycleBin> _resolveRecycle;
        /// <summary>
        /// Only ids are kept; PopulateCommands looks the tag objects up in the registry by these.
        /// </summary>
        private readonly IReadOnlyList<TagId> _tagIds;

        public RecycleTagCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle,
            IReadOnlyList<TagId> tagIds)
        {
            _resolveLibrary = resolveLibrary;
            _resolveRecycle = resolveRecycle;
            _tagIds = tagIds;
        }

        /// <summary>
        /// Binds the resolvers to fixed instances and keeps only each tag's Id.
        /// </summary>
        public RecycleTagCommand(LibraryManager library, RecycleBin recycle, IReadOnlyList<BaseTag> tags) :
            this(() => library, () => recycle, tags.Select(t => t.Id).ToList())
        {
        }

        protected override Command CreateShadowCommand()
        {
            // The shadow works on shallow clones so its removals and bin additions land on copies.
            RecycleBin recycleClone = _resolveRecycle().CloneShallow();
            LibraryManager libraryClone = _resolveLibrary().CloneShallow();
            foreach (TagId tagId in _tagIds)
            {
                TagFolder? folder = libraryClone.FindContainingFolder(tagId.Value);
                if (folder != null)
                {
                    // Runs once per tag, so tags sharing a folder isolate that same folder id more
                    // than once.
                    RecycleShadowFolderIsolation.IsolateTagFolder(libraryClone, folder.Id);
                }
            }
            return new RecycleTagCommand(() => libraryClone, () => recycleClone, _tagIds);
        }

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // Called only so a failing resolver throws during validation; the result is discarded.
            _ = _resolveRecycle();
            LibraryManager library = _resolveLibrary();
            // A single unplaced tag rejects the whole batch.
            if (_tagIds.Any(id => library.FindContainingFolder(id.Value) == null))
            {
                throw new HighLevelValidateException("Cannot recycle tags that are not placed in a library folder.");
            }
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            RecycleBin recycle = _resolveRecycle();
            foreach (TagId tagId in _tagIds)
            {
                if (!recycle.Items.Contains(tagId.Value))
                {
                    throw new HighLevelValidateException("A recycled tag is no longer in the recycle bin.");
                }
                // All returns true when no receipt names this tag, which triggers the throw.
                if (recycle.Items.Items.OfType<RecycledPlacementReceipt>().All(receipt => receipt.ItemId != tagId.Value))
                {
                    throw new HighLevelValidateException("A tag placement receipt no longer exists.");
                }
            }
        }

        protected override void PopulateCommands()
        {
            LibraryManager library = _resolveLibrary();
            IReadOnlyList<BaseTag> tags = library.Registry.Tags.Get(_tagIds.Select(id => id.Value).ToList());
            // Each tag contributes itself plus at most one receipt.
            var recyclables = new List<IRecyclable>(tags.Count * 2);
            recyclables.AddRange(tags);
            foreach (BaseTag tag in tags)
            {
                TagFolder? folder = library.FindContainingFolder(tag.Id.Value);
                if (folder != null)
                {
                    // The index is read before the folder removal is queued, so it is the
                    // pre-removal position. Example: tags A and B at positions 0 and 1 of folder F
                    // yield receipts (A, F, 0) and (B, F, 1).
                    recyclables.Add(new RecycledPlacementReceipt(tag.Id.Value, RecycledItemKind.Tag,
                        folder.Id.Value,
                        folder.Items.Items.IndexOfById(tag.Id.Value)));
                    // The removal's resolver looks the folder up again by this id through the
                    // current library, rather than keeping the folder object.
                    TagFolderId containingFolderId = folder.Id;
                    AddCommand(new RemoveFolderCommand<ITagExplore>(
                        () => ResolveFolder(containingFolderId), [tag.Id.Value]));
                }
                // Queued for every found tag, including one with no containing folder.
                AddCommand(new RemoveTagFromRegistryCommand(() => _resolveLibrary().Registry, tag.Id));
            }

            // One add covers the whole batch: tags first, then the receipts, in queue order.
            AddCommand(new IdentityAddCommand<IRecyclable>(
                () => _resolveRecycle().Items, recyclables));
        }

        /// <summary>
        /// Throws if the folder was removed from the resolved library.
        /// </summary>
        private TagFolder ResolveFolder(TagFolderId folderId) =>
            _resolveLibrary().FindFolder(folderId) ?? throw new HighLevelValidateException(
                "The tag's Library folder no longer exists.");
    }
}
