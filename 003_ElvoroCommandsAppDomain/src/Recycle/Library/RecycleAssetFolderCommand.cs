/*
 * Moves an asset folder and its contents into the recycle bin as one grouped command. Resolution
 * checks that the bin and the folder can be found. Admission rejects the two built-in roots and
 * records the parent's id and the folder's index in it, and PopulateCommands depends on those
 * values, so admission must run first. Three child commands then detach the folder from its
 * parent, remove the contained image assets from the library's asset collection, and add the
 * folder, its contents and a placement receipt to the bin. PrepareUndo checks that the bin still
 * holds the folder and its receipt, and the shadow command repeats these steps on shallow clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

/// <summary>
/// Recycles an asset folder together with its nested folders and image assets.
/// The folder is removed through the explorer command path; nested images are removed
/// from the library collection, and a placement receipt is added to the recycle bin.
/// </summary>
public sealed class RecycleAssetFolderCommand : GroupCommand
{
    private readonly Func<LibraryManager> resolveLibrary;
    private readonly Func<RecycleBin> resolveRecycle;
    private readonly AssetFolderId folderId;
    /// <summary>
    /// Set only in ValidateAdmission; ResolveParent reads .Value, so calling it before admission
    /// throws InvalidOperationException.
    /// </summary>
    private AssetFolderId? _parentId;
    /// <summary>
    /// Index of the folder among the parent's items at admission time, later written into the
    /// placement receipt.
    /// </summary>
    private int _originalIndex;

    public RecycleAssetFolderCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        AssetFolderId folderId)
    {
        this.resolveLibrary = resolveLibrary;
        this.resolveRecycle = resolveRecycle;
        this.folderId = folderId;
    }

    /// <summary>Convenience constructor over already resolved instances.</summary>
    public RecycleAssetFolderCommand(
        LibraryManager library,
        RecycleBin recycle,
        AssetFolder folder)
        : this(() => library, () => recycle, folder.Id)
    {
    }

    /// <summary>
    /// Looks the folder up through the resolver on every call, so a shadow command built over
    /// clones finds the cloned folder rather than the live one.
    /// </summary>
    private AssetFolder ResolveFolder() =>
        resolveLibrary().FindAssetFolder(folderId)
        ?? throw new HighLevelValidateException("The asset folder no longer exists.");

    private AssetFolder ResolveParent() =>
        resolveLibrary().FindAssetFolder(_parentId.Value)
        ?? throw new HighLevelValidateException("The parent asset folder no longer exists.");

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        resolveRecycle();
        ResolveFolder();
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var library = resolveLibrary();
        var folder = ResolveFolder();
        if (folder.Id == library.ImageAssetRoot.Id || folder.Id == library.IconAssetRoot.Id)
        {
            throw new HighLevelValidateException("The built-in Images and Icons folders cannot be recycled.");
        }
        // A folder with no containing folder cannot be recycled here, because the parent id is
        // needed both for the removal command and for the receipt.
        var parent = library.FindContainingAssetFolder(folder.Id.Value)
            ?? throw new HighLevelValidateException(
                $"Asset folder '{folder.Name}' is not placed in another folder.");
        _parentId = parent.Id;
        _originalIndex = UniqueListSearch.IndexOfById(parent.Items.Items, folder.Id.Value);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var recycle = resolveRecycle();
        if (!recycle.Items.Contains(folderId.Value))
        {
            throw new HighLevelValidateException(
                "The recycled asset folder is no longer in the recycle bin.");
        }
        // The local function returns true when no receipt in the bin carries this folder's id,
        // which is the failing case; All over an empty sequence is true, so a bin with no receipts
        // also throws.
        bool HasReceipt() => recycle.Items.Items
            .OfType<RecycledPlacementReceipt>()
            .All(receipt => receipt.ItemId != folderId.Value);
        if (HasReceipt())
        {
            throw new HighLevelValidateException(
                "The asset-folder placement receipt no longer exists.");
        }
    }

    protected override Command CreateShadowCommand()
    {
        var libraryClone = resolveLibrary().CloneShallow();
        // The parent is looked up in the clone, not the live library; when none is found,
        // isolation is skipped, and admission in the shadow then rejects the folder.
        var parent = libraryClone.FindContainingAssetFolder(folderId.Value);
        if (parent is not null)
        {
            RecycleShadowFolderIsolation.IsolateAssetFolder(libraryClone, parent.Id);
        }
        var recycleClone = resolveRecycle().CloneShallow();
        return new RecycleAssetFolderCommand(
            () => libraryClone,
            () => recycleClone,
            folderId);
    }

    protected override void PopulateCommands()
    {
        var folder = ResolveFolder();
        // Both lists are read before any child command runs, so the payload and the asset count in
        // the receipt reflect the folder as it stands at populate time.
        var nestedFolders = folder.GetAllOfType<AssetFolder>();
        var nestedAssets = folder.GetAllOfType<ImageAsset>();
        AddCommand(new RemoveFolderCommand<IAssetExplore>(
            ResolveParent,
            [folderId.Value]));
        AddCommand(new IdentityRemoveCommand<ImageAsset>(
            () => resolveLibrary().Assets,
            nestedAssets.Select(asset => asset.Id.Value).ToList()));
        // The extra two slots hold the folder itself and the receipt; with 3 nested folders and 5
        // assets the capacity is 10, ordered folder, 3 folders, 5 assets, receipt.
        var payloads = new List<IRecyclable>(
            nestedFolders.Count + nestedAssets.Count + 2) { folder };
        payloads.AddRange(nestedFolders);
        payloads.AddRange(nestedAssets);
        // ResolveParent uses the parent id recorded during admission, so the receipt names the
        // same parent the removal command detaches from.
        payloads.Add(new RecycledPlacementReceipt(
            folder.Id.Value,
            RecycledItemKind.AssetFolder,
            ResolveParent().Id.Value,
            _originalIndex,
            nestedAssets.Count));
        AddCommand(new IdentityAddCommand<IRecyclable>(
            () => resolveRecycle().Items,
            payloads));
    }
}
