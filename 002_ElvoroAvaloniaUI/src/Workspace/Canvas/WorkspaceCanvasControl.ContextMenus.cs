/*
 * Builds the right-click menus for timestamps, scenes, focuses (branches) and connectors on the
 * workspace canvas. Each Show…ContextMenu method returns without a menu when PaneViewModel is
 * null. Otherwise it first adjusts the pane's selection so the clicked item is part of it,
 * clearing the other item kinds. It then assembles a list of menu controls whose handlers call
 * editors and commands defined elsewhere in this partial class, and passes that list to
 * ShowContextMenu. Merge, delete, recolor and remove entries act on the whole relevant selection,
 * and several entries run a command's CanExecute at build time so an invalid action shows disabled
 * with the command's error message as a tooltip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Scenes;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Vector = Avalonia.Vector;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    private void ShowTimestampContextMenu(Timestamp timestamp, double worldX)
    {
        if (PaneViewModel is null)
            return;

        var area = TimestampAreaOf(timestamp);
        // A timestamp in another area, or one not yet selected, replaces the selection with itself
        // alone; one already selected keeps the multi-selection so the merge and delete entries
        // apply to all of it.
        if (PaneViewModel.SelectedTimestampArea != area || !PaneViewModel.SelectedTimestampIds.Contains(timestamp.Id))
        {
            PaneViewModel.ClearSceneSelection();
            PaneViewModel.ClearFocusSelection();
            PaneViewModel.SelectOnlyTimestamp(timestamp, area);
        }

        var track = PaneViewModel.Workspace.TimestampTrack(area);
        // Selected timestamps are read from this area's track in track order, so selected ids not
        // found on the track are left out.
        var selectedTimestamps = track.Items.Where(candidate => PaneViewModel.SelectedTimestampIds.Contains(candidate.Id)).ToList();
        var items = new List<Control>
        {
            ContextFlyouts.Item("Edit timestamp label…", () =>
            {
                // Dispatcher.UIThread.Post queues the editor to open on a later UI-thread pass
                // instead of inside the menu's click handler.
                Dispatcher.UIThread.Post(() => OpenTimestampEditor(timestamp));
            }),
            ContextFlyouts.Item("Recolor timestamp outline…", () =>
            {
                RunRecolorGuardedAsync(() => PickAndRecolorTimestampAsync(timestamp, area));
            })
        };
        var timestampRange = PaneViewModel.Workspace.GetTimestampIndexRange(timestamp, area);
        // ResolveTimelineIndex may yield no value, for example when worldX maps to no timeline
        // index, and then no split entry is added.
        var splitIndex = _workspaceLayer.ResolveTimelineIndex(worldX);
        // The split point must lie strictly inside the timestamp's range: with Start 4 and End 9,
        // indexes 4 and 9 add nothing, while 6 adds the entry.
        if (splitIndex.HasValue && splitIndex.Value > timestampRange.Start && splitIndex.Value < timestampRange.End)
            items.Add(ContextFlyouts.Item("Split timestamp here", () => SplitTimestampAt(area, splitIndex.Value)));
        // With two or more timestamps selected, merge covers all of them; otherwise it only offers
        // merging the clicked timestamp with the following one, when one exists.
        if (selectedTimestamps.Count > 1)
            items.Add(ContextFlyouts.Item($"Merge {selectedTimestamps.Count} timestamps", () => ExecuteWithTimestampReflow(new TimestampMergeCommand(PaneViewModel.Workspace, area, selectedTimestamps))));
        else
        {
            var next = FindNextTimestamp(timestamp, area);
            if (next is not null)
                items.Add(ContextFlyouts.Item("Merge with next", () => ExecuteWithTimestampReflow(new TimestampMergeCommand(PaneViewModel.Workspace, area, [timestamp, next]))));
        }
        var deleteLabel = selectedTimestamps.Count > 1
            ? $"Delete {selectedTimestamps.Count} timestamps and their scenes"
            : "Delete timestamp and its scenes";
        var deleteItem = new MenuItem
        {
            Header = deleteLabel,
            InputGesture = new KeyGesture(Key.Delete)
        };
        // The handler deletes the whole selected list captured when the menu was built, not only
        // the clicked timestamp.
        deleteItem.Click += (_, _) => DeleteTimestamps(area, selectedTimestamps);
        items.Add(deleteItem);

        ShowContextMenu(items);
    }

    private void ShowSceneContextMenu(WorkspaceScene scene, double worldX, double worldY)
    {
        var viewModel = PaneViewModel;
        if (viewModel is null)
            return;

        // Focus and timestamp selections are always cleared here, and the scene selection is
        // replaced only when the clicked scene is not already in it.
        viewModel.ClearFocusSelection();
        viewModel.ClearTimestampSelection();
        if (!viewModel.SelectedSceneIds.Contains(scene.Id))
            viewModel.SelectOnlyScene(scene);

        // The same targets drive the recolor label and action and the remove label and action, so
        // both entries act on the same scenes.
        var targets = SceneRecolorTargets(scene);
        var recolorSceneLabel = targets.Count > 1
            ? $"Recolor {targets.Count} scenes"
            : "Recolor scene";

        var items = new List<Control>
        {
            ContextFlyouts.Item("Edit title & summary…", () =>
            {
                Dispatcher.UIThread.Post(() => OpenSceneFieldsEditor(scene));
            }),
            ContextFlyouts.Item(recolorSceneLabel, () =>
            {
                RunRecolorGuardedAsync(() => PickAndRecolorScenesAsync(targets));
            }),
            ContextFlyouts.Item("Copy", () => CopyScene(scene))
        };
        // Paste appears only when the scene clipboard holds at least one scene, and it pastes at
        // the world position of the right-click.
        if (_sceneClipboard is { Count: > 0 })
            items.Add(ContextFlyouts.Item("Paste", () => PasteClipboardAt(worldX, worldY)));
        items.Add(ContextFlyouts.Item("Add potential", () =>
        {
            // The library is read from PaneViewModel when the item is clicked, not when the menu
            // is built, and the command gets a lambda returning that captured instance.
            var library = PaneViewModel?.Library;
            if (library is null)
                return;
            Execute(new SnapshotPotentialCommand(() => library, scene.Scene.Data.Id));
        }));
        // The count in the label is taken when the menu is built and is not refreshed while the
        // menu stays open.
        items.Add(ContextFlyouts.Item($"Potentials… ({scene.Scene.Data.Potentials.Items.Count})", () =>
        {
            Dispatcher.UIThread.Post(() => OpenPotentialsFlyout(scene));
        }));
        var removeItem = ContextFlyouts.Item(
            targets.Count > 1 ? $"Remove {targets.Count} scenes from Workspace" : "Remove from Workspace",
            () => RemoveScenesFromWorkspace(targets));
        removeItem.InputGesture = new KeyGesture(Key.Delete);
        items.Add(removeItem);
        ShowContextMenu(items);
    }

    private void ShowFocusContextMenu(Focus focus, double worldX)
    {
        if (PaneViewModel is null)
            return;

        PaneViewModel.ClearSceneSelection();
        PaneViewModel.ClearTimestampSelection();
        // Background focuses get their own menu, and the return at the end of this block keeps the
        // regular branch menu from also being built.
        if (PaneViewModel.Workspace.IsBackgroundFocus(focus.Id))
        {
            if (!PaneViewModel.SelectedFocusIds.Contains(focus.Id))
                PaneViewModel.SelectOnlyFocus(focus);
            var backgroundTargets = FocusRemovalTargets(focus);
            var backgroundItems = new List<Control>
            {
                ContextFlyouts.Item("Rename branch…", () => OpenFocusEditor(focus)),
                ContextFlyouts.Item("Recolor branch", () => RunRecolorGuardedAsync(() => PickAndRecolorFocusAsync(focus))),
                BuildRemoveFocusesItem(backgroundTargets, backgroundTargets.Count > 1
                    ? $"Delete {backgroundTargets.Count} background branches"
                    : "Delete background branch")
            };
            // The index may be null, which falls through to the disabled "outside the timeline"
            // tooltip.
            var splitIndex = ResolveBranchIndexAfterSpace(focus, worldX);
            var splitItem = new MenuItem
            {
                Header = "Split branch here",
                IsEnabled = false
            };
            // The index must lie strictly inside the focus and leave at least SpaceLength after
            // it: with Start 10, Length 8 and SpaceLength 3, indexes 11 to 15 pass (18 − 15 = 3)
            // and 16 fails.
            if (splitIndex is int value && value > focus.Start && value < focus.Start + focus.Length &&
                focus.Start + focus.Length - value >= focus.SpaceLength)
            {
                // CanExecute runs at build time, and when it fails the command's error message
                // becomes the disabled item's tooltip.
                var command = new SplitBackgroundFocusCommand(PaneViewModel.Workspace, focus, value);
                var result = command.CanExecute();
                if (result.Success)
                {
                    splitItem.IsEnabled = true;
                    splitItem.Click += (_, _) => SplitBackgroundFocus(focus, value);
                }
                else
                    ToolTip.SetTip(splitItem, result.Error?.Message ?? "This background focus cannot be split here.");
            }
            else
            {
                ToolTip.SetTip(splitItem, "The split point is outside the timeline.");
            }
            // Index 2 places the split entry after rename and recolor and before the delete entry.
            backgroundItems.Insert(2, splitItem);

            // Only selected focuses with the clicked focus's background status count, so in this
            // branch the list holds only background focuses.
            var selectedBackgroundFocuses = PaneViewModel.SelectedFocusIds
                .Select(PaneViewModel.Workspace.FindFocus)
                .OfType<Focus>()
                .Where(candidate => PaneViewModel.Workspace.IsBackgroundFocus(candidate.Id) == PaneViewModel.Workspace.IsBackgroundFocus(focus.Id))
                .ToList();
            if (selectedBackgroundFocuses.Count >= 2)
                backgroundItems.Insert(2, BuildMergeBackgroundFocusesItem(selectedBackgroundFocuses));
            ShowContextMenu(backgroundItems);
            return;
        }
        if (!PaneViewModel.SelectedFocusIds.Contains(focus.Id))
            PaneViewModel.SelectOnlyFocus(focus);

        var items = new List<Control>
        {
            ContextFlyouts.Item("Rename branch…", () => OpenFocusEditor(focus)),
            ContextFlyouts.Item("Recolor branch", () => RunRecolorGuardedAsync(() => PickAndRecolorFocusAsync(focus)))
        };
        // Both "Add branch" subitems share this index, and BuildAddBranchItem disables both when
        // it is null.
        var branchIndex = ResolveBranchIndexAfterSpace(focus, worldX);
        items.Add(new MenuItem
        {
            Header = "Add branch",
            ItemsSource = new List<Control>
            {
                BuildAddBranchItem(focus, branchIndex, FocusType.Character, "Character branch"),
                BuildAddBranchItem(focus, branchIndex, FocusType.Choice, "Choice branch")
            }
        });
        // Unlike the background menu, this merge candidate list takes every selected focus,
        // whatever its background status.
        var selectedFocuses = PaneViewModel.SelectedFocusIds
            .Select(PaneViewModel.Workspace.FindFocus)
            .OfType<Focus>()
            .ToList();
        if (selectedFocuses.Count >= 2)
            items.Add(BuildMergeFocusesItem(selectedFocuses));
        items.Add(ContextFlyouts.Item("Compact lanes", () => CompactFocusLanes()));
        var removeTargets = FocusRemovalTargets(focus);
        items.Add(BuildRemoveFocusesItem(removeTargets, removeTargets.Count > 1
            ? $"Remove {removeTargets.Count} branches and contents"
            : "Remove branch and contents"));
        ShowContextMenu(items);
    }

    private MenuItem BuildAddBranchItem(Focus focus, int? branchIndex, FocusType focusType, string label)
    {
        var item = new MenuItem { Header = label };
        // With no view model or no resolved index, the item stays visible but disabled with a
        // tooltip.
        if (PaneViewModel is null || branchIndex is not int index)
        {
            item.IsEnabled = false;
            ToolTip.SetTip(item, "Cannot add a branch after this space.");
            return item;
        }

        // Whether a split already exists is decided once, at build time; the click handler then
        // either adds a branch to that split or spawns a new focus at the index.
        var usesExistingSplit = IsExistingSplitAt(focus, index);
        item.Click += (_, _) =>
        {
            if (usesExistingSplit)
                AddFocusBranch(focus, focusType);
            else
                SpawnFocus(focus, index, focusType);
        };

        return item;
    }

    private bool IsExistingSplitAt(Focus focus, int branchIndex)
    {
        // Without a view model this reports no existing split.
        return PaneViewModel is not null && PaneViewModel.Workspace.IsExistingSplitAt(focus, branchIndex);
    }

    private MenuItem BuildMergeFocusesItem(IReadOnlyList<Focus> focuses)
    {
        var item = new MenuItem { Header = $"Merge {focuses.Count} branches" };
        if (PaneViewModel is null)
            return item;
        // The merge command is built and checked only to decide whether the item is enabled;
        // MergeFocuses performs the actual merge on click.
        var command = new MergeFocusesCommand(PaneViewModel.Workspace, focuses);
        var result = command.CanExecute();
        if (!result.Success)
        {
            item.IsEnabled = false;
            ToolTip.SetTip(item, result.Error?.Message ?? "These branches cannot be merged.");
            return item;
        }
        item.Click += (_, _) => MergeFocuses(focuses);
        return item;
    }

    private MenuItem BuildMergeBackgroundFocusesItem(IReadOnlyList<Focus> focuses)
    {
        var item = new MenuItem { Header = $"Merge {focuses.Count} background focuses" };
        if (PaneViewModel is null)
            return item;
        // The background merge is validated the same way, and a failure disables the item with the
        // command's message as tooltip.
        var command = new MergeBackgroundFocusesCommand(PaneViewModel.Workspace, focuses);
        var result = command.CanExecute();
        if (!result.Success)
        {
            item.IsEnabled = false;
            ToolTip.SetTip(item, result.Error?.Message ?? "These background focuses cannot be merged.");
            return item;
        }
        item.Click += (_, _) => MergeBackgroundFocuses(focuses);
        return item;
    }

    private IReadOnlyList<Focus> FocusRemovalTargets(Focus focus)
    {
        var viewModel = PaneViewModel;
        // A focus that is not selected is removed alone; a selected one widens the targets to the
        // selection.
        if (viewModel is null || !viewModel.SelectedFocusIds.Contains(focus.Id))
            return [focus];
        // Only selected focuses with the clicked focus's background status are kept, so background
        // and regular branches are never removed together.
        var selected = viewModel.SelectedFocusIds
            .Select(viewModel.Workspace.FindFocus)
            .OfType<Focus>()
            .Where(candidate => viewModel.Workspace.IsBackgroundFocus(candidate.Id) == viewModel.Workspace.IsBackgroundFocus(focus.Id))
            .ToList();
        // If no selected id resolves to such a focus, the clicked focus is used so the list is
        // never empty.
        return selected.Count == 0 ? [focus] : selected;
    }

    private MenuItem BuildRemoveFocusesItem(IReadOnlyList<Focus> targets, string header)
    {
        var item = new MenuItem { Header = header, InputGesture = new KeyGesture(Key.Delete) };
        // The item is disabled only when every target is the root focus: a selection of the root
        // plus another branch leaves it enabled.
        if (PaneViewModel?.Workspace.RootFocusId is FocusId rootId &&
            targets.All(target => target.Id.Equals(rootId)))
        {
            item.IsEnabled = false;
            ToolTip.SetTip(item, "The root branch cannot be deleted. It is the story's single entry point.");
            return item;
        }
        // The handler calls RemoveWorkspaceItems with an empty first collection and the focus
        // targets.
        item.Click += (_, _) => RemoveWorkspaceItems([], targets);
        return item;
    }

    private void ShowConnectorContextMenu(FocusConnect connect)
    {
        if (PaneViewModel is null)
            return;
        // The connection is selected before the menu opens, so the menu refers to a visibly
        // selected connector.
        _workspaceLayer.SelectConnection(connect.Id);
        ShowContextMenu([
            ContextFlyouts.Item("Edit reason…", () => Dispatcher.UIThread.Post(() => OpenConnectorEditor(connect))),
            ContextFlyouts.Item("Reconnect…", () =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // The connection is selected again when the posted action runs, then a hint
                    // explains how dragging each handle resizes or reconnects it.
                    _workspaceLayer.SelectConnection(connect.Id);
                    PaneViewModel.ShowCommandFeedback("Drag the source handle to resize the branch, or the target handle to reconnect.");
                });
            }),
            BuildDisconnectItem(connect)
        ]);
    }
}
