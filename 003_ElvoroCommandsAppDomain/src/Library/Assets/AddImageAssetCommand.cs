using System;
using System.Collections.Generic;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Library.Assets;

/// <summary>Import one existing image asset as an undoable library mutation.</summary>
public sealed class AddImageAssetCommand : GroupCommand
{
    private readonly Func<LibraryManager> _resolveLibrary;
    private readonly Func<RecycleBin> _resolveRecycle;
    private readonly ImageAsset _asset;
    private readonly Func<AssetId, bool> _hasPersistedReferences;
    private readonly AssetFolderId? _targetFolderId;
    private const string AssetReceiptKind = "image";
    /// <summary>Initializes an image import bound to explicit library and recycle owners.</summary>
    public AddImageAssetCommand(
        Func<LibraryManager> resolveLibrary,
        Func<RecycleBin> resolveRecycle,
        [CreationOwned] ImageAsset asset,
        Func<AssetId, bool> hasPersistedReferences,
        AssetFolderId? targetFolderId = null,
        int? addIndex = null)
    {
        _resolveLibrary = resolveLibrary; _resolveRecycle = resolveRecycle; _asset = asset;
        _hasPersistedReferences = hasPersistedReferences; _targetFolderId = targetFolderId;
        _addIndex = addIndex;
    }

    /// <summary>Adapts concrete library and recycle owners without route callbacks.</summary>
    public AddImageAssetCommand(LibraryManager library, RecycleBin recycle, [CreationOwned] ImageAsset asset,
        Func<AssetId, bool> hasPersistedReferences, AssetFolderId? targetFolderId = null, int? addIndex = null)
        : this(() => library, () => recycle, asset, hasPersistedReferences, targetFolderId, addIndex) {}
    /// <inheritdoc />
    public override string DisplayLabel => "Import image";
    /// <summary>Whether undo retained durable content as a recycle receipt.</summary>
    public bool MovedToRecycleBin => _custody?.MovedToRecycleBin ?? false;
    private readonly int? _addIndex;
    private int _originalIndex;
    private Guid _originalParentId;
    private CreationUndoCustodyCommand<ImageAsset>? _custody;

    /// <summary>Binds this historical command to a currently mounted project aggregate root.</summary>
    public static AddImageAssetCommand ForProject(ProjectManager project, [CreationOwned] ImageAsset asset,
        AssetFolderId? targetFolderId = null, int? addIndex = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        return new AddImageAssetCommand(
            project.LibraryManager,
            project.LibraryRecycleBin,
            asset,
            assetId => ImageAssetReferenceScrub.CountReferences(
                project.LibraryManager, [assetId], project.LibraryRecycleBin,
                project.Map, project.Corkboard, project.UndoHistory) > 0,
            targetFolderId,
            addIndex);
    }
    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        // Resolution is forced here so that a library, recycle bin or target folder that cannot be
        // resolved fails validation before any child command is built.
        _resolveLibrary();
        _resolveRecycle();
        ResolveTargetFolder();
    }
    /// <inheritdoc />
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var library = _resolveLibrary();
        // A second import of the same asset ID is rejected at admission, so the identity add and
        // folder insert never see a duplicate.
        if (library.Assets.Contains(_asset.Id.Value))
            throw new HighLevelValidateException($"Image asset '{_asset.DisplayLabel}' is already registered in this library.");
    }
    /// <inheritdoc />
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var library = _resolveLibrary();
        var containingFolder = library.FindContainingAssetFolder(_asset.Id.Value);
        // When the asset is in no folder yet, the parent and index keep their defaults (an empty
        // Guid and 0), and those defaults go into the placement receipt.
        if (containingFolder is null)
            return;
        _originalParentId = containingFolder.Id.Value;
        // The position is captured before the child commands run, so the receipt built later
        // records the slot the asset held at that time.
        _originalIndex = containingFolder.Items.Items.IndexOfById(_asset.Id.Value);
    }
    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        // The shadow works on shallow clones of the library and recycle bin, and the closures
        // below return those clones rather than the live owners.
        var library = _resolveLibrary().CloneShallow();
        var recycle = _resolveRecycle().CloneShallow();
        return new AddImageAssetCommand(
            () => library,
            () => recycle,
            _asset,
            _hasPersistedReferences,
            _targetFolderId,
            _addIndex);
    }
    /// <inheritdoc />
    protected override void PopulateCommands()
    {
        // Custody is added first. It sends the asset to the recycle bin on undo, and only when the
        // reference check reports persisted references.
        _custody = new CreationUndoCustodyCommand<ImageAsset>(
            _resolveRecycle,
            _asset,
            () => _hasPersistedReferences(_asset.Id),
            BuildCustodyRows,
            AssetReceiptKind);
        AddCommand(_custody);
        // The asset is registered in the library's asset set before it is placed in a folder, so
        // the folder insert targets an asset the library already holds.
        AddCommand(new IdentityAddCommand<ImageAsset>(
            () => _resolveLibrary().Assets,
            [_asset]));
        AddCommand(new AssetAddFolderCommand(
            () => _resolveLibrary().RootFor(_asset.Kind),
            ResolveTargetFolder,
            [_asset],
            _addIndex));
    }
    /// <summary>Selects the requested folder, or the asset kind's root folder, at mutation input time.</summary>
    private AssetFolder ResolveTargetFolder()
    {
        var library = _resolveLibrary();
        // A null target folder ID means the root folder for the asset's kind.
        if (_targetFolderId is not { } id)
            return library.RootFor(_asset.Kind);
        return library.FindAssetFolder(id)
            ?? throw new HighLevelValidateException("The selected asset folder no longer exists.");
    }
    /// <summary>The custody rows hold the durable content plus its bin-scoped placement coordinates.</summary>
    private IReadOnlyList<Elvoro.AppDomain.GlobalSupport.Interfaces.IRecyclable> BuildCustodyRows() =>
    [
        _asset,
        new RecycledPlacementReceipt(
            _asset.Id.Value, RecycledItemKind.ImageAsset, _originalParentId, _originalIndex, 0, 0)
    ];
}

