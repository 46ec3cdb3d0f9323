/*
 * Maps recycle-bin domain items to node view models for the library tree, and keeps the tree's
 * live child collections in step with a newly computed list. ReconcileRecycledItem turns one item
 * into a node. When the caller passes a node of the matching type, it is refreshed in place rather
 * than replaced, so its identity and bindings survive. ApplyOrder rearranges an
 * ObservableCollection to match a target list, mostly through in-place moves. RemoveStale drops
 * nodes missing from a keep list and detaches the expansion handler from them and every descendant
 * through UntrackSubtree.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using TagManager = Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// The view model behind the main window's left-rail library tree.
/// </summary>
public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// Pattern-matches the item's runtime type to choose a node class, looking up a placement
    /// receipt by the item's id value and a RecycledItemKind. On reuse it refreshes only display
    /// fields such as Name, and for some kinds the tooltip or color, leaving the receipt given at
    /// construction untouched. A null existing node, or one of another type, fails the cast, so a
    /// fresh node is seeded and the old node is not returned.
    /// </summary>
    private LibraryNodeViewModel ReconcileRecycledItem(
        Elvoro.Core.Support.Interfaces.BaseProperties.IUnique item,
        LibraryNodeViewModel existing)
    {
        // Each recycled item is reused when the existing node already has the
        // matching type, otherwise a new node is seeded. Items whose placement
        // receipt is required but missing produce no node.
        switch (item)
        {
            // Tag-type group: a TagType paired with the tag folder and the
            // receipts that gather it in the recycle bin.
            case TagType tagType:
            {
                // A null group yields no node. Item1 feeds the display name, Item2 stands where
                // other cases pass a receipt to RecycledTooltip, and all three parts go to the
                // constructor.
                if (ResolveRecycledTagTypeGroup(tagType) is not { } group)
                    return null;
                var typeNode = existing as RecycledTagTypeNodeViewModel;
                if (typeNode is not null)
                    typeNode.Name = RecycledTagTypeNodeViewModel.DisplayNameFor(tagType, group.Item1);
                else
                    typeNode = SeedNew(new RecycledTagTypeNodeViewModel(tagType, group.Item1, group.Item2, group.Item3));
                // The tooltip is recomputed on both the reused and the seeded path; the
                // origin-name callback here always returns null.
                typeNode.Tooltip = RecycledTooltip(group.Item2, _ => null);
                return typeNode;
            }
            case TagManager.TagFolder tagFolder:
            {
                if (RecycledPlacementReceiptFor(tagFolder.Id.Value, RecycledItemKind.TagFolder) is not { } receipt)
                    return null;
                var folderNode = existing as RecycledTagFolderNodeViewModel;
                if (folderNode is not null)
                    folderNode.Name = RecycledTagFolderNodeViewModel.DisplayNameFor(tagFolder);
                else
                    folderNode = SeedNew(new RecycledTagFolderNodeViewModel(tagFolder, receipt));
                folderNode.Tooltip = RecycledTooltip(receipt, TagFolderOriginName);
                return folderNode;
            }
            case BaseTag tag:
            {
                // Unlike the folder cases, a tag gets a node even when no receipt is found; the
                // possibly null receipt goes straight to the constructor and to RecycledTooltip.
                var receipt = RecycledPlacementReceiptFor(tag.Id.Value, RecycledItemKind.Tag);
                var tagNode = existing as RecycledTagNodeViewModel;
                if (tagNode is not null)
                {
                    tagNode.Name = tag.Name;
                    // A reused tag node also refreshes its color from the tag's body color,
                    // because tag nodes carry a ColorHex alongside the name.
                    tagNode.ColorHex = tag.Color.BodyColor;
                }
                else
                {
                    tagNode = SeedNew(new RecycledTagNodeViewModel(tag, receipt));
                }
                // Tags and tag folders share the TagFolderOriginName callback for the origin part
                // of the tooltip.
                tagNode.Tooltip = RecycledTooltip(receipt, TagFolderOriginName);
                return tagNode;
            }
            case TraitKey key:
            {
                // Trait keys take no receipt and get no tooltip on either path; only Name is
                // refreshed on reuse.
                if (existing is not RecycledTraitKeyNodeViewModel keyNode)
                    return SeedNew(new RecycledTraitKeyNodeViewModel(key));
                keyNode.Name = key.Name;
                return keyNode;
            }
            case TraitKeyFolder keyFolder:
            {
                // Same shape as the tag-folder case, with TraitKeyFolderOriginName supplying the
                // origin part of the tooltip.
                if (RecycledPlacementReceiptFor(keyFolder.Id.Value, RecycledItemKind.TraitKeyFolder) is not { } receipt)
                    return null;
                var keyFolderNode = existing as RecycledTraitKeyFolderNodeViewModel;
                if (keyFolderNode is not null)
                    keyFolderNode.Name = RecycledTraitKeyFolderNodeViewModel.DisplayNameFor(keyFolder);
                else
                    keyFolderNode = SeedNew(new RecycledTraitKeyFolderNodeViewModel(keyFolder, receipt));
                keyFolderNode.Tooltip = RecycledTooltip(receipt, TraitKeyFolderOriginName);
                return keyFolderNode;
            }
            case SceneFolder folder:
            {
                if (RecycledPlacementReceiptFor(folder.Id.Value, RecycledItemKind.SceneFolder) is not { } receipt)
                    return null;
                var folderNode = existing as RecycledSceneFolderNodeViewModel;
                if (folderNode is not null)
                    folderNode.Name = RecycledSceneFolderNodeViewModel.DisplayNameFor(folder);
                else
                    folderNode = SeedNew(new RecycledSceneFolderNodeViewModel(folder, receipt));
                folderNode.Tooltip = RecycledTooltip(receipt, SceneFolderOriginName);
                return folderNode;
            }
            case SceneData data:
            {
                if (RecycledPlacementReceiptFor(data.Id.Value, RecycledItemKind.SceneData) is not { } receipt)
                    return null;
                if (existing is not RecycledSceneNodeViewModel sceneNode)
                    return SeedNew(new RecycledSceneNodeViewModel(data, receipt) { Tooltip = RecycledTooltip(receipt, SceneFolderOriginName) });
                sceneNode.Name = data.Name;
                sceneNode.Tooltip = RecycledTooltip(receipt, SceneFolderOriginName);
                return sceneNode;
            }
            case LibraryDefinitionFolder defFolder:
            {
                if (RecycledPlacementReceiptFor(defFolder.Id.Value, RecycledItemKind.LibraryDefinitionFolder) is not { } receipt)
                    return null;
                var defFolderNode = existing as RecycledLibraryDefinitionFolderNodeViewModel;
                if (defFolderNode is not null)
                    defFolderNode.Name = RecycledLibraryDefinitionFolderNodeViewModel.DisplayNameFor(defFolder);
                else
                    defFolderNode = SeedNew(new RecycledLibraryDefinitionFolderNodeViewModel(defFolder, receipt));
                defFolderNode.Tooltip = RecycledTooltip(receipt, DefinitionFolderOriginName);
                return defFolderNode;
            }
            case BackgroundNote note:
            {
                // The receipt lookup may return null and is passed as-is; note nodes get no
                // tooltip, and on reuse the name comes from Title.
                if (existing is not RecycledBackgroundNoteNodeViewModel noteNode)
                    return SeedNew(new RecycledBackgroundNoteNodeViewModel(note, RecycledPlacementReceiptFor(note.Id.Value, RecycledItemKind.BackgroundNote)));
                noteNode.Name = note.Title;
                return noteNode;
            }
            case BackgroundNoteFolder noteFolder:
            {
                if (RecycledPlacementReceiptFor(noteFolder.Id.Value, RecycledItemKind.BackgroundNoteFolder) is not { } receipt)
                    return null;
                if (existing is not RecycledBackgroundNoteFolderNodeViewModel noteFolderNode)
                    return SeedNew(new RecycledBackgroundNoteFolderNodeViewModel(noteFolder, receipt) { Tooltip = RecycledTooltip(receipt, BackgroundNoteFolderOriginName) });
                noteFolderNode.Name = RecycledBackgroundNoteFolderNodeViewModel.DisplayNameFor(noteFolder);
                noteFolderNode.Tooltip = RecycledTooltip(receipt, BackgroundNoteFolderOriginName);
                return noteFolderNode;
            }
            case MetricKey metric:
            {
                // Metric keys, markers and outcomes follow the background-note pattern: a possibly
                // null receipt at seeding, no tooltip, and only Name refreshed on reuse.
                if (existing is not RecycledMetricKeyNodeViewModel metricNode)
                    return SeedNew(new RecycledMetricKeyNodeViewModel(metric, RecycledPlacementReceiptFor(metric.Id.Value, RecycledItemKind.MetricKey)));
                metricNode.Name = metric.Name;
                return metricNode;
            }
            case Marker marker:
            {
                if (existing is not RecycledMarkerNodeViewModel markerNode)
                    return SeedNew(new RecycledMarkerNodeViewModel(marker, RecycledPlacementReceiptFor(marker.Id.Value, RecycledItemKind.Marker)));
                markerNode.Name = marker.Name;
                return markerNode;
            }
            case Outcome outcome:
            {
                if (existing is not RecycledOutcomeNodeViewModel outcomeNode)
                    return SeedNew(new RecycledOutcomeNodeViewModel(outcome, RecycledPlacementReceiptFor(outcome.Id.Value, RecycledItemKind.Outcome)));
                outcomeNode.Name = outcome.Name;
                return outcomeNode;
            }
            case ImageAsset asset:
            {
                if (RecycledPlacementReceiptFor(asset.Id.Value, RecycledItemKind.ImageAsset) is not { } receipt)
                    return null;
                if (existing is not RecycledAssetNodeViewModel assetNode)
                    return SeedNew(new RecycledAssetNodeViewModel(asset, receipt) { Tooltip = RecycledTooltip(receipt, AssetFolderOriginName) });
                // Image asset nodes take their name from DisplayLabel rather than a Name property.
                assetNode.Name = asset.DisplayLabel;
                assetNode.Tooltip = RecycledTooltip(receipt, AssetFolderOriginName);
                return assetNode;
            }
            case AssetFolder assetFolder:
            {
                if (RecycledPlacementReceiptFor(assetFolder.Id.Value, RecycledItemKind.AssetFolder) is not { } receipt)
                    return null;
                if (existing is not RecycledAssetFolderNodeViewModel folderNode)
                    return SeedNew(new RecycledAssetFolderNodeViewModel(assetFolder, receipt) { Tooltip = RecycledTooltip(receipt, AssetFolderOriginName) });
                folderNode.Name = RecycledAssetFolderNodeViewModel.DisplayNameFor(assetFolder);
                folderNode.Tooltip = RecycledTooltip(receipt, AssetFolderOriginName);
                return folderNode;
            }
            // Unrecognised item types produce null, the same result as a missing required receipt.
            default:
                return null;
        }
    }

    /// <summary>
    /// Walks newOrder by index and makes slot i hold newOrder[i], moving a node already in the
    /// collection and inserting one that is not. Trace: children [A,B,C,D], newOrder [C,A,E]. At
    /// i=0, C is found at 2 and moved to 0, giving [C,A,B,D]. At i=1, A already matches. At i=2, E
    /// is absent and is inserted, giving [C,A,E,B,D]. The trim then removes D and B, leaving
    /// [C,A,E]. Each node is expected once in newOrder; a repeat would not be found past i and
    /// would be inserted again. No event subscriptions are touched here.
    /// </summary>
    private static void ApplyOrder(
        ObservableCollection<LibraryNodeViewModel> children,
        IReadOnlyList<LibraryNodeViewModel> newOrder)
    {
        for (int i = 0; i < newOrder.Count; i++)
        {
            var node = newOrder[i];
            // The in-place check skips a slot that already holds the right node, so an unchanged
            // order raises no collection change events.
            if (i < children.Count && ReferenceEquals(children[i], node)) continue;

            // Find current position past `i`. Move (not Remove + Insert) keeps
            // INPC-binding subscribers attached.
            int currentIdx = -1;
            // The search starts after i because slots before i already hold placed nodes and slot
            // i was just checked.
            for (int j = i + 1; j < children.Count; j++)
            {
                if (ReferenceEquals(children[j], node)) { currentIdx = j; break; }
            }
            // A node not found later in the collection is new to it, so it is inserted at i and
            // the rest shift right by one.
            if (currentIdx >= 0)
                children.Move(currentIdx, i);
            else
                children.Insert(i, node);
        }

        // Trim trailing children that the new order doesn't reference.
        while (children.Count > newOrder.Count)
            children.RemoveAt(children.Count - 1);
    }

    /// <summary>
    /// Removes every child not present in keep and detaches handlers from each removed subtree; the
    /// order of the kept children is left unchanged.
    /// </summary>
    private void RemoveStale(
        ObservableCollection<LibraryNodeViewModel> children,
        IReadOnlyList<LibraryNodeViewModel> keep)
    {
        // Turning keep into a HashSet gives fast membership tests, and repeated entries in keep
        // are harmless.
        var keepSet = new HashSet<LibraryNodeViewModel>(keep);
        // ToList takes a snapshot of the stale nodes first, because removing from the
        // ObservableCollection while enumerating it would throw.
        foreach (var vm in children.Where(vm => !keepSet.Contains(vm)).ToList())
        {
            // Untracking comes before removal, so neither the node nor any descendant keeps
            // invoking OnNodeExpansionChanged after it leaves the tree.
            UntrackSubtree(vm);
            children.Remove(vm);
        }
    }

    /// <summary>Stops the per-node PropertyChanged subscription on a node
    /// and all of its descendants when it leaves the tree.</summary>
    private void UntrackSubtree(LibraryNodeViewModel node)
    {
        // Removing a handler that was never attached does nothing in C#, so calling this on an
        // untracked node is harmless.
        node.PropertyChanged -= OnNodeExpansionChanged;
        // The recursion goes depth-first through Children, so every descendant is detached, not
        // only the top node.
        foreach (var child in node.Children)
            UntrackSubtree(child);
    }
}
