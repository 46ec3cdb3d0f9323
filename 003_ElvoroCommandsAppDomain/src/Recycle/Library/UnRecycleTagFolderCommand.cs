/*
 * Restores a recycled tag folder from the recycle bin into the library by building a group of
 * sub-commands. Resolution finds the folder in the bin. Admission then finds its placement
 * receipt, picks the destination (the explicit one, or else the receipt's original parent), checks
 * that the types match and that a root of that type exists, and settles the insert index.
 * PopulateCommands uses those cached results to re-register the nested tags, insert the folder,
 * and clear the receipt and every restored id from the bin.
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
using Elvoro.Core.Structures.Collections;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public class UnRecycleTagFolderCommand : GroupCommand
{
    /// <summary>
    /// The library and bin are reached through resolvers called at each use, so a shadow copy of
    /// this command can point them at clones.
    /// </summary>
    private Func<LibraryManager> resolveLibrary;
    private Func<RecycleBin> resolveRecycle;
    private TagFolderId folderId;
    private TagFolderId? destinationFolderId;
    private int? dropIndex;
    /// <summary>
    /// These four fields are set during ValidateResolution and ValidateAdmission and read by the
    /// resolve helpers and PopulateCommands, which therefore depend on validation having run first.
    /// </summary>
    private TagFolder _folder;
    private TagFolderId? _destinationId;
    private int? _resolvedIndex;
    private Guid _receiptId;

    public UnRecycleTagFolderCommand(Func<LibraryManager> resolveLibrary, Func<RecycleBin> resolveRecycle, TagFolderId folderId, TagFolderId? destinationFolderId, int? dropIndex)
    {
        this.resolveLibrary = resolveLibrary;
        this.resolveRecycle = resolveRecycle;
        this.folderId = folderId;
        this.destinationFolderId = destinationFolderId;
        this.dropIndex = dropIndex;
    }

    /// <summary>
    /// A null destination folder gives a null destination id, which means restoring to the
    /// receipt's original parent.
    /// </summary>
    public UnRecycleTagFolderCommand(LibraryManager library, RecycleBin recycle, TagFolderId folderId, TagFolder destinationFolder, int? dropIndex)
        : this(() => library, () => recycle, folderId, destinationFolder?.Id, dropIndex) { }

    /// <summary>
    /// The shadow runs against shallow clones of the library and recycle bin. The destination
    /// (chosen, or else the receipt's original parent) is isolated in the cloned library first, so
    /// the shadow's changes stay off the live tree.
    /// </summary>
    protected override Command CreateShadowCommand()
    {
        var libraryClone = resolveLibrary().CloneShallow();
        var recycleClone = resolveRecycle().CloneShallow();
        var receipt = recycleClone.Items.Items.OfType<RecycledPlacementReceipt>()
            .FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.TagFolder && candidate.ItemId == folderId.Value);
        // If there is no explicit destination and no receipt, no folder is isolated and the shadow
        // runs against the unaltered clone.
        if ((destinationFolderId ?? (receipt is null ? null : new TagFolderId(receipt.OriginalParentId))) is { } destination)
        {
            RecycleShadowFolderIsolation.IsolateTagFolder(libraryClone, destination);
        }
        // The shadow gets the original destinationFolderId, not the computed destination, so its
        // own admission repeats the same fallback to the receipt.
        return new UnRecycleTagFolderCommand(() => libraryClone, () => recycleClone, folderId, destinationFolderId, dropIndex);
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var recycle = resolveRecycle();
        // Fails once the folder has left the bin, for example after it has already been restored.
        _folder = recycle.Items.Items.OfType<TagFolder>().FirstOrDefault(folder => folder.Id == folderId)
            ?? throw new HighLevelValidateException("The recycled tag folder no longer exists.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var library = resolveLibrary();
        var receipt = resolveRecycle().Items.Items.OfType<RecycledPlacementReceipt>()
            .FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.TagFolder && candidate.ItemId == folderId.Value)
            ?? throw new HighLevelValidateException($"No recycle receipt was found for tag folder '{_folder.Name}'.");
        _receiptId = receipt.Id;
        // An explicit destination overrides the receipt's original parent. The type check below
        // applies either way.
        var originalParentId = destinationFolderId ?? new TagFolderId(receipt.OriginalParentId);
        var destination = library.FindFolder(originalParentId)
            ?? throw new HighLevelValidateException("The destination folder no longer exists; drag the recycled folder onto a destination instead.");
        if (!destination.Type.Equals(_folder.Type))
        {
            throw new HighLevelValidateException(
                "Cannot restore a tag folder into a folder of a different type.");
        }
        _destinationId = originalParentId;
        if (!library.Tags.Items.Any(candidate => candidate.Type.Equals(_folder.Type)))
        {
            throw new HighLevelValidateException($"No root folder registered for type '{_folder.Type.Name}'.");
        }
        // Example: with no drop index and no explicit destination, an OriginalIndex of 5 and a
        // destination holding 3 items gives min(5, 3) = 3, which appends the folder at the end.
        // With an explicit destination and no drop index, the index stays null.
        _resolvedIndex = dropIndex ?? (destinationFolderId is null ? Math.Min(receipt.OriginalIndex, destination.Items.Count) : (int?)null);
    }

    /// <summary>
    /// Looks up the admitted id again when called, so it finds the folder in whichever library the
    /// resolver currently returns.
    /// </summary>
    private TagFolder ResolveDestination()
        => resolveLibrary().FindFolder(_destinationId!.Value)
           ?? throw new HighLevelValidateException("The destination folder no longer exists; drag the recycled folder onto a destination instead.");

    private TagFolder ResolveRoot()
        => resolveLibrary().Tags.Items.FirstOrDefault(candidate => candidate.Type.Equals(_folder.Type))
           ?? throw new HighLevelValidateException($"No root folder registered for type '{_folder.Type.Name}'.");

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // Undo needs the restored folder to still be in the library.
        if (resolveLibrary().FindFolder(folderId) is null)
        {
            throw new HighLevelValidateException("The restored tag folder no longer exists.");
        }
    }

    protected override void PopulateCommands()
    {
        var folders = new List<TagFolder> { _folder };
        // The folder and its nested subfolders are collected only to supply the ids removed from
        // the bin below.
        folders.AddRange(_folder.GetAllOfType<TagFolder>());
        var tags = _folder.GetAllOfType<BaseTag>();
        foreach (var tag in tags)
        {
            // Every tag nested under the folder gets its own registry-add command, queued ahead of
            // the folder insertion.
            AddCommand(AddTagToRegistryCommand.ForRestoredTag(() => resolveLibrary().Registry, tag));
        }
        AddCommand(new AddFolderCommand<ITagExplore>(ResolveRoot, ResolveDestination, new Holder<ITagExplore>(_folder), _resolvedIndex));
        var restoredIds = new List<Guid> { _receiptId };
        restoredIds.AddRange(folders.Select(folder => folder.Id.Value));
        restoredIds.AddRange(tags.Select(tag => tag.Id.Value));
        // A single removal takes the receipt, the folder, its subfolders and its tags out of the
        // bin by id.
        AddCommand(new IdentityRemoveCommand<IRecyclable>(() => resolveRecycle().Items, restoredIds));
    }
}