/// <summary>Add an image asset under an asset folder.</summary>
public class AssetAddFolderCommand : AddFolderCommand<IAssetExplore>
{
    /// <summary>Inserts into root and target folders resolved at execution time.</summary>
    public AssetAddFolderCommand(
        Func<AssetFolder> resolveRoot,
        Func<AssetFolder> resolveFolder,
        IReadOnlyList<IAssetExplore> addItems,
        int? addIndex = null)
        : base(resolveRoot, resolveFolder, addItems, addIndex) { }

    /// <summary>Inserts into the supplied folder at the supplied index.</summary>
    public AssetAddFolderCommand(
        AssetFolder root,
        AssetFolder folder,
        IReadOnlyList<IAssetExplore> addItems,
        int? addIndex = null)
        : base(root, folder, addItems, addIndex) { }
}

/// <summary>Move an image asset between asset folders or reorder within one.</summary>
public class AssetMoveFolderCommand : MoveFolderCommand<IAssetExplore>
{
    /// <summary>Resolves root, source, and destination folders at execution time.</summary>
    public AssetMoveFolderCommand(
        Func<AssetFolder> resolveRoot,
        Func<AssetFolder> resolveSource,
        Func<AssetFolder> resolveDestination,
        Guid fromItemId,
        Guid toItemId,
        int? dropIndex)
        : base(() => resolveRoot(), () => resolveSource(), () => resolveDestination(),
            fromItemId, toItemId, dropIndex)
    { }

    /// <summary>Moves one resolved item inside one folder.</summary>
    public AssetMoveFolderCommand(
        AssetFolder root,
        AssetFolder folder,
        IAssetExplore item,
        int? dropIndex)
        : base(root, folder, item, dropIndex) { }

    /// <summary>Moves by resolved item instances inside one folder.</summary>
    public AssetMoveFolderCommand(
        AssetFolder root,
        AssetFolder folder,
        IAssetExplore fromItem,
        IAssetExplore toItem,
        int dropIndex)
        : base(root, folder, fromItem, toItem, dropIndex)
    { }

    /// <summary>Moves an asset or folder between two resolved asset folders.</summary>
    public AssetMoveFolderCommand(
        AssetFolder root,
        AssetFolder source,
        AssetFolder destination,
        IAssetExplore fromItem,
        IAssetExplore toItem,
        int? dropIndex)
        : base(root, source, destination, fromItem, toItem, dropIndex)
    { }
}

