/*
 * Restores a recycled asset folder and its contents from the recycle bin into the library.
 * ValidateResolution finds the folder in the bin. ValidateAdmission finds its placement receipt,
 * picks the destination and checks that it has the same asset kind. PopulateCommands adds the
 * folder's image assets back to the library's assets and attaches the folder to the destination.
 * It then removes the folder, its receipt, its nested folders and its assets from the bin. Undo
 * needs the restored folder to still exist in the library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public sealed class UnRecycleAssetFolderCommand : GroupCommand
{
	private readonly Func<LibraryManager> _resolveLibrary;
	private readonly Func<RecycleBin> _resolveRecycle;
	private readonly AssetFolderId _folderId;
	/// <summary>
	/// When null, the destination comes from the receipt's original parent.
	/// </summary>
	private readonly AssetFolderId? _requestedDestinationFolderId;
	private readonly int? _dropIndex;

	/// <summary>
	/// Set in ValidateResolution; later steps read it without a null check.
	/// </summary>
	[CreationOwned] private AssetFolder _folder = null!;
	private AssetFolderId? _resolvedDestinationId;
	private int? _resolvedIndex;
	private Guid _receiptId;

	public UnRecycleAssetFolderCommand(
		Func<LibraryManager> resolveLibrary,
		Func<RecycleBin> resolveRecycle,
		AssetFolderId folderId,
		AssetFolderId? destinationFolderId,
		int? dropIndex)
	{
		_resolveLibrary = resolveLibrary;
		_resolveRecycle = resolveRecycle;
		_folderId = folderId;
		_requestedDestinationFolderId = destinationFolderId;
		_dropIndex = dropIndex;
	}

	public UnRecycleAssetFolderCommand(
		LibraryManager library,
		RecycleBin recycle,
		AssetFolderId folderId,
		AssetFolder? destinationFolder = null,
		int? dropIndex = null)
		: this(() => library, () => recycle, folderId, destinationFolder?.Id, dropIndex)
	{
	}

	protected override Command? CreateShadowCommand()
	{
		var libraryClone = _resolveLibrary().CloneShallow();
		var recycleClone = _resolveRecycle().CloneShallow();

		// Only an explicitly requested destination is isolated in the clone. The receipt's
		// original parent is not known until admission.
		if (_requestedDestinationFolderId is { } destinationId)
			RecycleShadowFolderIsolation.IsolateAssetFolder(libraryClone, destinationId);

		return new UnRecycleAssetFolderCommand(
			() => libraryClone,
			() => recycleClone,
			_folderId,
			_requestedDestinationFolderId,
			_dropIndex);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();

		var recycle = _resolveRecycle();
		_folder = recycle.Items.Items.OfType<AssetFolder>().FirstOrDefault(folder => folder.Id == _folderId)
			?? throw new HighLevelValidateException("The recycled asset folder was not found.");
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();

		var library = _resolveLibrary();
		var receipt = _resolveRecycle().Items.Items.OfType<RecycledPlacementReceipt>()
			.FirstOrDefault(candidate => candidate.Kind == RecycledItemKind.AssetFolder && candidate.ItemId == _folderId.Value)
			?? throw new HighLevelValidateException("The recycled asset folder has no placement receipt.");
		_receiptId = receipt.Id;

		var destinationId = _requestedDestinationFolderId ?? new AssetFolderId(receipt.OriginalParentId);
		var destination = library.FindAssetFolder(destinationId)
			?? throw new HighLevelValidateException("The original folder no longer exists; choose another destination.");
		// Comparing Kind keeps a folder inside the tree for its own asset kind, which matters
		// because AddFolderCommand is given RootFor(_folder.Kind).
		if (destination.Kind != _folder.Kind)
			throw new HighLevelValidateException("An asset folder can only be restored within its own asset kind.");

		_resolvedDestinationId = destinationId;
		// An explicit drop index always wins. Without one, a restore to the original parent clamps
		// the saved index to the current item count; for example, OriginalIndex 7 with 4 items
		// gives 4. An explicit destination with no index gives null.
		_resolvedIndex = _dropIndex ?? (_requestedDestinationFolderId is null
			? Math.Min(receipt.OriginalIndex, destination.Items.Count)
			: null);
	}

	private AssetFolder ResolveDestination() =>
		_resolveLibrary().FindAssetFolder(_resolvedDestinationId!.Value)
		?? throw new HighLevelValidateException("The restore destination no longer exists.");

	protected override void PrepareUndo()
	{
		base.PrepareUndo();

		// Undo is refused once the restored folder has been removed from the library by other
		// means.
		if (_resolveLibrary().FindAssetFolder(_folderId) == null)
			throw new HighLevelValidateException("The restored asset folder no longer exists.");
	}

	protected override void PopulateCommands()
	{
		var childFolders = _folder.GetAllOfType<AssetFolder>();
		var assets = _folder.GetAllOfType<ImageAsset>();

		// Assets are added to the library's asset collection before the folder that refers to them
		// is attached.
		AddCommand(new IdentityAddCommand<ImageAsset>(
			() => _resolveLibrary().Assets,
			assets));

		// ResolveDestination is a delegate, so the destination is looked up when this step runs.
		AddCommand(new AddFolderCommand<IAssetExplore>(
			() => _resolveLibrary().RootFor(_folder.Kind),
			ResolveDestination,
			new[] { _folder },
			_resolvedIndex));

		// The folder id and the receipt id are listed explicitly, then the nested folder and asset
		// ids, so the bin drops the whole restored tree along with its receipt.
		var removable = new List<Guid> { _folder.Id.Value, _receiptId };
		removable.AddRange(childFolders.Select(folder => folder.Id.Value));
		removable.AddRange(assets.Select(asset => asset.Id.Value));
		AddCommand(new IdentityRemoveCommand<IRecyclable>(
			() => _resolveRecycle().Items,
			removable));
	}
}
