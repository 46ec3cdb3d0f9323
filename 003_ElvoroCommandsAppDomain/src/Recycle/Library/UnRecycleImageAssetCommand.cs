/*
 * Restores recycled image assets from the RecycleBin into a live asset folder of the
 * LibraryManager, reaching both through resolver delegates rather than holding them directly.
 * Resolution checks that the destination folder exists and that every requested id is an
 * ImageAsset in the bin. Admission checks that each asset's Kind matches the folder and that none
 * is already in library.Assets. PrepareUndo requires every id to still be live. PopulateCommands
 * adds the assets to the library, places them in the folder at the drop index, and then removes
 * both the assets and their ImageAsset placement receipts from the bin.
 */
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

public sealed class UnRecycleImageAssetCommand : GroupCommand
{
	private readonly Func<LibraryManager> resolveLibrary;
	private readonly Func<RecycleBin> resolveRecycle;
	private readonly AssetFolderId destinationFolderId;
	private readonly int? dropIndex;
	private readonly IReadOnlyList<AssetId> assetIds;

	public UnRecycleImageAssetCommand(
		Func<LibraryManager> resolveLibrary,
		Func<RecycleBin> resolveRecycle,
		AssetFolderId destinationFolderId,
		int? dropIndex,
		IReadOnlyList<AssetId> assetIds)
	{
		this.resolveLibrary = resolveLibrary;
		this.resolveRecycle = resolveRecycle;
		this.destinationFolderId = destinationFolderId;
		this.dropIndex = dropIndex;
		this.assetIds = assetIds;
	}

	/// <summary>
	/// Convenience overload for live objects: it wraps them in constant resolvers and keeps only
	/// the folder id and asset ids, so later steps look everything up by id.
	/// </summary>
	public UnRecycleImageAssetCommand(
		LibraryManager library,
		RecycleBin recycle,
		AssetFolder destinationFolder,
		int? dropIndex,
		IReadOnlyList<ImageAsset> assets)
		: this(
			() => library,
			() => recycle,
			destinationFolder.Id,
			dropIndex,
			assets.Select(asset => asset.Id).ToList())
	{
	}

	/// <summary>
	/// The shadow is built over CloneShallow copies of the library and bin, with the destination
	/// folder passed through the isolation helper first, and keeps the same folder, drop index and
	/// ids.
	/// </summary>
	protected override Command CreateShadowCommand()
	{
		var libraryClone = resolveLibrary().CloneShallow();
		RecycleShadowFolderIsolation.IsolateAssetFolder(libraryClone, destinationFolderId);
		var recycleClone = resolveRecycle().CloneShallow();

		return new UnRecycleImageAssetCommand(() => libraryClone, () => recycleClone, destinationFolderId, dropIndex, assetIds);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();

		if (resolveLibrary().FindAssetFolder(destinationFolderId) is null)
		{
			throw new HighLevelValidateException("The destination asset folder no longer exists.");
		}

		var assets = resolveRecycle().Items.Items
			.OfType<ImageAsset>()
			.Where(asset => assetIds.Contains(asset.Id))
			.ToList();

		// Comparing against the distinct id count lets duplicate ids pass: for ids [A, A, B] with
		// A and B in the bin, two assets are found and there are two distinct ids.
		if (assets.Count != assetIds.Distinct().Count())
		{
			throw new HighLevelValidateException("One or more image assets are not in the Library Recycle Bin.");
		}
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();

		var library = resolveLibrary();
		var folder = library.FindAssetFolder(destinationFolderId) ?? throw new HighLevelValidateException("The destination asset folder no longer exists.");
		var assets = resolveRecycle().Items.Items
			.OfType<ImageAsset>()
			.Where(asset => assetIds.Contains(asset.Id))
			.ToList();

		if (assets.Any(asset => asset.Kind != folder.Kind))
		{
			throw new HighLevelValidateException($"Asset folder '{folder.Name}' can only restore {folder.Kind} assets.");
		}

		if (assetIds.Any(assetId => library.Assets.Contains(assetId.Value)))
		{
			throw new HighLevelValidateException("Cannot restore an image asset that is already live.");
		}
	}

	protected override void PrepareUndo()
	{
		base.PrepareUndo();

		var library = resolveLibrary();

		if (assetIds.Any(assetId => !library.Assets.Contains(assetId.Value)))
		{
			throw new HighLevelValidateException("A restored image asset is no longer live.");
		}
	}

	protected override void PopulateCommands()
	{
		var library = resolveLibrary();
		var assets = resolveRecycle().Items.Items
			.OfType<ImageAsset>()
			.Where(asset => assetIds.Contains(asset.Id))
			.ToList();
		// Both validation steps throw when this folder is missing, so the null-forgiving use below
		// depends on one of them having run first.
		var destinationFolder = library.FindAssetFolder(destinationFolderId);

		AddCommand(new IdentityAddCommand<ImageAsset>(
			() => resolveLibrary().Assets,
			assets,
			null));
		AddCommand(new AddFolderCommand<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IAssetExplore>(
			library.RootFor(destinationFolder!.Kind),
			destinationFolder,
			assets.Cast<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IAssetExplore>().ToList(),
			dropIndex));
		// The HashSet drops duplicate ids, so each asset is removed once, and the matching
		// receipts are appended to the same list so that one remove command clears both.
		var ids = assetIds.Select(assetId => assetId.Value).ToHashSet();
		var receiptIds = resolveRecycle().Items.Items
			.OfType<RecycledPlacementReceipt>()
			.Where(receipt => receipt.Kind == RecycledItemKind.ImageAsset && ids.Contains(receipt.ItemId))
			.Select(receipt => receipt.Id);

		AddCommand(new IdentityRemoveCommand<IRecyclable>(
			() => resolveRecycle().Items,
			ids.Concat(receiptIds).ToList()));
	}
}