/// <summary>Remove asset-folder rows to the Recycle Bin by ID or resolved item reference.</summary>
public sealed class AssetRemoveFolderCommand : RemoveFolderCommand<IAssetExplore>
{
    /// <summary>Resolves the source folder at execution time.</summary>
    public AssetRemoveFolderCommand(Func<AssetFolder> resolveFolder, IEnumerable<Guid> itemIds)
        : base(resolveFolder, itemIds) { }

    /// <summary>Targets resolved row references without forcing GUID resolution.</summary>
    public AssetRemoveFolderCommand(AssetFolder folder, IEnumerable<IAssetExplore> items)
        : base(folder, items) { }
}

/// <summary>
/// Updates user-facing labels only. Asset IDs, content paths, and byte-derived properties are left unchanged.
/// </summary>
public sealed class RenameAssetCommand : Command
{
    private readonly AssetId _assetId;
    private readonly string _newDisplayName;
    private readonly Func<LibraryManager> _resolveManager;

    /// <summary>Initialises a rename command for the library owner resolved at execution time.</summary>
    public RenameAssetCommand(Func<LibraryManager> resolveManager, AssetId assetId, string displayName)
    {
        ArgumentNullException.ThrowIfNull(resolveManager);
        // Blank and whitespace-only names are rejected before trimming, so a trimmed label can
        // never be empty.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        _resolveManager = resolveManager;
        _assetId = assetId;
        // The stored label is trimmed. For example, " Map " is saved as "Map", and HasWork
        // compares against that trimmed value.
        _newDisplayName = displayName.Trim();
    }

    /// <summary>Mounts an explicit library owner.</summary>
    public RenameAssetCommand(LibraryManager manager, AssetId assetId, string displayName)
        : this(() => manager, assetId, displayName) { }

    /// <inheritdoc />
    public override ChangeSet DescribeChanges() => ChangeSet.Create(
        EntityKinds.Asset,
        ChangeAspects.Content);

    private string? _originalDisplayName;
    /// <inheritdoc />
    protected override void ValidateResolution()
    {
        ResolveAsset();
    }

    /// <inheritdoc />
    protected override void ValidateAdmission()
    {
        // The current name is captured at admission, not at execution, and undo restores it.
        _originalDisplayName = ResolveAsset().DisplayName;
    }

    /// <summary>No-op when the normalized label matches, so undo and execute can be repeated safely.</summary>
    protected override bool HasWork() => !string.Equals(_originalDisplayName, _newDisplayName, StringComparison.Ordinal);

    /// <inheritdoc />
    protected override void DoExecute()
    {
        _resolveManager().RenameAsset(_assetId, _newDisplayName);
    }

    /// <inheritdoc />
    protected override void DoUndo()
    {
        // The null-forgiving operator relies on ValidateAdmission having run before undo, since it
        // is the only place this field is set.
        _resolveManager().RenameAsset(_assetId, _originalDisplayName!);
    }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        // The shadow runs against a new library that holds only a copy of this one asset, so a
        // trial rename cannot touch the live asset.
        var manager = _resolveManager();
        ImageAsset asset = CloneAsset(manager.ResolveAsset(_assetId));
        // The clone shares the live manager's mutation events.
        var managerClone = new LibraryManager(manager.MutationEvents);
        managerClone.Assets.Add(asset);
        return new RenameAssetCommand(() => managerClone, _assetId, _newDisplayName);
    }

    private ImageAsset ResolveAsset()
    {
        return _resolveManager().ResolveAsset(_assetId);
    }

    /// <summary>
    /// The copy keeps the source ID, so the shadow rename resolves the same asset ID in the cloned
    /// manager.
    /// </summary>
    private static ImageAsset CloneAsset(ImageAsset source) => new(source.Id)
    {
        LocalPath = source.LocalPath,
        DisplayName = source.DisplayName,
        MimeType = source.MimeType,
        Width = source.Width,
        Height = source.Height,
        IsVector = source.IsVector,
        Kind = source.Kind,
        AltText = source.AltText,
        Version = source.Version,
        CreatedAt = source.CreatedAt
    };
}
