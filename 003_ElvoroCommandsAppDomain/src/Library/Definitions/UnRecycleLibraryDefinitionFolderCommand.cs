/*
 * Restores a folder from the recycle bin into the definition library as a group command with two
 * steps: placing the folder, then removing the folder and its placement receipt from the bin.
 * ValidateResolution checks that the folder, its receipt and the destination exist, and records
 * the receipt id. ValidateAdmission also requires the destination to have the same Kind as the
 * folder, and fixes the insertion index. PopulateCommands looks the receipt up by that stored id
 * and passes the stored index, so it depends on both validation steps having run first. The
 * manager and bin are read through delegates on each use, which lets the shadow command run
 * against shallow clones.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Definitions;

public sealed class UnRecycleLibraryDefinitionFolderCommand : GroupCommand
{
    private Func<LibraryManager> _resolveManager;
    private Func<RecycleBin> _resolveRecycle;
    private LibraryDefinitionFolderId _folderId;
    private LibraryDefinitionFolderId? _destinationFolderId;
    private int? _dropIndex;
    /// <summary>
    /// Set in ValidateResolution; PopulateCommands uses it to find the receipt and to remove it
    /// from the bin.
    /// </summary>
    private Guid _receiptId;
    /// <summary>
    /// Null when an explicit destination is given without a drop index; passed unchanged to
    /// PlaceLibraryDefinitionCommand.
    /// </summary>
    private int? _resolvedIndex;

    public UnRecycleLibraryDefinitionFolderCommand(
        Func<LibraryManager> resolveManager,
        Func<RecycleBin> resolveRecycle,
        LibraryDefinitionFolderId folderId,
        LibraryDefinitionFolderId? destinationFolderId = default,
        int? dropIndex = default)
    {
        _resolveManager = resolveManager;
        _resolveRecycle = resolveRecycle;
        _folderId = folderId;
        _destinationFolderId = destinationFolderId;
        _dropIndex = dropIndex;
    }

    /// <summary>
    /// Wraps fixed instances in delegates, so they are resolved exactly like the injected ones.
    /// </summary>
    public UnRecycleLibraryDefinitionFolderCommand(
        LibraryManager manager,
        RecycleBin recycle,
        LibraryDefinitionFolderId folderId,
        LibraryDefinitionFolderId? destinationFolderId = default,
        int? dropIndex = default)
        : this(() => manager, () => recycle, folderId, destinationFolderId, dropIndex)
    {
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        ResolveRecycledFolder();
        RecycledPlacementReceipt receipt = ResolveReceiptByFolder();
        ResolveDestination(receipt);
        _receiptId = receipt.Id;
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        LibraryDefinitionFolder folder = ResolveRecycledFolder();
        RecycledPlacementReceipt receipt = ResolveReceiptByFolder();
        LibraryDefinitionFolder destination = ResolveDestination(receipt);
        // A folder may only come back under a folder of the same Kind.
        if (destination.Kind != folder.Kind)
        {
            throw new HighLevelValidateException("A definition folder must be restored inside its own section.");
        }

        if (_dropIndex.HasValue)
        {
            _resolvedIndex = _dropIndex;
        }
        else if (_destinationFolderId.HasValue)
        {
            // The receipt's original index is only used when restoring into the original parent.
            _resolvedIndex = null;
        }
        else
        {
            // Clamped to the destination's current size: an original index of 7 with 4 items gives
            // 4, which is the end; an original index of 2 with 4 items stays 2.
            _resolvedIndex = Math.Min(receipt.OriginalIndex, destination.Items.Count);
        }
    }

    private LibraryDefinitionFolder ResolveRecycledFolder()
    {
        return _resolveRecycle().Items.Items
                   .OfType<LibraryDefinitionFolder>()
                   .FirstOrDefault(candidate => candidate.Id == _folderId)
               ?? throw new HighLevelValidateException("The recycled definition folder no longer exists.");
    }

    /// <summary>
    /// Takes the first receipt whose Kind is LibraryDefinitionFolder and whose ItemId equals the
    /// folder id's value; it throws if none exists.
    /// </summary>
    private RecycledPlacementReceipt ResolveReceiptByFolder()
    {
        return _resolveRecycle().Items.Items
                   .OfType<RecycledPlacementReceipt>()
                   .FirstOrDefault(candidate =>
                       candidate.Kind == RecycledItemKind.LibraryDefinitionFolder
                       && candidate.ItemId == _folderId.Value)
               ?? throw new HighLevelValidateException("The definition-folder receipt no longer exists.");
    }

    private LibraryDefinitionFolder ResolveDestination(RecycledPlacementReceipt receipt)
    {
        // Without an explicit destination, the original parent id stored in the receipt is used.
        LibraryDefinitionFolderId destinationId =
            _destinationFolderId ?? new LibraryDefinitionFolderId(receipt.OriginalParentId);
        return _resolveManager().FindDefinitionFolder(destinationId)
               ?? throw new HighLevelValidateException("The original definition folder no longer exists; choose a destination.");
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
    }

    protected override Command CreateShadowCommand()
    {
        // The shadow copy gets shallow clones and the same ids, drop index and destination.
        LibraryManager managerClone = _resolveManager().CloneShallow();
        RecycleBin recycleClone = _resolveRecycle().CloneShallow();
        return new UnRecycleLibraryDefinitionFolderCommand(
            () => managerClone,
            () => recycleClone,
            _folderId,
            _destinationFolderId,
            _dropIndex);
    }

    protected override void PopulateCommands()
    {
        RecycleBin recycle = _resolveRecycle();
        LibraryDefinitionFolder folder = recycle.Items.Items
                                             .OfType<LibraryDefinitionFolder>()
                                             .FirstOrDefault(candidate => candidate.Id == _folderId)
                                         ?? throw new CommandPreconditionException("Definition folder was not resolved.", null);
        // Matched by the receipt id recorded during resolution rather than by item id.
        RecycledPlacementReceipt receipt = recycle.Items.Items
                                               .OfType<RecycledPlacementReceipt>()
                                               .FirstOrDefault(candidate => candidate.Id == _receiptId)
                                           ?? throw new CommandPreconditionException("Definition receipt was not resolved.", null);
        LibraryDefinitionFolderId destinationId =
            _destinationFolderId ?? new LibraryDefinitionFolderId(receipt.OriginalParentId);
        LibraryDefinitionFolder destination = _resolveManager().FindDefinitionFolder(destinationId)
                                              ?? throw new CommandPreconditionException("Restore destination was not resolved.", null);

        AddCommand(new PlaceLibraryDefinitionCommand(_resolveManager, destination.Id, folder, _resolvedIndex));
        // Runs after the placement and removes the folder and its receipt from the bin by their
        // ids.
        AddCommand(new IdentityRemoveCommand<IRecyclable>(
            () => _resolveRecycle().Items,
            [folder.Id.Value, _receiptId]));
    }
}
