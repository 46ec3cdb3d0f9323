/*
 * Builds the recycle bin group of the library tree from the bin's visible items, so that a
 * recycled folder appears as one row rather than alongside every item inside it.
 * SyncRecycleBinSection gathers the placement receipts among those items, works out which folders
 * were recycled directly and which items sit inside such folders, and then filters each item type
 * accordingly. The static helpers below compute the tag type root folders and the tag and trait
 * key subtree sets from the same item list. The filtered list is applied to the existing BinGroup
 * children through SyncChildren and ReconcileRecycledItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// Rebuilds the bin rows from RecycleBin.VisibleItems and refreshes the bin's label and
    /// can-execute state; call it again whenever the bin contents change.
    /// </summary>
    internal void SyncRecycleBinSection()
    {
        var items = RecycleBin.VisibleItems;
        EmptyRecycleBinCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEmptyRecycleBin));
        // Top-level folders of recycled tag types, which are left out of receiptedFolderIds so
        // that only the tag type row shows.
        var recycledTypeIds = RecycledTagTypeRootIds(items);
        var receiptedFolderIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagFolder &&
                              !recycledTypeIds.Contains(receipt.ItemId))
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        // This covers every receipted tag folder, including the type root folders, so tags inside
        // a recycled type's root folder are hidden too. Example: a type T with root folder F
        // holding tag A gives recycledTypeIds {F}, receiptedFolderIds empty and subtreeTagIds {A},
        // so only T is shown.
        var subtreeTagIds = RecycledFolderSubtreeTagIds(items);
        var receiptedTraitKeyFolderIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TraitKeyFolder)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        var receiptedSceneFolderIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.SceneFolder)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        var receiptedDefinitionFolderIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.LibraryDefinitionFolder)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        var receiptedBackgroundNoteFolderIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.BackgroundNoteFolder)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        var receiptedAssetFolderIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.AssetFolder)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        var subtreeTraitKeyIds = RecycledTraitKeyFolderSubtreeKeyIds(items);
        var subtreeDefinitionIds = RecycledDefinitionFolderSubtreeItemIds(items);
        var subtreeBackgroundNoteIds = RecycledBackgroundNoteFolderSubtreeNoteIds(items);
        var subtreeAssetIds = RecycledAssetFolderSubtreeAssetIds(items);
        var subtreeSceneIds = RecycledSceneFolderSubtreeSceneIds(items);
        // Items are added grouped by type in a fixed sequence. Folders appear only when they have
        // their own receipt, while loose items appear unless they belong to a recycled folder's
        // subtree.
        var itemsToShow = new List<IUnique>(items.Count);
        itemsToShow.AddRange(items.OfType<TagType>());
        itemsToShow.AddRange(items.OfType<BaseTag>().Where(tag => !subtreeTagIds.Contains(tag.Id.Value)));
        itemsToShow.AddRange(items.OfType<TagFolder>().Where(folder => receiptedFolderIds.Contains(folder.Id.Value)));
        itemsToShow.AddRange(items.OfType<TraitKey>().Where(key => !subtreeTraitKeyIds.Contains(key.Id.Value)));
        itemsToShow.AddRange(items.OfType<TraitKeyFolder>().Where(folder => receiptedTraitKeyFolderIds.Contains(folder.Id.Value)));
        itemsToShow.AddRange(items.OfType<SceneFolder>().Where(folder => receiptedSceneFolderIds.Contains(folder.Id.Value)));
        // Scenes also need their own SceneData receipt, unlike the other loose item types.
        itemsToShow.AddRange(items.OfType<SceneData>().Where(scene => !subtreeSceneIds.Contains(scene.Id.Value) &&
                                                                     RecycledPlacementReceiptFor(scene.Id.Value, RecycledItemKind.SceneData) is not null));
        itemsToShow.AddRange(items.OfType<LibraryDefinitionFolder>().Where(folder => receiptedDefinitionFolderIds.Contains(folder.Id.Value)));
        itemsToShow.AddRange(items.OfType<BackgroundNoteFolder>().Where(folder => receiptedBackgroundNoteFolderIds.Contains(folder.Id.Value)));
        itemsToShow.AddRange(items.OfType<BackgroundNote>().Where(note => !subtreeBackgroundNoteIds.Contains(note.Id.Value)));
        itemsToShow.AddRange(items.OfType<MetricKey>().Where(key => !subtreeDefinitionIds.Contains(key.Id.Value)));
        itemsToShow.AddRange(items.OfType<Marker>().Where(key => !subtreeDefinitionIds.Contains(key.Id.Value)));
        itemsToShow.AddRange(items.OfType<Outcome>().Where(key => !subtreeDefinitionIds.Contains(key.Id.Value)));
        itemsToShow.AddRange(items.OfType<AssetFolder>().Where(folder => receiptedAssetFolderIds.Contains(folder.Id.Value)));
        itemsToShow.AddRange(items.OfType<ImageAsset>().Where(asset => !subtreeAssetIds.Contains(asset.Id.Value)));

        // With 3 rows the label reads the group name followed by " (3)". With no rows it is the
        // bare group name.
        BinGroup.Name = itemsToShow.Count > 0 ? $"{RecycleBinGroupName} ({itemsToShow.Count})" : RecycleBinGroupName;
        // Reconciles the existing child rows against itemsToShow rather than replacing the
        // collection.
        SyncChildren(BinGroup.Children, itemsToShow, ReconcileRecycledItem);
        OnPropertyChanged(nameof(HasRecycleBinRows));
    }

    /// <summary>
    /// Returns the ids of tag folders that were recycled together with their tag type, based on the
    /// receipts and folders present in items.
    /// </summary>
    private static HashSet<System.Guid> RecycledTagTypeRootIds(IReadOnlyList<IUnique> items)
    {
        var recycledTypeIds = items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagType)
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
        // ToDictionary throws if two TagFolder items share an id.
        var foldersById = items.OfType<TagFolder>().ToDictionary(folder => folder.Id.Value);
        // A folder qualifies only if its receipt's OriginalParentId is Guid.Empty, the folder
        // object itself is in items, and its Type has a TagType receipt. Receipts without a
        // matching folder are dropped.
        return items.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagFolder &&
                              receipt.OriginalParentId == Guid.Empty &&
                              foldersById.TryGetValue(receipt.ItemId, out var folder) &&
                              recycledTypeIds.Contains(folder.Type.Id.Value))
            .Select(receipt => receipt.ItemId)
            .ToHashSet();
    }

    /// <summary>
    /// Collects the ids of all tags returned by GetAllOfType for each tag folder that has its own
    /// receipt. The HashSet merges tags reached through more than one folder.
    /// </summary>
    private static HashSet<Guid> RecycledFolderSubtreeTagIds(IReadOnlyList<IUnique> items)
    {
        var folders = items.OfType<TagFolder>().ToList();
        var tagIds = new HashSet<Guid>();
        foreach (var receipt in items.OfType<RecycledPlacementReceipt>().Where(r => r.Kind == RecycledItemKind.TagFolder))
        {
            // Linear search per receipt. A receipt whose folder is not among the visible items
            // adds nothing.
            var folder = folders.FirstOrDefault(candidate => candidate.Id.Value == receipt.ItemId);
            if (folder is null) continue;
            foreach (var tag in folder.GetAllOfType<BaseTag>())
                tagIds.Add(tag.Id.Value);
        }
        return tagIds;
    }

    /// <summary>
    /// Same pattern as the tag version, using each receipted trait key folder's GetAllTraitKeys.
    /// The resulting ids hide those keys as separate rows.
    /// </summary>
    private static HashSet<Guid> RecycledTraitKeyFolderSubtreeKeyIds(IReadOnlyList<IUnique> items)
    {
        var folders = items.OfType<TraitKeyFolder>().ToList();
        var keyIds = new HashSet<Guid>();
        foreach (var receipt in items.OfType<RecycledPlacementReceipt>().Where(r => r.Kind == RecycledItemKind.TraitKeyFolder))
        {
            // Receipts without a matching TraitKeyFolder in items are skipped.
            var folder = folders.FirstOrDefault(candidate => candidate.Id.Value == receipt.ItemId);
            if (folder is null) continue;
            foreach (var key in folder.GetAllTraitKeys())
                keyIds.Add(key.Id.Value);
        }
        return keyIds;
    }
}
