/*
 * Restores a recycled background-note folder, with its contents, into its original parent or into
 * a chosen destination. ValidateResolution checks that both the folder and its placement receipt
 * are still in the bin. ValidateAdmission then resolves the destination, refuses a destination
 * that is the folder itself or one returned by its GetAllOfType, and stores the receipt id and
 * insert index. PopulateCommands and ResolveDestination read that stored state, so admission must
 * run before population. Population queues adding the folder to the destination, then removing
 * from the bin the folder, its receipt, and the ids of every folder and note GetAllOfType returns
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public sealed class UnRecycleBackgroundNoteFolderCommand : GroupCommand
{
	private readonly Func<LibraryManager> _resolveLibrary;
	private readonly Func<RecycleBin> _resolveRecycle;
	private readonly BackgroundNoteFolderId _folderId;
	private readonly BackgroundNoteFolderId? _destinationFolderId;
	private readonly int? _dropIndex;
	/// <summary>
	/// Set in ValidateAdmission and holds the default Guid until then; ResolveDestination throws if
	/// no bin receipt carries this id.
	/// </summary>
	private Guid _receiptId;
	/// <summary>
	/// A null index is passed on to the add command unchanged, leaving the position to it.
	/// </summary>
	private int? _resolvedIndex;

	public UnRecycleBackgroundNoteFolderCommand(
		Func<LibraryManager> resolveLibrary,
		Func<RecycleBin> resolveRecycle,
		BackgroundNoteFolderId folderId,
		BackgroundNoteFolderId? destinationFolderId = null,
		int? dropIndex = null)
	{
		_resolveLibrary = resolveLibrary;
		_resolveRecycle = resolveRecycle;
		_folderId = folderId;
		_destinationFolderId = destinationFolderId;
		_dropIndex = dropIndex;
	}

	public UnRecycleBackgroundNoteFolderCommand(LibraryManager library,RecycleBin recycle,BackgroundNoteFolderId folderId,BackgroundNoteFolderId? destinationFolderId = null,int? dropIndex = null)
		: this(() => library,() => recycle,folderId,destinationFolderId,dropIndex)
	{
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		var recycle = _resolveRecycle();
		var folder = recycle.Items.Items.OfType<BackgroundNoteFolder>()
			.FirstOrDefault(candidate => candidate.Id == _folderId)
			?? throw new HighLevelValidateException("The recycled background-note folder no longer exists.");
		if(recycle.Items.Items.OfType<RecycledPlacementReceipt>()
			.FirstOrDefault(candidate =>
				candidate.Kind == RecycledItemKind.BackgroundNoteFolder &&
				candidate.ItemId == folder.Id.Value) is null)
		{
			throw new HighLevelValidateException($"The recycle receipt for background-note folder '{folder.Name}' no longer exists.");
		}
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		var library = _resolveLibrary();
		var recycle = _resolveRecycle();
		var folder = recycle.Items.Items.OfType<BackgroundNoteFolder>()
			.FirstOrDefault(candidate => candidate.Id == _folderId)
			?? throw new HighLevelValidateException("The recycled background-note folder no longer exists.");
		var receipt = recycle.Items.Items.OfType<RecycledPlacementReceipt>()
			.FirstOrDefault(candidate =>
				candidate.Kind == RecycledItemKind.BackgroundNoteFolder &&
				candidate.ItemId == folder.Id.Value)
			?? throw new HighLevelValidateException($"The recycle receipt for background-note folder '{folder.Name}' no longer exists.");
		// An explicit destination wins; otherwise the folder goes back to the parent id recorded
		// on the receipt.
		var destinationId = _destinationFolderId ?? new BackgroundNoteFolderId(receipt.OriginalParentId);
		var destination = library.FindBackgroundNoteFolder(destinationId)
			?? throw new HighLevelValidateException("The original background-note folder no longer exists; choose a destination.");
		// Blocks restoring the folder into itself or into any folder that GetAllOfType returns for
		// it.
		if(destination.Id == folder.Id || folder.GetAllOfType<BackgroundNoteFolder>().Any(child => child.Id == destination.Id))
			throw new HighLevelValidateException($"Background-note folder '{folder.Name}' cannot be restored inside its own subtree.");

		_receiptId = receipt.Id;
		// The drop index is used when given. With no drop index and no explicit destination, the
		// receipt's original index is clamped to the destination's current item count: original
		// index 5 into a folder now holding 3 items gives 3. An explicit destination with no drop
		// index gives null.
		_resolvedIndex = _dropIndex ?? (_destinationFolderId is null ? Math.Min(receipt.OriginalIndex,destination.Items.Count) : null);
	}

	protected override void PrepareUndo()
	{
		base.PrepareUndo();
		if(_resolveLibrary().FindBackgroundNoteFolder(_folderId) is null)
			throw new HighLevelValidateException("The restored background-note folder no longer exists.");
	}

	protected override Command CreateShadowCommand()
	{
		var libraryClone = _resolveLibrary().CloneShallow();
		var recycleClone = _resolveRecycle().CloneShallow();
		var receipt = recycleClone.Items.Items.OfType<RecycledPlacementReceipt>()
			.FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.BackgroundNoteFolder && candidate.ItemId == _folderId.Value);
		// If the cloned bin has no matching receipt, the library root is isolated instead of an
		// original parent.
		var isolatedDestination = _destinationFolderId ?? (receipt is null ? libraryClone.BackgroundNoteRoot.Id : new BackgroundNoteFolderId(receipt.OriginalParentId));
		RecycleShadowFolderIsolation.IsolateBackgroundNoteFolder(libraryClone,isolatedDestination);
		return new UnRecycleBackgroundNoteFolderCommand(
			() => libraryClone,
			() => recycleClone,
			_folderId,
			_destinationFolderId,
			_dropIndex
		);
	}

	/// <summary>
	/// Looks the receipt up again by the id stored in ValidateAdmission and applies the same
	/// destination rule. It is passed as a delegate, so the destination is found when the add
	/// command asks for it.
	/// </summary>
	private BackgroundNoteFolder ResolveDestination()
	{
		var receipt = _resolveRecycle().Items.Items.OfType<RecycledPlacementReceipt>()
			.FirstOrDefault(candidate => candidate.Id == _receiptId)
			?? throw new CommandPreconditionException("The background-note receipt was not resolved.",null);
		var destinationId = _destinationFolderId ?? new BackgroundNoteFolderId(receipt.OriginalParentId);
		return _resolveLibrary().FindBackgroundNoteFolder(destinationId)
			?? throw new CommandPreconditionException("The restore destination was not resolved.",null);
	}

	protected override void PopulateCommands()
	{
		var recycle = _resolveRecycle();
		var restoredFolder = recycle.Items.Items.OfType<BackgroundNoteFolder>()
			.FirstOrDefault(candidate => candidate.Id == _folderId)
			?? throw new CommandPreconditionException("The background-note folder was not resolved.",null);
		// Root and destination are passed as delegates, so both are resolved against whichever
		// library _resolveLibrary returns at that time.
		AddCommand(new BackgroundNoteAddFolderCommand(() => _resolveLibrary().BackgroundNoteRoot,ResolveDestination,new[] { restoredFolder },_resolvedIndex));
		// The folder's own id and its receipt id head the removal list; the ids of contained
		// folders and notes follow.
		var removedIds = new List<Guid> { restoredFolder.Id.Value,_receiptId };
		removedIds.AddRange(restoredFolder.GetAllOfType<BackgroundNoteFolder>().Select(child => child.Id.Value));
		removedIds.AddRange(restoredFolder.GetAllOfType<BackgroundNote>().Select(note => note.Id.Value));
		// The lambda captures the bin instance resolved at the start of PopulateCommands instead
		// of calling _resolveRecycle again.
		AddCommand(new IdentityRemoveCommand<IRecyclable>(() => recycle.Items,removedIds));
	}
}
