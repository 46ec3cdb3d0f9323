/*
 * Recycles a set of image assets, given by id, as one grouped command. ValidateResolution requires
 * every asset to sit in some asset folder. PopulateCommands then reads each asset's folder and
 * index from the library and removes the assets folder by folder. It removes them from the
 * library's asset list and appends the assets, followed by one placement receipt each, to the
 * recycle bin. CreateShadowCommand rebuilds the same command over shallow clones, and PrepareUndo
 * checks that every asset and its receipt are still in the bin.
 */
namespace Elvoro.Commands.AppDomain.Recycle.Library;

using System;
using System.Collections.Generic;
using System.Linq;

using Core.CommandCore;
using Core.CommandCore.Contiguous.Identity;
using Core.Ids;
using Core.Structures.Lists;
using Core.Structures.Trees;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Project;
using Commands.AppDomain.FileExplorer;

/// <summary>
/// Recycles image assets while preserving each original manager-folder identity. Assets are removed
/// from their containing asset folders and the library, and placement receipts record those folders for restore.
/// </summary>
public sealed class RecycleImageAssetCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    /// <summary>
    /// Ids rather than asset objects, so each phase looks the assets up afresh in whichever library
    /// the resolver returns.
    /// </summary>
    private readonly IReadOnlyList<AssetId> _assetIds;

    /// <summary>
    /// Builds a command that recycles assets through delayed resolvers.
    /// </summary>
    public RecycleImageAssetCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        IReadOnlyList<AssetId> assetIds)
    {
        _resolveLibrary = resolveLibrary;
        _resolveRecycle = resolveRecycle;
        _assetIds = assetIds;
    }

    /// <summary>Compatibility constructor.</summary>
    public RecycleImageAssetCommand(
        LibraryManager library,
        RecycleBin recycle,
        IReadOnlyList<ImageAsset> assets)
        : this(() => library, () => recycle, [.. assets.Select(static asset => asset.Id)])
    {
    }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        var libraryClone = _resolveLibrary().CloneShallow();
        foreach (var assetId in _assetIds)
        {
            var ownerFolder = libraryClone.FindContainingAssetFolder(assetId.Value);
            if (ownerFolder is not null)
            {
                // Called once per asset, so a folder that holds several of the assets is isolated
                // once for each of them.
                RecycleShadowFolderIsolation.IsolateAssetFolder(libraryClone, ownerFolder.Id);
            }
        }

        // The bin is cloned after the library isolation, and the new command receives the same id
        // list reference.
        var recycleClone = _resolveRecycle().CloneShallow();
        return new RecycleImageAssetCommand(() => libraryClone, () => recycleClone, _assetIds);
    }

    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        var library = _resolveLibrary();
        _ = _resolveRecycle();
        foreach (var assetId in _assetIds)
        {
            var asset = library.ResolveAsset(assetId);
            // This check is what lets the null-forgiving folder lookup in PopulateCommands hold,
            // provided the library is unchanged in between.
            if (library.FindContainingAssetFolder(assetId.Value) is null)
            {
                throw new Core.Support.Exceptions.HighLevelValidateException(
                    $"Image asset '{asset.DisplayLabel}' has no live folder placement.");
            }
        }
    }

    /// <inheritdoc />
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var recycle = _resolveRecycle();
        // An empty id list passes this loop and the one in ValidateResolution without any check.
        foreach (var assetId in _assetIds)
        {
            if (!recycle.Items.Contains(assetId.Value))
            {
                throw new Core.Support.Exceptions.HighLevelValidateException(
                    "A recycled image asset is no longer in the recycle bin.");
            }

            // A receipt is matched only by ItemId, so any receipt recorded for the asset satisfies
            // the check.
            if (recycle.Items.Items.OfType<RecycledPlacementReceipt>().All(receipt => receipt.ItemId != assetId.Value))
            {
                throw new Core.Support.Exceptions.HighLevelValidateException(
                    "An image-asset placement receipt no longer exists.");
            }
        }
    }

    /// <inheritdoc />
    protected override void PopulateCommands()
    {
        var library = _resolveLibrary();
        // Placements are captured before any sub-command runs, so each index is the asset's
        // position before removal.
        var placements = _assetIds.Select(assetId =>
        {
            var asset = library.ResolveAsset(assetId);
            var folder = library.FindContainingAssetFolder(assetId.Value)!;
            var index = UniqueListSearch.IndexOfById<global::Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IAssetExplore>(folder.Items.Items, assetId.Value);
            return (asset, folder, index);
        }).ToList();

        // Grouping by folder id gives one RemoveFolderCommand per folder: assets A and B in F1 and
        // C in F2 yield the removals F1 [A, B] and F2 [C].
        foreach (var group in placements
            .GroupBy(static placement => placement.folder.Id))
        {
            this.AddCommand(new RemoveFolderCommand<global::Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.IAssetExplore>(
                () => _resolveLibrary().FindAssetFolder(group.Key)!,
                [.. group.Select(static placement => placement.asset.Id.Value)]));
        }

        this.AddCommand(new IdentityRemoveCommand<ImageAsset>(
            () => _resolveLibrary().Assets, [.. placements.Select(static placement => placement.asset.Id.Value)]));

        // Receipts keep the pre-removal index, so with A at 0 and B at 1 in F1 they record 0 and 1
        // even though removing A shifts B.
        var receipts = placements.Select(placement => new RecycledPlacementReceipt(
            placement.asset.Id.Value,
            RecycledItemKind.ImageAsset,
            placement.folder.Id.Value,
            placement.index,
            0,
            0)).ToList();
        // The bin receives all assets first, then all receipts, for example A, B, C, receipt A,
        // receipt B, receipt C; with no ids this adds an empty list.
        this.AddCommand(new IdentityAddCommand<IRecyclable>(
            () => _resolveRecycle().Items,
            [.. placements.Select(static placement => (IRecyclable)placement.asset), .. receipts]));
    }
}
