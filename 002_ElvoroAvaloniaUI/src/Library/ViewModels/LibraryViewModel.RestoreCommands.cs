/*
 * Moves recycled library items (tag types, tags, tag folders, image assets, asset folders,
 * definition folders, scene folders and background note folders) out of the recycle bin and back
 * into the library. Most restore commands first call a matching CanRestore gate. The gate finds
 * the item's RecycledPlacementReceipt in RecycleBin.Items.Items and checks that the recorded
 * origin parent still resolves through Manager, and for assets that it has the same kind. The
 * command then builds an UnRecycle command object and hands it to ExecuteTargeted, with a callback
 * that resyncs the affected library section and the recycle bin section. Smaller helpers look up
 * recycled items by id, build age-and-origin tooltips, and resolve the folder a restore onto a
 * chosen node would land in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Commands.AppDomain.Library.Definitions;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// The asset and asset-folder restore callbacks call this with the kind of the restored item,
    /// so the section that lists that item is the one rebuilt.
    /// </summary>
    private void SyncAssetFamily(AssetKind kind)
    {
        // Only AssetKind.Image refreshes the assets section; every other kind falls through to the
        // icons section.
        if (kind == AssetKind.Image)
        {
            SyncAssetsSection();
            return;
        }
        SyncIconsSection();
    }

    /// <summary>
    /// Each definition kind has its own section. An enum value not listed here throws
    /// ArgumentOutOfRangeException rather than silently skipping a refresh.
    /// </summary>
    private void SyncDefinitionFamily(LibraryDefinitionKind kind)
    {
        switch (kind)
        {
            case LibraryDefinitionKind.Metric:
                SyncMetricsSection();
                break;
            case LibraryDefinitionKind.Marker:
                SyncMarkersSection();
                break;
            case LibraryDefinitionKind.Outcome:
                SyncOutcomesSection();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>
    /// Maps a target node to the folder and optional insert index for a definition restore. The
    /// result is null when the node cannot serve as a definition insert target or belongs to
    /// another definition kind.
    /// </summary>
    private (LibraryDefinitionFolder Parent, int? Index)? ResolveDefinitionRestoreTarget(Guid targetNodeId, LibraryDefinitionKind kind)
    {
        LibraryNodeViewModel? resolvedTarget = FindNode(targetNodeId);
        var target = ResolveDefinitionFolderInsertTarget(resolvedTarget);
        // For example, restoring a Metric onto a node that resolves to a Marker folder yields
        // null, so a definition never lands in another kind's tree.
        if (target is not { } valid || valid.Kind != kind)
            return null;

        return (valid.Parent, valid.InsertIndex);
    }

    [RelayCommand]
    private void RestoreTagTypeToTags(Guid typeId)
    {
        // Unlike the other restore commands there is no origin gate here; the only requirement is
        // that the type is still in the bin.
        TagType? type = RecycledTagType(typeId);
        if (type is null)
            return;

        // The command takes an array, so it can carry several types; here it carries just the one.
        // The callback rebuilds the tags section, where the type reappears, and the recycle bin
        // section, where it was listed.
        ExecuteTargeted(
            new UnRecycleTagTypeCommand(
                Manager,
                RecycleBin,
                new[] { type }),
            () =>
            {
                SyncTagsSection();
                SyncRecycleBinSection();
            });
    }

    [RelayCommand]
    private void RestoreTagFolderToOriginal(Guid folderId)
    {
        // Re-checking the gate leaves a folder whose origin parent has since been deleted in the
        // bin instead of restoring it.
        if (!CanRestoreTagFolderToOriginal(folderId))
            return;

        var command = new UnRecycleTagFolderCommand(
            Manager,
            RecycleBin,
            new TagFolderId(folderId),
            null,
            null);
        ExecuteTargeted(command, () =>
        {
            SyncTagsSection();
            SyncRecycleBinSection();
        });
    }

    /// <summary>Gate for the tag-folder restore-origin chord: the folder is recycled and
    /// its recorded origin still resolves to a live parent folder. No fresh-root relocation.</summary>
    public bool CanRestoreTagFolderToOriginal(Guid folderId)
    {
        // The receipt must match both the id and the TagFolder kind, so a receipt of another kind
        // that shares the id is ignored.
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(folderId, RecycledItemKind.TagFolder);
        return receipt is not null && Manager.FindFolder(new TagFolderId(receipt.OriginalParentId)) is not null;
    }

    /// <summary>
    /// Gathers the pieces needed to treat a recycled tag type and its root folder as one group. It
    /// returns null when the type has no receipt, when the number of recycled folders of that type
    /// is not exactly one, or when that root folder has no receipt. For example, two recycled
    /// folders of the same type give roots.Count 2, so the result is null.
    /// </summary>
    private (TagFolder Root, RecycledPlacementReceipt TypeReceipt, RecycledPlacementReceipt RootReceipt)? ResolveRecycledTagTypeGroup(TagType type)
    {
        // The bin list is read once, so all three queries scan the same snapshot.
        IReadOnlyList<IRecyclable> recycled = RecycleBin.Items.Items;
        RecycledPlacementReceipt? typeReceipt = recycled.OfType<RecycledPlacementReceipt>()
            .FirstOrDefault(receipt => receipt.Kind == RecycledItemKind.TagType && receipt.ItemId == type.Id.Value);
        List<TagFolder> roots = recycled
            .OfType<TagFolder>()
            .Where(folder => folder.Type.Id == type.Id)
            .ToList();
        if (typeReceipt is null || roots.Count != 1)
            return null;

        TagFolder root = roots[0];
        RecycledPlacementReceipt? rootReceipt = recycled.OfType<RecycledPlacementReceipt>()
            .FirstOrDefault(receipt => receipt.Kind == RecycledItemKind.TagFolder && receipt.ItemId == root.Id.Value);
        if (rootReceipt is null)
            return null;

        return (root, typeReceipt, rootReceipt);
    }

    /// <summary>
    /// Matches on IUnique.Id against the Guid and returns the first hit, or null when nothing
    /// matches. The typed wrappers further down delegate here.
    /// </summary>
    private T? RecycledItem<T>(Guid id) where T : class, IUnique
        => RecycleBin.Items.Items.OfType<T>().FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// When several receipts share both kind and id, the first one in bin order wins.
    /// </summary>
    private RecycledPlacementReceipt? RecycledPlacementReceiptFor(Guid itemId, RecycledItemKind kind)
        => RecycleBin.Items.Items.OfType<RecycledPlacementReceipt>()
            .FirstOrDefault(receipt => receipt.Kind == kind && receipt.ItemId == itemId);

    /// <summary>
    /// Returns null when there is no receipt. Otherwise it formats the time since DeletedAtUtc up
    /// to now and pairs it with the origin name from resolveOriginName, which is one of the
    /// per-family origin-name helpers below.
    /// </summary>
    private static string? RecycledTooltip(RecycledPlacementReceipt? receipt,
                                           Func<Guid, string?> resolveOriginName)
        => receipt is null
            ? null
            : RecycleBinAgeFormatter.WithOrigin(
                RecycleBinAgeFormatter.FormatAge(receipt.DeletedAtUtc, DateTimeOffset.UtcNow),
                resolveOriginName(receipt.OriginalParentId));

    /// <summary>
    /// Each origin-name helper wraps the raw Guid in its family's typed id and returns the folder's
    /// name, or null when that folder no longer exists.
    /// </summary>
    private string? TagFolderOriginName(Guid folderId)
        => Manager.FindFolder(new TagFolderId(folderId))?.Name;

    private string? SceneFolderOriginName(Guid folderId)
        => Manager.FindSceneFolder(new SceneFolderId(folderId))?.Name;

    private string? TraitKeyFolderOriginName(Guid folderId)
        => Manager.FindTraitKeyFolder(new TraitKeyFolderId(folderId))?.Name;

    private string? DefinitionFolderOriginName(Guid folderId)
        => Manager.FindDefinitionFolder(new LibraryDefinitionFolderId(folderId))?.Name;

    private string? BackgroundNoteFolderOriginName(Guid folderId)
        => Manager.FindBackgroundNoteFolder(new BackgroundNoteFolderId(folderId))?.Name;

    private string? AssetFolderOriginName(Guid folderId)
        => Manager.FindAssetFolder(new AssetFolderId(folderId))?.Name;

    [RelayCommand]
    private void RestoreAssetToOriginal(Guid assetId)
    {
        ImageAsset? asset = RecycledAsset(assetId);
        if (asset is null || !CanRestoreAssetToOriginal(assetId)) return;
        // The null-forgiving operator relies on the gate above, which has just found this same
        // receipt.
        RecycledPlacementReceipt receipt = RecycledPlacementReceiptFor(assetId, RecycledItemKind.ImageAsset)!;
        var originFolderId = new AssetFolderId(receipt.OriginalParentId);
        // The recorded position is clamped to the folder's current size. For example, an
        // OriginalIndex of 7 in a folder that now holds 4 items gives index 4, which puts the
        // asset at the end.
        int index = Math.Min(receipt.OriginalIndex, Manager.FindAssetFolder(originFolderId)!.Items.Count);
        ExecuteTargeted(
            new UnRecycleImageAssetCommand(() => Manager, () => RecycleBin, originFolderId, index, new[] { asset.Id }),
            () =>
            {
                // The recycled asset's own kind decides whether the assets or the icons section is
                // rebuilt.
                SyncAssetFamily(asset.Kind);
                SyncRecycleBinSection();
            });
    }

    /// <summary>Whether the asset can return to its recorded origin folder; false when that
    /// origin is gone or holds a different kind of asset.</summary>
    public bool CanRestoreAssetToOriginal(Guid assetId)
    {
        // Returns false if the asset is missing from the bin, has no ImageAsset receipt, or its
        // origin folder is gone. An origin folder of a different kind also gives false, so an
        // image never returns into an icon folder.
        ImageAsset? asset = RecycledAsset(assetId);
        if (asset is null) return false;
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(assetId, RecycledItemKind.ImageAsset);
        if (receipt is null) return false;
        AssetFolder? origin = Manager.FindAssetFolder(new AssetFolderId(receipt.OriginalParentId));
        return origin is not null && origin.Kind == asset.Kind;
    }

    [RelayCommand]
    private void RestoreDefinitionFolderToOriginal(Guid folderId)
    {
        if (!CanRestoreDefinitionFolderToOriginal(folderId))
            return;

        // The folder object is fetched only to read its Kind, which picks the section to refresh
        // afterwards.
        LibraryDefinitionFolder recycledFolder = RecycleBin.Items.Items.OfType<LibraryDefinitionFolder>()
            .First(folder => folder.Id.Value == folderId);
        var command = new UnRecycleLibraryDefinitionFolderCommand(
            Manager,
            RecycleBin,
            recycledFolder.Id);
        ExecuteTargeted(command, () =>
        {
            // The folder's kind routes the refresh to the metrics, markers or outcomes section.
            SyncDefinitionFamily(recycledFolder.Kind);
            SyncRecycleBinSection();
        });
    }

    /// <summary>Restore-to-origin gate for a recycled definition (metric/marker/outcome)
    /// folder: true only when the recycled folder's recorded origin still resolves to a live
    /// parent folder. False when the origin is gone (no silent relocation).</summary>
    public bool CanRestoreDefinitionFolderToOriginal(Guid folderId)
    {
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(folderId, RecycledItemKind.LibraryDefinitionFolder);
        return receipt is not null
            && Manager.FindDefinitionFolder(new LibraryDefinitionFolderId(receipt.OriginalParentId)) is not null;
    }

    [RelayCommand]
    private void RestoreSceneFolderToOriginal(Guid folderId)
    {
        if (!CanRestoreSceneFolderToOriginal(folderId))
            return;

        // The two trailing nulls are passed through as given; the folder is identified only by its
        // typed id.
        var command = new UnRecycleSceneFolderCommand(
            Manager,
            RecycleBin,
            new SceneFolderId(folderId),
            null,
            null);
        ExecuteTargeted(command, () =>
        {
            // Scene folders are shown in the story position section, so that section is rebuilt
            // along with the bin.
            SyncStoryPositionSection();
            SyncRecycleBinSection();
        });
    }

    /// <summary>Restore-to-origin gate for a recycled scene folder: true only when the
    /// recorded origin still resolves to a live parent folder. False when the origin is
    /// gone (no silent relocation).</summary>
    public bool CanRestoreSceneFolderToOriginal(Guid folderId)
    {
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(folderId, RecycledItemKind.SceneFolder);
        return receipt is not null
            && Manager.FindSceneFolder(new SceneFolderId(receipt.OriginalParentId)) is not null;
    }

    [RelayCommand]
    private void RestoreBackgroundNoteFolderToOriginal(Guid folderId)
    {
        if (!CanRestoreBackgroundNoteFolderToOriginal(folderId))
            return;

        // This command receives Manager and RecycleBin as delegates, while the tag and scene
        // commands receive the instances directly.
        var command = new UnRecycleBackgroundNoteFolderCommand(() => Manager, () => RecycleBin,
            new BackgroundNoteFolderId(folderId));
        ExecuteTargeted(command, () =>
        {
            SyncBackgroundNotesSection();
            SyncRecycleBinSection();
        });
    }

    /// <summary>Whether the folder can return to its recorded origin in place (origin live).</summary>
    public bool CanRestoreBackgroundNoteFolderToOriginal(Guid folderId)
    {
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(folderId, RecycledItemKind.BackgroundNoteFolder);
        return receipt is not null && Manager.FindBackgroundNoteFolder(new BackgroundNoteFolderId(receipt.OriginalParentId)) is not null;
    }

    [RelayCommand]
    private void RestoreAssetFolderToOriginal(Guid folderId)
    {
        if (!CanRestoreAssetFolderToOriginal(folderId))
            return;

        // The folder is fetched again to read its Kind for the callback. The gate already required
        // it to be in the bin, so the null return is a second guard.
        AssetFolder? recycledFolder = RecycleBin.Items.Items.OfType<AssetFolder>()
            .FirstOrDefault(folder => folder.Id.Value == folderId);
        if (recycledFolder is null) return;
        var command = new UnRecycleAssetFolderCommand(Manager, RecycleBin, new AssetFolderId(folderId));
        ExecuteTargeted(command, () =>
        {
            SyncAssetFamily(recycledFolder.Kind);
            SyncRecycleBinSection();
        });
    }

    /// <summary>Whether the folder can return to its recorded origin in its own kind.</summary>
    public bool CanRestoreAssetFolderToOriginal(Guid folderId)
    {
        // All three conditions must hold: the folder is in the bin, it has an AssetFolder receipt,
        // and the origin is live and of the same kind. For example, an icon folder whose origin
        // now resolves to an image folder gives false.
        AssetFolder? folder = RecycleBin.Items.Items.OfType<AssetFolder>()
            .FirstOrDefault(f => f.Id.Value == folderId);
        if (folder is null) return false;
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(folderId, RecycledItemKind.AssetFolder);
        if (receipt is null) return false;
        AssetFolder? origin = Manager.FindAssetFolder(new AssetFolderId(receipt.OriginalParentId));
        return origin is not null && origin.Kind == folder.Kind;
    }

    [RelayCommand]
    private void RestoreTagToOriginalFolder(Guid tagId)
    {
        // The tag must still be in the bin and pass the receipt-based gate; the command then
        // receives the tag object itself.
        BaseTag? tag = RecycledTag(tagId);
        if (tag is null || !CanRestoreTagToOriginal(tagId)) return;

        var command = new UnRecycleTagCommand(Manager, RecycleBin, new[] { tag });
        ExecuteTargeted(command, () =>
        {
            SyncTagsSection();
            SyncRecycleBinSection();
        });
    }

    /// <summary>Whether the recycled tag can be restored to its recorded Tags-catalog parent
    /// folder (gate read from the receipt).</summary>
    public bool CanRestoreTagToOriginal(Guid tagId)
    {
        RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(tagId, RecycledItemKind.Tag);
        return receipt is not null && Manager.FindFolder(new TagFolderId(receipt.OriginalParentId)) is not null;
    }

    private BaseTag? RecycledTag(Guid tagId) => RecycledItem<BaseTag>(tagId);

    private TagType? RecycledTagType(Guid typeId) => RecycledItem<TagType>(typeId);

    private BackgroundNote? RecycledBackgroundNote(Guid noteId) => RecycledItem<BackgroundNote>(noteId);

    private MetricKey? RecycledMetricKey(Guid keyId) => RecycledItem<MetricKey>(keyId);

    private Marker? RecycledMarker(Guid keyId) => RecycledItem<Marker>(keyId);

    private Outcome? RecycledOutcome(Guid keyId) => RecycledItem<Outcome>(keyId);

    /// <summary>
    /// Compares Id.Value with the Guid directly, instead of going through RecycledItem.
    /// </summary>
    private SceneData? RecycledScene(Guid sceneId)
        => RecycleBin.Items.Items.OfType<SceneData>().FirstOrDefault(scene => scene.Id.Value == sceneId);

    private ImageAsset? RecycledAsset(Guid assetId) => RecycledItem<ImageAsset>(assetId);

    /// <summary>Resolves the folder of the given asset kind that a restore onto the target node
    /// lands in: a folder of that kind itself, the folder holding an asset of that kind, or the
    /// kind's root for its own group node; null for any other target.</summary>
    private AssetFolder? ResolveAssetRestoreFolder(Guid targetNodeId, AssetKind kind)
    {
        LibraryNodeViewModel? resolvedTarget = FindNode(targetNodeId);
        // Arms are tried in order. A folder or asset node counts only when its kind equals the
        // requested kind. An asset node yields its containing folder, which can itself be null. A
        // group node must be the assets group for Image or the icons group for any other kind, and
        // then yields that kind's root. For example, an icon dropped on the assets group gives
        // null.
        AssetFolder? folder = resolvedTarget switch
        {
            AssetFolderNodeViewModel f when f.Folder.Kind == kind => f.Folder,
            AssetNodeViewModel a when a.Asset.Kind == kind => Manager.FindContainingAssetFolder(a.Asset.Id.Value),
            GroupNodeViewModel g when g.Id == (kind == AssetKind.Image ? AssetsGroupId : IconsGroupId)
                => Manager.RootFor(kind),
            _ => null,
        };
        return folder;
    }
}
