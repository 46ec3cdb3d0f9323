/*
 * Moves one non-root background-note folder out of its parent and into the recycle bin as a
 * grouped command. ValidateResolution rejects a missing folder or the root. ValidateAdmission
 * records the parent id, the folder's slot in the parent and the list of items to recycle, and
 * PopulateCommands turns these into two steps: remove from the parent, then append to the bin. The
 * library and bin are reached through resolver delegates, so CreateShadowCommand can run the same
 * steps against shallow clones.
 */
namespace Elvoro.Commands.AppDomain.Recycle.Library;

using System;
using System.Collections.Generic;
using System.Linq;

using Core.CommandCore;
using Core.CommandCore.Contiguous.Identity;
using Core.Ids;
using Core.Structures.Lists;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Core.Structures.Trees;

/// <summary>
/// Recycles a non-root background-note folder by removing it from its parent folder and appending
/// the folder, its nested folders and notes, and a placement receipt to the project recycle bin.
/// </summary>
public sealed class RecycleBackgroundNoteFolderCommand : GroupCommand
{
    /// <summary>
    /// Resolvers are invoked at each use rather than once, so every phase works on whatever library
    /// and bin the delegate returns at that moment.
    /// </summary>
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly BackgroundNoteFolderId _folderId;
    /// <summary>
    /// Null until ValidateAdmission runs; if the parent removal executes before then, ResolveParent
    /// throws a CommandPreconditionException.
    /// </summary>
    private BackgroundNoteFolderId? _parentId;
    /// <summary>
    /// Filled by ValidateAdmission; if PopulateCommands ran first, the bin add would receive this
    /// empty list.
    /// </summary>
    private IReadOnlyList<IRecyclable> _recyclables = Array.Empty<IRecyclable>();
    /// <summary>
    /// The folder's position in its parent's item list before removal, carried into the placement
    /// receipt.
    /// </summary>
    private int _originalIndex;

    /// <summary>Builds the deliberate delayed-resolution entry.</summary>
    public RecycleBackgroundNoteFolderCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        BackgroundNoteFolderId folderId)
    {
        _resolveLibrary = resolveLibrary;
        _resolveRecycle = resolveRecycle;
        _folderId = folderId;
    }

    /// <summary>Compatibility constructor.</summary>
    public RecycleBackgroundNoteFolderCommand(
        LibraryManager library,
        RecycleBin recycle,
        BackgroundNoteFolderId folderId)
        : this(() => library, () => recycle, folderId)
    {
    }

    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var library = _resolveLibrary();
        _ = _resolveRecycle();
        var folder = library.FindBackgroundNoteFolder(_folderId)
            ?? throw new Core.Support.Exceptions.HighLevelValidateException("The background-note folder no longer exists.");
        // Comparing raw id values rather than instances, so the root is refused whichever object
        // FindBackgroundNoteFolder returns for it.
        if (folder.Id.Value == library.BackgroundNoteRoot.Id.Value)
        {
            throw new Core.Support.Exceptions.HighLevelValidateException("The background-note root cannot be recycled.");
        }
    }

    /// <inheritdoc />
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var library = _resolveLibrary();
        var folder = library.FindBackgroundNoteFolder(_folderId)
            ?? throw new Core.Support.Exceptions.HighLevelValidateException("The background-note folder no longer exists.");
        var parent = library.FindContainingBackgroundNoteFolder(folder.Id.Value)
            ?? throw new Core.Support.Exceptions.HighLevelValidateException(
                $"The parent of background-note folder '{folder.Name}' no longer exists.");
        _parentId = parent.Id;
        // The index is taken before anything is removed, so it is the folder's original slot, for
        // example 2 when it is the third item.
        _originalIndex = UniqueListSearch.IndexOfById<global::Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IBackgroundNoteExplore>(parent.Items.Items, folder.Id.Value);

        var childFolders = folder.GetAllOfType<BackgroundNoteFolder>();
        var notes = folder.GetAllOfType<BackgroundNote>();
        // The extra 2 in the capacity covers the folder itself and the receipt: with 2 subfolders
        // and 3 notes the list holds 7 entries, ordered folder, subfolders, notes, receipt.
        var sequence = new List<IRecyclable>(childFolders.Count + notes.Count + 2) { folder };
        sequence.AddRange(childFolders);
        sequence.AddRange(notes);
        sequence.Add(new RecycledPlacementReceipt(
            folder.Id.Value,
            RecycledItemKind.BackgroundNoteFolder,
            parent.Id.Value,
            _originalIndex,
            notes.Count,
            0));
        _recyclables = sequence;
    }

    /// <inheritdoc />
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var recycle = _resolveRecycle();
        // Only the folder itself and a receipt for it are checked; its nested folders and notes
        // are not looked up.
        if (!recycle.Items.Contains(_folderId.Value))
        {
            throw new Core.Support.Exceptions.HighLevelValidateException(
                "The recycled background-note folder is no longer in the recycle bin.");
        }

        if (recycle.Items.Items.OfType<RecycledPlacementReceipt>().All(receipt => receipt.ItemId != _folderId.Value))
        {
            throw new Core.Support.Exceptions.HighLevelValidateException(
                "The background-note-folder placement receipt no longer exists.");
        }
    }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        var libraryClone = _resolveLibrary().CloneShallow();
        var recycleClone = _resolveRecycle().CloneShallow();
        // The containing folder is looked up in the clone, and isolation is skipped when the clone
        // has no owner for this folder.
        var ownerFolder = libraryClone.FindContainingBackgroundNoteFolder(_folderId.Value);
        if (ownerFolder is not null)
        {
            RecycleShadowFolderIsolation.IsolateBackgroundNoteFolder(libraryClone, ownerFolder.Id);
        }

        // The shadow command keeps the same folder id but resolves only the clones.
        return new RecycleBackgroundNoteFolderCommand(() => libraryClone, () => recycleClone, _folderId);
    }

    /// <inheritdoc />
    protected override void PopulateCommands()
    {
        this.AddCommand(new IdentityRemoveCommand<global::Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IBackgroundNoteExplore>(
            () => (ResolveParent().Items), [_folderId.Value]));
        // Appends the items in the order ValidateAdmission built, after the folder has been
        // removed from its parent.
        this.AddCommand(new IdentityAddCommand<IRecyclable>(
            () => _resolveRecycle().Items, _recyclables));
    }

    private BackgroundNoteFolder ResolveParent()
    {
        var parentId = _parentId ?? throw new Core.Support.Exceptions.CommandPreconditionException("The background-note parent was not resolved.");
        return _resolveLibrary().FindBackgroundNoteFolder(parentId)
            ?? throw new Core.Support.Exceptions.HighLevelValidateException("The background-note restore parent no longer exists.");
    }
}
