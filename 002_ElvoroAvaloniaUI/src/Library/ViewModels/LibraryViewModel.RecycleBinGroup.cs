/*
 * Builds the library tree's recycle-bin group and its assets and icons groups. The recycle-bin
 * builder reads the bin's visible items once and precomputes two kinds of id sets. One kind holds
 * the folders that have a placement receipt; the other holds the items that lie inside a recycled
 * folder's subtree. It then walks each item kind in a fixed order and adds nodes to one group,
 * leaving subtree members out of the top level. The assets and icons builders fill folder nodes
 * from a manager root, then append the assets that have no folder placement. SyncAssetsSection
 * needs _assetsGroup to be built first.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using TagManager = Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost{
    
    /// <summary>
    /// Nodes are appended in this order: tag types, tags, tag folders, trait keys, trait key
    /// folders, scene folders, scenes, definition folders, background note folders, notes, metric
    /// keys, markers, outcomes, asset folders, and image assets. Reordering the loops below changes
    /// the visible order in the bin.
    /// </summary>
    private GroupNodeViewModel BuildRecycleBinGroup()
    {
        GroupNodeViewModel group = new(RecycleBinGroupId, RecycleBinGroupName)
        {
            IsExpanded = false
        };

        // Read once so every filter and loop below works over the same snapshot of the bin.
        IReadOnlyList<IRecyclable> items = RecycleBin.VisibleItems;

        // Folders whose ids land in this set are handled by the tag-type loop below, so the next
        // filter excludes them from the plain tag-folder nodes.
        System.Collections.Generic.HashSet<System.Guid> tagTypeRootIds = RecycledTagTypeRootIds(items);
        // Only TagFolder receipts count here, minus tag-type roots. A recycled TagFolder without
        // such a receipt gets no node at all.
        System.Collections.Generic.HashSet<System.Guid> receiptedFolderIds =
            items.OfType<RecycledPlacementReceipt>()
                .Where(receipt =>
                    receipt.Kind == RecycledItemKind.TagFolder
                    && !tagTypeRootIds.Contains(receipt.ItemId))
                .Select(receipt => receipt.ItemId)
                .ToHashSet();

        // Tags inside a recycled folder's subtree are filtered out of the top-level tag nodes, so
        // they show only through their folder.
        System.Collections.Generic.HashSet<System.Guid> subtreeTagIds = RecycledFolderSubtreeTagIds(items);

        // Each remaining folder kind follows the same pattern: a folder object in the bin is
        // listed only if a receipt of its own kind names its id.
        System.Collections.Generic.HashSet<System.Guid> receiptedTraitKeyFolderIds =
            items.OfType<RecycledPlacementReceipt>()
                .Where(r => r.Kind == RecycledItemKind.TraitKeyFolder)
                .Select(receipt => receipt.ItemId)
                .ToHashSet();

        System.Collections.Generic.HashSet<System.Guid> receiptedSceneFolderIds =
            items.OfType<RecycledPlacementReceipt>()
                .Where(r => r.Kind == RecycledItemKind.SceneFolder)
                .Select(receipt => receipt.ItemId)
                .ToHashSet();

        System.Collections.Generic.HashSet<System.Guid> receiptedDefinitionFolderIds =
            items.OfType<RecycledPlacementReceipt>()
                .Where(r => r.Kind == RecycledItemKind.LibraryDefinitionFolder)
                .Select(receipt => receipt.ItemId)
                .ToHashSet();

        System.Collections.Generic.HashSet<System.Guid> receiptedBackgroundNoteFolderIds =
            items.OfType<RecycledPlacementReceipt>()
                .Where(r => r.Kind == RecycledItemKind.BackgroundNoteFolder)
                .Select(receipt => receipt.ItemId)
                .ToHashSet();

        System.Collections.Generic.HashSet<System.Guid> receiptedAssetFolderIds =
            items.OfType<RecycledPlacementReceipt>()
                .Where(r => r.Kind == RecycledItemKind.AssetFolder)
                .Select(receipt => receipt.ItemId)
                .ToHashSet();

        System.Collections.Generic.HashSet<System.Guid> subtreeTraitKeyIds = RecycledTraitKeyFolderSubtreeKeyIds(items);
        // One shared set filters metric keys, markers and outcomes alike, so any of the three
        // inside a recycled definition folder is hidden from the top level.
        System.Collections.Generic.HashSet<System.Guid> subtreeDefinitionIds = RecycledDefinitionFolderSubtreeItemIds(items);
        System.Collections.Generic.HashSet<System.Guid> subtreeBackgroundNoteIds = RecycledBackgroundNoteFolderSubtreeNoteIds(items);
        System.Collections.Generic.HashSet<System.Guid> subtreeAssetIds = RecycledAssetFolderSubtreeAssetIds(items);
        System.Collections.Generic.HashSet<System.Guid> subtreeSceneIds = RecycledSceneFolderSubtreeSceneIds(items);

        foreach (TagType tagType in items.OfType<TagType>())
        {
            (TagManager.TagFolder Folder, RecycledPlacementReceipt Receipt, RecycledPlacementReceipt TaggedReceipt)? resolved =
                ResolveRecycledTagTypeGroup(tagType);
            // A tag type whose folder and receipts cannot be resolved is skipped and does not
            // appear in the bin.
            if (resolved is null)
            {
                continue;
            }

            (TagManager.TagFolder folder, RecycledPlacementReceipt receipt, RecycledPlacementReceipt taggedReceipt) = resolved.Value;
            // The origin-name lookup passed here returns null for every id, unlike the tag and
            // folder nodes, which use a real origin lookup.
            group.Children.Add(new RecycledTagTypeNodeViewModel(tagType, folder, receipt, taggedReceipt)
            {
                Tooltip = RecycledTooltip(receipt, _ => null)
            });
        }

        foreach (BaseTag tag in items.OfType<BaseTag>()
                     .Where(t => !subtreeTagIds.Contains(t.Id.Value)))
        {
            // The receipt may be null here, and the tag node is added either way. Folders, scenes
            // and image assets below are dropped instead when their receipt is missing.
            RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(tag.Id.Value, RecycledItemKind.Tag);
            RecycledTagNodeViewModel node = new RecycledTagNodeViewModel(tag, receipt)
            {
                Tooltip = RecycledTooltip(receipt, TagFolderOriginName)
            };
            group.Children.Add(node);
        }

        foreach (TagManager.TagFolder folder in items.OfType<TagManager.TagFolder>()
                     .Where(folder => receiptedFolderIds.Contains(folder.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.TagFolder);

            // Re-checked because the id set and this lookup are separate queries. If the lookup
            // finds nothing, the folder is skipped rather than shown without a receipt.
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledTagFolderNodeViewModel(folder, receipt)
            {
                Tooltip = RecycledTooltip(receipt, TagFolderOriginName)
            });
        }

        foreach (TraitKey key in items.OfType<TraitKey>()
                     .Where(k => !subtreeTraitKeyIds.Contains(k.Id.Value)))
        {
            // Trait keys get neither a receipt nor a tooltip, only the key itself.
            group.Children.Add(new RecycledTraitKeyNodeViewModel(key));
        }

        foreach (TraitKeyFolder folder in items.OfType<TraitKeyFolder>()
                     .Where(folder => receiptedTraitKeyFolderIds.Contains(folder.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.TraitKeyFolder);
            // Same guard as the tag folders: a trait key folder without a matching TraitKeyFolder
            // receipt is left out.
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledTraitKeyFolderNodeViewModel(folder, receipt)
            {
                Tooltip = RecycledTooltip(receipt, TraitKeyFolderOriginName)
            });
        }

        foreach (SceneFolder folder in items.OfType<SceneFolder>()
                     .Where(folder => receiptedSceneFolderIds.Contains(folder.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.SceneFolder);
            // A scene folder is shown only when its SceneFolder receipt is found.
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledSceneFolderNodeViewModel(folder, receipt)
            {
                Tooltip = RecycledTooltip(receipt, SceneFolderOriginName)
            });
        }

        foreach (SceneData scene in items.OfType<SceneData>()
                     .Where(scene => !subtreeSceneIds.Contains(scene.Id.Value)))
        {
            // Unlike tags and notes, a scene with no SceneData receipt is left out of the bin
            // entirely.
            RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(scene.Id.Value, RecycledItemKind.SceneData);
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledSceneNodeViewModel(scene, receipt)
            {
                Tooltip = RecycledTooltip(receipt, SceneFolderOriginName)
            });
        }

        foreach (LibraryDefinitionFolder folder in items.OfType<LibraryDefinitionFolder>()
                     .Where(folder => receiptedDefinitionFolderIds.Contains(folder.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.LibraryDefinitionFolder);
            // A definition folder with no LibraryDefinitionFolder receipt is skipped.
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledLibraryDefinitionFolderNodeViewModel(folder, receipt)
            {
                Tooltip = RecycledTooltip(receipt, DefinitionFolderOriginName)
            });
        }

        foreach (BackgroundNoteFolder folder in items.OfType<BackgroundNoteFolder>()
                     .Where(folder => receiptedBackgroundNoteFolderIds.Contains(folder.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.BackgroundNoteFolder);
            // A background note folder is shown only when its own receipt is found.
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledBackgroundNoteFolderNodeViewModel(folder, receipt)
            {
                Tooltip = RecycledTooltip(receipt, BackgroundNoteFolderOriginName)
            });
        }

        foreach (BackgroundNote note in items.OfType<BackgroundNote>()
                     .Where(note => !subtreeBackgroundNoteIds.Contains(note.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(note.Id.Value, RecycledItemKind.BackgroundNote);
            // The receipt may be null and the note is still added. No tooltip is set.
            group.Children.Add(new RecycledBackgroundNoteNodeViewModel(note, receipt));
        }

        foreach (Elvoro.AppDomain.Metrics.MetricKey key in items.OfType<Elvoro.AppDomain.Metrics.MetricKey>()
                     .Where(key => !subtreeDefinitionIds.Contains(key.Id.Value)))
        {
            // The receipt is passed straight through even when null, and no tooltip is set. The
            // marker and outcome loops below follow the same pattern.
            group.Children.Add(new RecycledMetricKeyNodeViewModel(key,
                RecycledPlacementReceiptFor(key.Id.Value, RecycledItemKind.MetricKey)));
        }

        foreach (Elvoro.AppDomain.Beats.Marker marker in items.OfType<Elvoro.AppDomain.Beats.Marker>()
                     .Where(key => !subtreeDefinitionIds.Contains(key.Id.Value)))
        {
            group.Children.Add(new RecycledMarkerNodeViewModel(marker,
                RecycledPlacementReceiptFor(marker.Id.Value, RecycledItemKind.Marker)));
        }

        foreach (Elvoro.AppDomain.Outcomes.Outcome outcome in items.OfType<Elvoro.AppDomain.Outcomes.Outcome>()
                     .Where(key => !subtreeDefinitionIds.Contains(key.Id.Value)))
        {
            group.Children.Add(new RecycledOutcomeNodeViewModel(outcome,
                RecycledPlacementReceiptFor(outcome.Id.Value, RecycledItemKind.Outcome)));
        }

        foreach (AssetFolder folder in items.OfType<AssetFolder>()
                     .Where(folder => receiptedAssetFolderIds.Contains(folder.Id.Value)))
        {
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.AssetFolder);
            // An asset folder with no AssetFolder receipt is skipped.
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledAssetFolderNodeViewModel(folder, receipt)
            {
                Tooltip = RecycledTooltip(receipt, AssetFolderOriginName)
            });
        }

        foreach (ImageAsset asset in items.OfType<ImageAsset>()
                     .Where(asset => !subtreeAssetIds.Contains(asset.Id.Value)))
        {
            // Only the ImageAsset receipt kind is looked up. An asset whose receipt is missing is
            // skipped.
            RecycledPlacementReceipt? receipt =
                RecycledPlacementReceiptFor(asset.Id.Value, RecycledItemKind.ImageAsset);
            if (receipt is null)
            {
                continue;
            }

            group.Children.Add(new RecycledAssetNodeViewModel(asset, receipt)
            {
                Tooltip = RecycledTooltip(receipt, AssetFolderOriginName)
            });
        }

        // Counts only top-level nodes, not items nested in recycled folders. For example, two
        // folders and one tag give "(3)". An empty bin keeps the bare name.
        group.Name = group.Children.Count > 0
            ? $"{RecycleBinGroupName} ({group.Children.Count})"
            : RecycleBinGroupName;

        return group;
    }

    /// <summary>
    /// Folder nodes come first, then loose image assets are appended after them, so unplaced assets
    /// appear below every folder.
    /// </summary>
    private GroupNodeViewModel BuildAssetsGroup()
    {
        GroupNodeViewModel group = new(AssetsGroupId, AssetsGroupName);
        // Fills the group's children from the image asset root's folder structure before the
        // unplaced assets are added.
        AssetFolderNodeViewModel.PopulateChildren(group.Children, Manager.ImageAssetRoot);
        // UnplacedAssets is given both the root and the kind, so only image-kind assets without a
        // placement under this root are added here.
        foreach (ImageAsset asset in UnplacedAssets(Manager.ImageAssetRoot, AssetKind.Image))
        {
            group.Children.Add(new AssetNodeViewModel(asset));
        }
        return group;
    }

    /// <summary>
    /// Mirrors BuildAssetsGroup, but uses the icon asset root and AssetKind.Icon, so the two groups
    /// draw from separate roots.
    /// </summary>
    private GroupNodeViewModel BuildIconsGroup()
    {
        GroupNodeViewModel group = new(IconsGroupId, IconsGroupName);
        AssetFolderNodeViewModel.PopulateChildren(group.Children, Manager.IconAssetRoot);
        foreach (ImageAsset asset in UnplacedAssets(Manager.IconAssetRoot, AssetKind.Icon))
        {
            group.Children.Add(new AssetNodeViewModel(asset));
        }
        return group;
    }

    /// <summary>
    /// Updates only the image assets group from the image root; the icons group is not touched
    /// here.
    /// </summary>
    internal void SyncAssetsSection()
    {
        // The null-forgiving operator only silences the compiler. If _assetsGroup is still null,
        // reading Children throws a NullReferenceException, so the assets group must be built
        // before this runs.
        SyncAssetRootSection(_assetsGroup!.Children, Manager.ImageAssetRoot, AssetKind.Image);
    }
}
