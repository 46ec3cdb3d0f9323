/*
 * Carries out the canvas's Focus actions: confirmed removal, adding and splitting background
 * branches, spawning and adding story branches, merging, connecting, moving connection endpoints
 * and compacting lanes. Most methods return early without a PaneViewModel, build a command against
 * that pane's Workspace and run it through Execute or one of its variants. Many of those calls
 * also pass a map from a focus Guid to an Entrance, which controls how each affected card
 * animates. Commands that create Library scenes are built twice: first without the Library to
 * validate, then with it to run. The methods share PaneViewModel and _workspaceLayer, which
 * supplies the selected connection handles and pointer-to-index mapping.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System.Collections.Generic;
using System.Linq;
using Elvoro.VisualCore.Geometry;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Lanes;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Library;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Enums;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

/// <summary>
/// World-space Workspace canvas for story scenes and Focus relationships.
/// </summary>
public partial class WorkspaceCanvasControl :
    InteractiveCanvasControl<ViewModels.WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Builds the warning text from the doomed ids, waits for the user's answer, then re-checks the
    /// pane and the items before acting, because the workspace can change while the dialog is open.
    /// Cancel or any other result falls through the switch and changes nothing.
    /// </summary>
    private async System.Threading.Tasks.Task ConfirmAndDeleteFocusesAsync(
        System.Collections.Generic.IReadOnlyList<WorkspaceScene> scenes,
        System.Collections.Generic.IReadOnlyList<FocusId> storyFocusIds,
        System.Collections.Generic.IReadOnlyList<Focus> backgroundFocuses,
        System.Collections.Generic.IReadOnlySet<System.Guid> doomed)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // The pane is captured before the await so the later ReferenceEquals check can tell
        // whether another pane was attached meanwhile.
        var dispatchPane = PaneViewModel;
        var targetIds = storyFocusIds
            .Select(focusId => focusId.Value)
            .ToHashSet();
        // Dependents are the doomed ids the user did not pick directly; ids that no longer resolve
        // to a Focus are dropped by OfType.
        var dependents = doomed
            .Where(id => !targetIds.Contains(id))
            .Select(id => dispatchPane.Workspace.FindFocus(new FocusId(id)))
            .OfType<Focus>()
            .ToList();
        // Counts the cards of every doomed focus, picked ones included; for example doomed focuses
        // holding 3 and 2 cards plus one background focus holding 1 give a removableCount of 6.
        var auxiliaryDoomedCount = doomed
            .Select(id => dispatchPane.Workspace.FindFocus(new FocusId(id)))
            .OfType<Focus>()
            .Sum(doomedFocus => doomedFocus.Scenes.Items.Count);
        var removableCount = auxiliaryDoomedCount + backgroundFocuses.Sum(focus => focus.Scenes.Items.Count);
        var dependentLabels = string.Join("\n", dependents.Select(dependent => "  • " + FocusMenuLabel(dependent)));
        // Singular and plural wording follows the counts, e.g. three picked ids give "these 3
        // branches".
        var targetDescription = storyFocusIds.Count == 1
            ? "this branch"
            : $"these {storyFocusIds.Count} branches";
        var dependentNoun = dependents.Count == 1 ? "branch" : "branches";
        var cardNoun = removableCount == 1 ? "card" : "cards";
        // Saved timelines that picked a removed branch go stale with it, so they're removed too.
        var timelineCasualtyNames = TimelineCasualtyNames(dispatchPane, doomed);
        var timelineNote = timelineCasualtyNames.Count == 0
            ? string.Empty
            : "\n\nAlso removes "
              + (timelineCasualtyNames.Count == 1 ? "the saved timeline" : $"{timelineCasualtyNames.Count} saved timelines")
              + " that picked one of these: "
              + string.Join(", ", timelineCasualtyNames.Select(name => "“" + name + "”"))
              + ".";
        var message = $"Removing {targetDescription} also removes {dependents.Count} downstream {dependentNoun}; {removableCount} Workspace {cardNoun} will be removed, while their Library scenes are kept.\n\nAlso removed:\n{dependentLabels}{timelineNote}";
        // Bridging is offered only when exactly one story focus is removed with no background
        // focuses or loose scenes, and the command's IsBridgeable check passes; otherwise the
        // dialog shows no secondary button.
        var bridgeable = storyFocusIds.Count == 1
                         && backgroundFocuses.Count == 0
                         && scenes.Count == 0
                         && Commands.AppDomain.Workspace.Focuses.BridgeRemoveFocusCommand.IsBridgeable(dispatchPane.Workspace, storyFocusIds[0]);
        var result = await MessageDialog.ConfirmAsync(
            TopLevel.GetTopLevel(this),
            storyFocusIds.Count == 1 ? "Remove branch and downstream?" : "Remove branches and downstream?",
            message,
            "Remove all",
            bridgeable ? "Bridge instead" : null,
            MessageTone.Danger,
            "Cancel");
        // A different pane after the await means the answer belongs to a workspace that is no
        // longer shown, so nothing is applied.
        if (!ReferenceEquals(PaneViewModel, dispatchPane))
        {
            return;
        }

        // Items removed while the dialog was open are filtered out so the removal only targets
        // what still exists.
        var remainingStoryIds = storyFocusIds
            .Where(focusId => dispatchPane.Workspace.FindFocus(focusId) != null)
            .ToList();
        var remainingBackgroundFocuses = backgroundFocuses
            .Where(focus => dispatchPane.Workspace.FindFocus(focus.Id) != null)
            .ToList();
        var remainingScenes = scenes
            .Where(scene => dispatchPane.Workspace.GetSceneFocus(scene) != null)
            .ToList();
        // Everything was already gone, so the confirmed action has nothing to do and returns
        // quietly.
        if (remainingStoryIds.Count == 0 && remainingBackgroundFocuses.Count == 0 && remainingScenes.Count == 0)
        {
            return;
        }

        switch (result)
        {
            case MessageResult.Primary:
                // The doomed set is recomputed from the current workspace rather than reusing the
                // one shown in the message; with no story ids left an empty set is used so only
                // scenes and background focuses are removed.
                var currentDoomed = remainingStoryIds.Count == 0
                    ? new HashSet<System.Guid>()
                    : Commands.AppDomain.Workspace.Focuses.CascadeRemoveFocusCommand.ComputeDoomedSet(
                        dispatchPane.Workspace,
                        remainingStoryIds);
                ExecuteItemRemoval(BuildItemRemoval(remainingScenes, remainingStoryIds, currentDoomed, remainingBackgroundFocuses));
                break;

            case MessageResult.Secondary:
                // Bridge instead: remove just this branch through the bridge command.
                if (bridgeable)
                {
                    // The target is looked up again because it may have been removed during the
                    // dialog; a null result skips the bridge.
                    var bridgeTarget = dispatchPane.Workspace.FindFocus(storyFocusIds[0]);
                    if (bridgeTarget != null && Execute(
                            new Commands.AppDomain.Workspace.Focuses.BridgeRemoveFocusCommand(
                                dispatchPane.Workspace,
                                bridgeTarget,
                                dispatchPane.TimelineManager)))
                    {
                        // Selection is cleared only when the bridge command reports success.
                        dispatchPane.ClearFocusSelection();
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Returns the first lane whose Focuses holds this focus's Guid, or null when there is no pane
    /// or no lane contains it.
    /// </summary>
    private Lane? FindFocusLane(Focus focus)
    {
        return PaneViewModel?.Workspace.AllLanes.FirstOrDefault(lane => lane.Focuses.Contains(focus.Id.Value));
    }

    private bool AddBackgroundFocusAt(BackgroundFocusPlacementTarget target)
    {
        if (PaneViewModel == null)
        {
            return false;
        }

        // A new background focus is a Character-type focus at the target's start index, using the
        // workspace's default palette color and a placeholder concept; the command receives the
        // target's ExistingLaneId along with it.
        var focus = new Focus(target.StartIndex, 16, FocusType.Character, PaneViewModel.Workspace.DefaultPaletteColor)
        {
            Concept = "Background branch"
        };
        var command = new AddBackgroundFocusCommand(
            PaneViewModel.Workspace,
            focus,
            target.ExistingLaneId);
        // Keying the entrance by the new focus's Guid makes that card grow in once the command
        // runs.
        var entrances = new Dictionary<System.Guid, Entrance> { [focus.Id.Value] = Entrance.GrowIn() };
        return Execute(command, entrances);
    }

    private void SplitBackgroundFocus(Focus focus, int splitIndex)
    {
        // Story focuses are ignored; only background focuses can be split here.
        if (PaneViewModel == null || !PaneViewModel.Workspace.IsBackgroundFocus(focus.Id))
        {
            return;
        }

        var command = new SplitBackgroundFocusCommand(PaneViewModel.Workspace, focus, splitIndex);
        // CanExecute runs first so AddedFocusId is read only from a command that will be executed.
        if (!command.CanExecute().Success)
        {
            return;
        }

        var entrances = new Dictionary<System.Guid, Entrance> { [command.AddedFocusId.Value] = Entrance.GrowIn() };
        Execute(command, entrances);
    }

    private int? ResolveBranchIndexAfterSpace(Focus focus, double worldX)
    {
        // Without a pane there is no index; otherwise the layer maps the world X coordinate onto
        // the focus's branch indices.
        return PaneViewModel == null ? null : _workspaceLayer.ResolvePointedFocusBranchIndex(focus, worldX);
    }

    private static string FocusMenuLabel(Focus focus)
    {
        // Falls back to type and start when Concept is blank, e.g. a Character focus starting at 4
        // reads "Character branch at 4".
        return string.IsNullOrWhiteSpace(focus.Concept) ? $"{focus.Type} branch at {focus.Start}" : focus.Concept!;
    }

    /// <summary>
    /// Spawns <see cref="Focus"/> branches off <paramref name="source"/> at an explicit branch index, creating their Library
    /// scenes and growing the new cards in from <paramref name="anchorRect"/> or the source's header.
    /// </summary>
    private bool SpawnFocus(Focus source, int spawnIndex, FocusType focusType,
        Rect? anchorRect = null)
    {
        if (PaneViewModel == null)
        {
            return false;
        }
        var validation = new Commands.AppDomain.Workspace.Focuses.SpawnFocusCommand(
            PaneViewModel.Workspace, source, spawnIndex, focusType);
        if (!validation.CanExecute().Success)
        {
            return false;
        }

        // Validated first without the Library so a failing command never creates an orphan Library scene.
        var command = new Commands.AppDomain.Workspace.Focuses.SpawnFocusCommand(PaneViewModel.Workspace, source, spawnIndex, focusType, PaneViewModel.Library);
        // With no anchor rectangle supplied, new cards grow from the header area of the source's
        // bounds.
        var anchor = anchorRect ?? WorkspaceHitboxes.HeaderOf(source.Bounds);

        // Every created Focus card grows in from the anchor.
        return ExecuteCreatedSceneDataThenWorkspace(command, command.CreatedSceneData, command.CreatedFocusIds.ToDictionary(
            focusId => focusId.Value,
            _ => Entrance.GrowInFrom(anchor)));
    }

    private bool AddFocusBranch(Focus source, FocusType focusType, Rect? anchorRect = null)
    {
        if (PaneViewModel == null)
        {
            return false;
        }
        var validation = new Commands.AppDomain.Workspace.Focuses.AddFocusBranchCommand(
            PaneViewModel.Workspace, source, focusType);
        if (!validation.CanExecute().Success)
        {
            return false;
        }

        // Validated first without the Library so a failing command never creates an orphan Library scene.
        var command = new Commands.AppDomain.Workspace.Focuses.AddFocusBranchCommand(PaneViewModel.Workspace, source, focusType, PaneViewModel.Library);
        // Same two-step validation as SpawnFocus, but exactly one focus is added, so the entrance
        // map holds the single AddedFocusId.
        var anchor = anchorRect ?? WorkspaceHitboxes.HeaderOf(source.Bounds);

        return ExecuteCreatedSceneDataThenWorkspace(command,
            command.CreatedSceneData,
            new Dictionary<System.Guid, Entrance> { [command.AddedFocusId.Value] = Entrance.GrowInFrom(anchor) });
    }

    /// <summary>
    /// Merges the given <see cref="Focus"/> cards through the <see cref="MergeFocusesCommand"/>.
    /// </summary>
    private void MergeFocuses(IReadOnlyList<Focus> focuses)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // The command is executed directly, without a separate CanExecute check or a return value
        // for the caller.
        var command = new Commands.AppDomain.Workspace.Focuses.MergeFocusesCommand(PaneViewModel.Workspace, focuses);
        Execute(command);
    }

    /// <summary>
    /// Merges the selected <see cref="Timestamp"/> marks and the selected <see cref="Focus"/> cards in one step.
    /// Focus cards merge only when they are all background or all story cards; when nothing can be merged this is a no-op.
    /// </summary>
    private void MergeSelectedFocuses()
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // Selected ids that no longer resolve to a Focus are dropped before the merge rules are
        // applied.
        var focuses = PaneViewModel.SelectedFocusIds
            .Select(id => PaneViewModel.Workspace.FindFocus(id))
            .OfType<Focus>()
            .ToList();
        var operations = new List<Command>();
        // When both kinds are selected, the timestamp merge runs first.
        if (PaneViewModel.SelectedTimestampArea is { } timestampArea
            && PaneViewModel.SelectedTimestampIds.Count > 0)
        {
            var selectedTimestamps = PaneViewModel.Workspace.TimestampTrack(timestampArea).Items
                .Where(timestamp => PaneViewModel.SelectedTimestampIds.Contains(timestamp.Id))
                .ToList();
            // A timestamp merge is only added when more than one selected timestamp is found on
            // the selected area's track.
            if (selectedTimestamps.Count > 1)
            {
                operations.Add(new TimestampMergeCommand(PaneViewModel.Workspace, timestampArea, selectedTimestamps));
            }
        }

        Focus? focusEntranceAnchor = null;
        // A selection mixing background and story focuses matches neither branch below, so no
        // focus merge is added.
        if (focuses.Count >= 2)
        {
            if (focuses.Count >= 2 && focuses.All(focus => PaneViewModel.Workspace.IsBackgroundFocus(focus.Id)))
            {
                var command = new MergeBackgroundFocusesCommand(PaneViewModel.Workspace, focuses);
                if (command.CanExecute().Success)
                {
                    operations.Add(command);
                    // The earliest-starting focus becomes the anchor for the move entrances, e.g.
                    // focuses starting at 12 and 5 anchor on the one at 5.
                    focusEntranceAnchor = focuses.OrderBy(focus => focus.Start).First();
                }
            }
            else if (focuses.Count >= 2 && focuses.All(focus => !PaneViewModel.Workspace.IsBackgroundFocus(focus.Id)))
            {
                var command = new MergeFocusesCommand(PaneViewModel.Workspace, focuses);
                if (command.CanExecute().Success)
                {
                    operations.Add(command);
                    focusEntranceAnchor = focuses.OrderBy(focus => focus.Start).First();
                }
            }
        }

        // Neither a timestamp merge nor a valid focus merge was found, so nothing runs.
        if (operations.Count == 0)
        {
            return;
        }

        var focusMoveEntrances = focusEntranceAnchor == null ? null : FocusMoveEntrances(focusEntranceAnchor);
        // A single operation runs as is; two are wrapped in one BatchCommand, timestamp merge
        // first, and executed with timestamp reflow.
        var command2 = operations.Count == 1 ? operations[0] : new BatchCommand(operations);
        ExecuteWithTimestampReflow(command2, focusMoveEntrances);
    }

    private void MergeBackgroundFocuses(IReadOnlyList<Focus> focuses)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // Unlike MergeSelectedFocuses, the caller's list is used as given and the command is not
        // validated here.
        var command = new MergeBackgroundFocusesCommand(PaneViewModel.Workspace, focuses);
        Execute(command);
    }

    /// <summary>
    /// Connects <paramref name="source"/> into <paramref name="target"/> at <paramref name="mergeIndex"/> and clears
    /// the placement tool when the command succeeds.
    /// </summary>
    private void ConnectFocuses(Focus source, Focus target, int mergeIndex)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // The placement tool stays active when Execute returns false, so the user can retry the
        // connection.
        if (Execute(new Commands.AppDomain.Workspace.Focuses.ConnectFocusCommand(PaneViewModel.Workspace, source, target, mergeIndex)))
        {
            PaneViewModel.ClearPlacementTool();
        }
    }

    /// <summary>
    /// Moves the endpoint of <paramref name="connect"/> into <paramref name="target"/> at
    /// <paramref name="mergeIndex"/> and clears the placement tool when the command succeeds.
    /// </summary>
    private void MoveFocusConnection(FocusConnect connect, Focus target, int mergeIndex)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        if (Execute(new Commands.AppDomain.Workspace.Focuses.MoveFocusConnectEndpointCommand(PaneViewModel.Workspace, connect, target, mergeIndex)))
        {
            PaneViewModel.ClearPlacementTool();
        }
    }

    private void ReorderFocusConnection(FocusId sourceFocusId, FocusConnectId connectionId, int dropIndex)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // The command receives the workspace's FindFocus method instead of a resolved focus; the
        // source focus gets a Signal entrance to mark the change.
        Execute(new Elvoro.Commands.AppDomain.Workspace.Focuses.ReorderFocusConnectCommand(
            PaneViewModel.Workspace.FindFocus,
            sourceFocusId,
            connectionId,
            dropIndex), new Dictionary<System.Guid, Entrance>
        {
            [sourceFocusId.Value] = Entrance.Signal()
        });
    }

    /// <summary>
    /// Moves the source endpoint of <paramref name="connect"/> to <paramref name="endIndex"/> and clears the
    /// placement tool when the command succeeds.
    /// </summary>
    private void MoveFocusConnectionSource(FocusConnect connect, int endIndex)
    {
        if (PaneViewModel == null)
        {
            return;
        }

        if (Execute(new Commands.AppDomain.Workspace.Focuses.MoveFocusConnectSourceEndpointCommand(PaneViewModel.Workspace, connect, endIndex)))
        {
            PaneViewModel.ClearPlacementTool();
        }
    }

    /// <summary>
    /// Returns true when a selected endpoint was handled, even if its owning focus is missing, and
    /// false when no applicable handle is selected.
    /// </summary>
    private bool NudgeSelectedConnectionEndpoint(int delta)
    {
        if (PaneViewModel == null)
        {
            return false;
        }

        var selectedConnectHandle = _workspaceLayer.SelectedConnectionHandle();
        var selectedSourceResize = _workspaceLayer.SelectedFocusSourceResize();

        // A selected source resize wins unless a target-side connection handle is selected.
        if (selectedSourceResize is (var source, var sourceConnect) && (selectedConnectHandle == null || selectedConnectHandle.Value.Item2))
        {
            // The new source end is the focus's end plus delta; start 10, length 6 and delta -1
            // give 15.
            MoveFocusConnectionSource(sourceConnect, source.Start + source.Length + delta);
            return true;
        }

        // No handle, or a source-side handle without a source resize, leaves nothing to nudge.
        if (selectedConnectHandle is not (var connect, var isSource) || isSource)
        {
            return false;
        }

        // The endpoint moves within the focus named by ToId, shifting its current merge index by
        // delta.
        var owningSource = PaneViewModel.Workspace.FindFocus(connect.ToId);
        if (owningSource != null)
        {
            Execute(new Commands.AppDomain.Workspace.Focuses.MoveFocusConnectEndpointCommand(
                PaneViewModel.Workspace, connect, owningSource,
                connect.MergeIndexIn(owningSource) + delta));
        }

        return true;
    }

    private void CompactAllWorkspaceAreas()
    {
        if (PaneViewModel == null)
        {
            return;
        }

        // Every workspace area is compacted as one undo step; an area with nothing to compact is
        // skipped, and the notice shows only when no area had anything to compact.
        var entrances = PaneViewModel.Workspace
        .GetAllFocusesIncludingBackground()
        .ToDictionary(
            focus => focus.Id.Value,
            _ => Entrance.Signal());
        // The story and background areas are compacted in one BatchCommand; a false result from
        // Execute shows the notice.
        if (!Execute(new BatchCommand([
                new CompactFocusLanesCommand(PaneViewModel.Workspace, WorkspaceTimestampArea.Story),
                new CompactFocusLanesCommand(PaneViewModel.Workspace, WorkspaceTimestampArea.Background)
            ]), entrances))
            PaneViewModel.ShowCommandFeedback("Nothing to compact.");
    }
}
