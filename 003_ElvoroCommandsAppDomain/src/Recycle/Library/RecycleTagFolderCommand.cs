/*
 * Moves one Library tag folder, the folders and tags found under it, and a placement receipt into
 * the recycle bin as one grouped command. Admission rejects type-root folders and folders without
 * a containing folder, and records the parent id and the folder's index there for the receipt.
 * Population removes the folder from that parent, drops every found tag from the registry, and
 * adds all folders, tags and the receipt to the bin in one add. A shadow copy repeats the same
 * steps against shallow clones, and undo preparation checks that the folder and its receipt are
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
    /// Recycles a Library tag folder and its subtree as a clean, undoable aggregate.
    /// </summary>
    public class RecycleTagFolderCommand : GroupCommand
    {
        private readonly Func<LibraryManager> _resolveManager;
        private readonly Func<RecycleBin> _resolveRecycle;
        private readonly TagFolderId _folderId;
        /// <summary>
        /// Unset until ValidateAdmission assigns it; ResolveParent and PopulateCommands depend on
        /// it.
        /// </summary>
        private TagFolderId? _parentId;
        /// <summary>
        /// The folder's position among its parent's items, captured before removal for the receipt.
        /// </summary>
        private int _originalIndex;

        public RecycleTagFolderCommand(Func<LibraryManager> resolveManager, Func<RecycleBin> resolveRecycle,
            TagFolderId folderId)
        {
            _resolveManager = resolveManager;
            _resolveRecycle = resolveRecycle;
            _folderId = folderId;
        }

        public RecycleTagFolderCommand(LibraryManager manager, RecycleBin recycle, TagFolder folder) :
            this(() => manager, () => recycle, folder.Id)
        {
        }

        private TagFolder ResolveFolder() => _resolveManager().FindFolder(_folderId) ??
                                             throw new HighLevelValidateException("The tag folder no longer exists.");

        /// <summary>
        /// Relies on the id recorded by ValidateAdmission; calling it before that fails on the
        /// unset id.
        /// </summary>
        private TagFolder ResolveParent() =>
            _resolveManager().FindFolder(_parentId!.Value) ??
            throw new HighLevelValidateException("The parent tag folder no longer exists.");

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            _ = _resolveRecycle();
            _ = ResolveFolder();
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();
            LibraryManager manager = _resolveManager();
            TagFolder folder = ResolveFolder();
            // A folder listed directly in manager.Tags.Items counts as a type root and is refused
            // here.
            if (manager.Tags.Items.Any(rootFolder => rootFolder.Id == _folderId))
            {
                throw new HighLevelValidateException(
                    $"Cannot delete the root folder for type '{folder.Type.Name}'; delete the tag type instead.");
            }

            TagFolder containing = manager.FindContainingFolder(_folderId.Value) ??
                                   throw new HighLevelValidateException(
                                       $"Tag folder '{folder.Name}' is not placed in another folder.");
            _parentId = containing.Id;
            // Example: if the parent holds [X, F, Y], the index recorded for F is 1.
            _originalIndex = containing.Items.Items.IndexOfById(_folderId.Value);
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            RecycleBin recycle = _resolveRecycle();
            if (!recycle.Items.Contains(_folderId.Value))
            {
                throw new HighLevelValidateException("The recycled tag folder is no longer in the recycle bin.");
            }
            // All returns true when no receipt names this folder, which triggers the throw.
            if (recycle.Items.Items.OfType<RecycledPlacementReceipt>().All(receipt => receipt.ItemId != _folderId.Value))
            {
                throw new HighLevelValidateException("The tag-folder placement receipt no longer exists.");
            }
        }

        protected override Command CreateShadowCommand()
        {
            LibraryManager clonedManager = _resolveManager().CloneShallow();
            RecycleBin clonedRecycle = _resolveRecycle().CloneShallow();
            // Only the folder's parent is isolated in the clone, because the queued folder removal
            // changes that parent.
            TagFolder? folder = clonedManager.FindContainingFolder(_folderId.Value);
            if (folder != null)
            {
                RecycleShadowFolderIsolation.IsolateTagFolder(clonedManager, folder.Id);
            }
            return new RecycleTagFolderCommand(() => clonedManager, () => clonedRecycle, _folderId);
        }

        protected override void PopulateCommands()
        {
            TagFolder folder = ResolveFolder();
            // Resolved up front so a missing parent throws before any child command is queued.
            TagFolder parent = ResolveParent();
            // Passes ResolveParent itself, so the removal finds the parent through this command's
            // resolver instead of holding this instance.
            AddCommand(new RemoveFolderCommand<ITagExplore>(
                ResolveParent, [_folderId.Value]));
            var folders = new List<TagFolder> { folder };
            // The recycled folder leads the list, followed by every TagFolder that GetAllOfType
            // returns beneath it.
            folders.AddRange(folder.GetAllOfType<TagFolder>());
            var tags = folder.GetAllOfType<BaseTag>();
            foreach (BaseTag tag in tags)
            {
                // Only tags are dropped from the registry; folders leave the library through the
                // single parent removal.
                AddCommand(new RemoveTagFromRegistryCommand(() => _resolveManager().Registry, tag.Id));
            }

            // Room for every folder and tag plus one receipt. Example: a folder with two
            // subfolders and three tags gives 3 + 3 + 1 = 7 entries, and the receipt records a tag
            // count of 3.
            var recyclables = new List<IRecyclable>(folders.Count + tags.Count + 1);
            recyclables.AddRange(folders);
            recyclables.AddRange(tags);
            recyclables.Add(new RecycledPlacementReceipt(_folderId.Value, RecycledItemKind.TagFolder,
                parent.Id.Value,
                _originalIndex, tags.Count));
            // One add puts folders, tags and the receipt into the bin in that order.
            AddCommand(new IdentityAddCommand<IRecyclable>(
                () => _resolveRecycle().Items, recyclables));
        }
    }
}
