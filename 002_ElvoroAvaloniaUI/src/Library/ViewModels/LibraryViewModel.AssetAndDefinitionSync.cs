/*
 * Keeps the library tree's view-model nodes in step with the manager's asset and definition
 * folders, builds the fixed top-level groups, and restores recycled items into the tree. Syncing
 * matches each model item to the existing child node with the same Id, updates that node in place
 * when its type fits or seeds a new one, and then hands the desired list to RemoveStale and
 * ApplyOrder. Folder nodes recurse through the same reconcile methods, so nested children are
 * synced in the same pass. The icon section also appends assets of its kind that no folder holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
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
using Elvoro.Core.CommandCore;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, IEditorPanelReferenceCatalog, Elvoro.AvaloniaUI.Shared.Reordering.IReorderTarget, IFocusSceneSwitchHost
{
    internal void SyncIconsSection() => SyncAssetRootSection(_iconsGroup.Children, Manager.IconAssetRoot, AssetKind.Icon);

    /// <summary>
    /// Desired order is the root's own items first, then unplaced assets of the given kind in the
    /// order GetAllAssets returns them.
    /// </summary>
    private void SyncAssetRootSection(
        System.Collections.ObjectModel.ObservableCollection<LibraryNodeViewModel> children,
        AssetFolder root,
        AssetKind kind)
    {
        // Node Ids must be unique within one children collection, because ToDictionary throws on a
        // duplicate key.
        var existing = children.ToDictionary(vm => vm.Id);
        // The capacity covers only the placed items, and the list grows if unplaced assets are
        // added.
        var desired = new List<LibraryNodeViewModel>(root.Items.Items.Count);

        foreach (var item in root.Items.Items)
        {
            // A missing Id leaves current null, so the reconcile step builds a fresh node for that
            // item.
            existing.TryGetValue(item.Id, out var current);
            var node = ReconcileAssetItem(item, current);
            // A null result means the item type has no node here, so it is left out of the desired
            // list and later treated as absent.
            if (node is not null)
                desired.Add(node);
        }

        // Unplaced assets are keyed by asset.Id.Value, so an asset whose node already sits at the
        // root keeps that node across syncs.
        foreach (var asset in UnplacedAssets(root, kind))
        {
            existing.TryGetValue(asset.Id.Value, out var current);
            var node = ReconcileAssetItem(asset, current);
            if (node is not null)
                desired.Add(node);
        }

        RemoveStale(children, desired);
        ApplyOrder(children, desired);
    }

    private void SyncAssetFolderChildren(
        System.Collections.ObjectModel.ObservableCollection<LibraryNodeViewModel> children,
        AssetFolder folder)
        => SyncChildren(children, folder.Items.Items, ReconcileAssetItem);

    /// <summary>
    /// An existing node is reused only when its type fits the item. For example, an item that was
    /// an image asset but is now a folder gets a new AssetFolderNodeViewModel instead of the old
    /// AssetNodeViewModel.
    /// </summary>
    private LibraryNodeViewModel? ReconcileAssetItem(IAssetExplore item, LibraryNodeViewModel? existing)
    {
        switch (item)
        {
            case AssetFolder folder:
            {
                if (existing is AssetFolderNodeViewModel current)
                {
                    current.Name = folder.Name;
                    // Recursing here keeps a reused folder's subtree current, since its old
                    // children are kept rather than rebuilt.
                    SyncAssetFolderChildren(current.Children, folder);
                    return current;
                }
                return SeedNew(new AssetFolderNodeViewModel(folder));
            }

            case ImageAsset asset:
            {
                if (existing is AssetNodeViewModel current)
                {
                    // Asset nodes take their label from DisplayLabel, not from a Name property.
                    current.Name = asset.DisplayLabel;
                    return current;
                }
                return SeedNew(new AssetNodeViewModel(asset));
            }

            default:
                // Item types other than folders and image assets are dropped quietly here, whereas
                // the definition reconcile throws for such items.
                return null;
        }
    }

    /// <summary>
    /// Only assets whose kind matches and whose Id appears nowhere in the folder tree are returned,
    /// so one asset never shows twice in a section.
    /// </summary>
    private IReadOnlyList<ImageAsset> UnplacedAssets(AssetFolder root, AssetKind kind)
    {
        var placedIds = new HashSet<Guid>();
        CollectPlacedAssetIds(root, placedIds);
        return Manager.GetAllAssets()
            .Where(a => a.Kind == kind && !placedIds.Contains(a.Id.Value))
            .ToList();
    }

    /// <summary>
    /// Walks the tree depth first and adds folder Ids along with asset Ids. Folder Ids do no harm,
    /// because only asset Ids are checked against the set.
    /// </summary>
    private static void CollectPlacedAssetIds(AssetFolder folder, HashSet<Guid> ids)
    {
        foreach (var item in folder.Items.Items)
        {
            ids.Add(item.Id);
            if (item is AssetFolder nested)
                CollectPlacedAssetIds(nested, ids);
        }
    }

    private GroupNodeViewModel BuildMetricsGroup()
        => BuildDefinitionGroup(MetricsGroupId, MetricsGroupName, Manager.MetricRoot);

    internal void SyncMetricsSection() => SyncDefinitionSection(_metricsGroup, Manager.MetricRoot);

    private GroupNodeViewModel BuildMarkersGroup()
        => BuildDefinitionGroup(MarkersGroupId, MarkersGroupName, Manager.MarkerRoot);

    internal void SyncMarkersSection() => SyncDefinitionSection(_markersGroup, Manager.MarkerRoot);

    private GroupNodeViewModel BuildOutcomesGroup()
        => BuildDefinitionGroup(OutcomesGroupId, OutcomesGroupName, Manager.OutcomeRoot);

    internal void SyncOutcomesSection() => SyncDefinitionSection(_outcomesGroup, Manager.OutcomeRoot);

    /// <summary>
    /// The Build methods fill a group once from the folder tree. The matching Sync methods later
    /// reconcile the same group's children in place.
    /// </summary>
    private static GroupNodeViewModel BuildDefinitionGroup(
        Guid groupId,
        string groupName,
        LibraryDefinitionFolder root)
    {
        var group = new GroupNodeViewModel(groupId, groupName);
        LibraryDefinitionFolderNodeViewModel.PopulateChildren(group.Children, root);
        return group;
    }

    private void SyncDefinitionSection(
        GroupNodeViewModel group,
        LibraryDefinitionFolder root)
        => SyncChildren(group.Children, root.Items.Items, ReconcileDefinitionItem);

    private void SyncDefinitionFolderChildren(
        System.Collections.ObjectModel.ObservableCollection<LibraryNodeViewModel> children,
        LibraryDefinitionFolder folder)
        => SyncChildren(children, folder.Items.Items, ReconcileDefinitionItem);

    /// <summary>
    /// Follows the same reuse-or-seed rule as the asset version, and also copies ColorHex onto
    /// reused metric, marker and outcome nodes.
    /// </summary>
    private LibraryNodeViewModel? ReconcileDefinitionItem(
        ILibraryDefinitionExplore item,
        LibraryNodeViewModel? existing)
    {
        switch (item)
        {
            case LibraryDefinitionFolder folder:
            {
                if (existing is LibraryDefinitionFolderNodeViewModel current)
                {
                    current.Name = folder.Name;
                    SyncDefinitionFolderChildren(current.Children, folder);
                    return current;
                }
                return SeedNew(new LibraryDefinitionFolderNodeViewModel(folder));
            }

            case MetricKey metric:
            {
                if (existing is MetricKeyNodeViewModel current)
                {
                    current.Name = metric.Name;
                    current.ColorHex = metric.ColorHex;
                    return current;
                }
                return SeedNew(new MetricKeyNodeViewModel(metric));
            }

            case Marker marker:
            {
                if (existing is MarkerNodeViewModel current)
                {
                    current.Name = marker.Name;
                    current.ColorHex = marker.ColorHex;
                    return current;
                }
                return SeedNew(new MarkerNodeViewModel(marker));
            }

            case Outcome outcome:
            {
                if (existing is OutcomeNodeViewModel current)
                {
                    current.Name = outcome.Name;
                    current.ColorHex = outcome.ColorHex;
                    return current;
                }
                return SeedNew(new OutcomeNodeViewModel(outcome));
            }

            default:
                // Any unhandled definition type throws, so a new definition type needs a case here
                // before its items can be synced.
                throw new InvalidOperationException(
                    $"Unsupported Library definition item type '{item.GetType().Name}'.");
        }
    }

    /// <summary>
    /// Adds one TagTypeNodeViewModel per tag type in Manager.Tags order. Nothing in this file syncs
    /// this group after it is built.
    /// </summary>
    private GroupNodeViewModel BuildTagsGroup()
    {
        var group = new GroupNodeViewModel(TagsGroupId, TagsGroupName);
        foreach (var type in Manager.Tags.Items)
            group.Children.Add(new TagTypeNodeViewModel(type.Type, type));
        return group;
    }

    /// <summary>
    /// The three scene folders are set apart by their flags: only the first is marked as the
    /// on-screen root and only the third as the potential root.
    /// </summary>
    private GroupNodeViewModel BuildStoryPositionGroup()
    {
        return new GroupNodeViewModel(StoryPositionGroupId, StoryPositionGroupName)
        {
            Children =
            {
                new SceneFolderNodeViewModel(
                    Manager.StoryScenePosition,
                    OnScreenGroupName,
                    isOnScreenRoot: true,
                    isPotentialRoot: false),
                new SceneFolderNodeViewModel(
                    Manager.OffScreenScenePosition,
                    OffScreenGroupName,
                    isOnScreenRoot: false,
                    isPotentialRoot: false),
                new SceneFolderNodeViewModel(
                    Manager.PotentialScenePosition,
                    PotentialsGroupName,
                    isOnScreenRoot: false,
                    isPotentialRoot: true),
            },
        };
    }

    private GroupNodeViewModel BuildBackgroundNotesGroup()
    {
        var group = new GroupNodeViewModel(BackgroundNotesGroupId, BackgroundNotesGroupName);
        BackgroundNoteFolderNodeViewModel.PopulateChildren(group.Children, Manager.BackgroundNoteRoot);
        return group;
    }

    private GroupNodeViewModel BuildTraitKeysGroup()
    {
        var group = new GroupNodeViewModel(TraitKeysGroupId, TraitKeysGroupName);
        TraitKeyFolderNodeViewModel.PopulateChildren(group.Children, Manager.TraitRoot);
        return group;
    }

    /// <summary>
    /// Checks with no drop index. This is false when no command can be built, and also when the
    /// command reports that it cannot run; `== true` turns the null case into false.
    /// </summary>
    public bool CanRestore(Guid id, Guid targetNodeId)
        => BuildRestore(id, targetNodeId, dropIndex: null)?.command.CanExecute().Success == true;

    /// <summary>
    /// Returns true only when a command could be built and ExecuteTargeted reports success.
    /// </summary>
    public bool Restore(Guid id, Guid targetNodeId, int? dropIndex)
    {
        var built = BuildRestore(id, targetNodeId, dropIndex);
        if (built is null)
        {
            // A failure message goes out only for a recycled tag or asset. Any other item that
            // cannot be restored returns false without raising CommandFailed.
            if (RecycledTag(id) is not null)
                CommandFailed?.Invoke(new CommandFailure(
                    "Cannot restore a tag into a folder of a different type."));
            else if (RecycledAsset(id) is not null)
                CommandFailed?.Invoke(new CommandFailure(
                    "Cannot restore an image or icon into a folder of a different kind."));
            return false;
        }

        // The onSuccess callback built together with the command is passed on, so follow-up work
        // happens only after the command succeeds.
        return ExecuteTargeted(built.Value.command, built.Value.onSuccess).Success;
    }
}
