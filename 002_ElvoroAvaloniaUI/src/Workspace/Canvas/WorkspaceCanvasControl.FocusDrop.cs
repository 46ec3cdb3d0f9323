/*
 * Turns focus drags on the workspace canvas and the compact-lanes action into workspace commands,
 * each run through Execute with a map of entrance animations keyed by item id value. Before
 * acting, a drop is checked by building the same move command and calling CanExecute.
 * Background-lane sources use MoveBackgroundFocusCommand, while story-lane sources use
 * MoveFocusCommand or MoveFocusToNewLaneCommand. When a move empties its source lane, a
 * RemoveLaneCommand is batched with the move. Group drags of selected background focuses sort the
 * group by Start and move it as one command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Commands.AppDomain.Workspace.Lanes;
using Elvoro.Commands.AppDomain.Workspace.Lanes.DirectLane;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>Executes CompactFocusLanes with the compact area inferred from selection type.</summary>
    private void CompactFocusLanes(WorkspaceTimestampArea? requestedArea = null)
    {
        if (PaneViewModel == null) return;

        // An explicitly requested area wins; the selection is consulted only when the caller
        // passes null.
        var area = requestedArea ?? ResolveCompactAreaFromSelection();
        // Every focus, background ones included, gets a Signal entrance keyed by its id value;
        // ToDictionary throws if two focuses share an id.
        var entrances = PaneViewModel.Workspace
        .GetAllFocusesIncludingBackground()
        .ToDictionary(
            focus => focus.Id.Value,
            _ => Entrance.Signal());
        // A false result from Execute is reported to the user as nothing to compact rather than
        // passing silently.
        if (!Execute(new CompactFocusLanesCommand(PaneViewModel.Workspace, area), entrances))
            PaneViewModel.ShowCommandFeedback("Nothing to compact.");
    }

    /// <summary>Resolves the default compact area from the selected focus type.</summary>
    private WorkspaceTimestampArea ResolveCompactAreaFromSelection()
    {
        // With no pane or an empty selection, compaction targets the story area.
        if (PaneViewModel == null || PaneViewModel.SelectedFocusIds.Count == 0)
            return WorkspaceTimestampArea.Story;

        // Mixed selections fall back to Story: selecting two background focuses and one story
        // focus gives Story, and only an all-background selection gives Background.
        var allBackground = PaneViewModel.SelectedFocusIds.All(PaneViewModel.Workspace.IsBackgroundFocus);
        return allBackground ? WorkspaceTimestampArea.Background : WorkspaceTimestampArea.Story;
    }

    private void OnFocusDragCompleted(Focus focus, Lane fromLane, Lane targetLane, int newStart, Rect originRect)
    {
        if (PaneViewModel == null) return;
        // Same position: a reorder would run lane regeneration and the visual
        // reconfigure animation for nothing.
        if (fromLane.Id.Equals(targetLane.Id) && newStart == focus.Start) return;
        // The same CanExecute check used for drop validation runs again here; a rejected drop ends
        // the gesture without running any command.
        if (!CanDropFocus(focus, targetLane, newStart).IsValid) return;
        // The branch is chosen by the source lane, so a background focus always goes through
        // MoveBackgroundFocusCommand, whether or not its lane changes.
        if (PaneViewModel.Workspace.BackgroundLanes.Contains(fromLane.Id.Value))
        {
            Execute(new MoveBackgroundFocusCommand(PaneViewModel.Workspace, fromLane, targetLane, focus, newStart), FocusMoveEntrances(focus));
        }
        else
        {
            // A same-lane drop uses the overload without a target lane, which moves the focus to a
            // new start inside its own lane.
            var vacates = !fromLane.Id.Equals(targetLane.Id);
            var moveCommand = vacates
                ? new MoveFocusCommand(PaneViewModel.Workspace, fromLane, targetLane, [focus], newStart)
                : new MoveFocusCommand(PaneViewModel.Workspace, fromLane, [focus], newStart);
            Command command = moveCommand;
            // Fenced-band decision: when the move vacates the source lane, it is
            // removed as a parameterized sub-command of the move's own batch, so
            // the lane's ghost and layout reservation arrive with the move — one
            // reconfigure, one undo step.
            if (vacates && VacatesLane(fromLane, focus))
            {
                command = new BatchCommand([
                        moveCommand,
                        new RemoveLaneCommand(PaneViewModel.Workspace, [fromLane])
                    ]);
            }
            // Clipped joins are read from moveCommand, not from the batch wrapper, and only after
            // a successful Execute.
            if (Execute(command, FocusMoveEntrances(focus)))
            {
                ReportClippedMergeJoins(moveCommand, PaneViewModel.StatusNotifications);
            }
        }
    }

    private static void ReportClippedMergeJoins(MoveFocusCommand moveCommand, IStatusNotificationService? notifications)
    {
        // The count picks the message: 0 shows nothing, 1 gives the singular text, and 3 gives "3
        // connector joins moved…".
        var count = moveCommand.ClippedMergeConnectionIds.Count;
        if (count == 0) return;
        // A null notification service means the message is skipped.
        notifications?.Notify(
            count == 1
                ? "A connector's join moved to stay inside the shortened focus."
                : $"{count} connector joins moved to stay inside the shortened focus.");
    }

    /// <summary>When dragging a selected background focus, returns all selected focuses in that same lane. Otherwise returns just the dragged focus.</summary>
    private IReadOnlyList<Focus> ResolveBackgroundFocusDragGroup(Focus pressedFocus)
    {
        // Every fallback path returns a one-item list holding only the pressed focus, so callers
        // can treat both outcomes alike.
        if (PaneViewModel == null) return [pressedFocus];
        var sourceLane = FindFocusLane(pressedFocus);
        if (sourceLane == null || !PaneViewModel.Workspace.BackgroundLanes.Contains(sourceLane.Id.Value))
            return [pressedFocus];
        // Selected ids that no longer resolve to a focus are dropped by OfType, so stale ids never
        // count toward the group.
        var selected = PaneViewModel.SelectedFocusIds
            .Select(PaneViewModel.Workspace.FindFocus)
            .OfType<Focus>()
            .ToList();
        // A group needs the pressed focus to be part of the selection and at least two resolved
        // focuses.
        if (!selected.Any(f => f.Id.Equals(pressedFocus.Id)) || selected.Count < 2)
            return [pressedFocus];
        // The group is used only when every selected focus is in the same lane
        if (!selected.All(f => sourceLane.Id.Equals(FindFocusLane(f)?.Id)))
            return [pressedFocus];
        // The list keeps selection order; the drag handlers sort it by Start themselves.
        return selected;
    }

    private void OnBackgroundFocusGroupDragCompleted(IReadOnlyList<Focus> focuses, Focus draggedFocus, Lane fromLane, Lane targetLane, int newStart, Rect originRect)
    {
        if (PaneViewModel == null || focuses.Count < 2) return;
        // The offset comes from the dragged focus alone. If it starts at 10 and is dropped at 14,
        // the offset is 4. A zero offset ends the handler without running a command.
        var offset = newStart - draggedFocus.Start;
        if (offset == 0) return;
        // Sorting by Start puts the earliest focus first, and its start anchors the command.
        var ordered = focuses.OrderBy(focus => focus.Start).ToList();
        var entrances = new Dictionary<Guid, Entrance>();
        // Entrances of all moved focuses are merged; an id produced by more than one focus keeps
        // the entry written last.
        foreach (var movedFocus in ordered)
        {
            foreach (var (id, entrance) in FocusMoveEntrances(movedFocus))
                entrances[id] = entrance;
        }
        // The earliest focus's start plus the offset is passed, e.g. earliest start 6 with offset
        // 4 gives 10.
        Execute(new MoveBackgroundFocusCommand(PaneViewModel.Workspace, fromLane, targetLane, ordered, ordered[0].Start + offset), entrances);
    }

    /// <summary>Handles a selected background-focus group drag onto a new lane slot.</summary>
    private void OnBackgroundFocusGroupDragCompletedToNewLane(IReadOnlyList<Focus> focuses, Focus draggedFocus, Lane fromLane, int laneInsertIndex, int newStart, Rect originRect)
    {
        if (PaneViewModel == null || focuses.Count < 2) return;
        // Invalid group drops end the gesture without a command.
        if (!CanDropBackgroundFocusGroupToNewLane(focuses, fromLane, laneInsertIndex, newStart).IsValid) return;
        var ordered = focuses.OrderBy(focus => focus.Start).ToList();
        var entrances = new Dictionary<Guid, Entrance>();
        foreach (var movedFocus in ordered)
        {
            foreach (var (id, entrance) in FocusMoveEntrances(movedFocus))
                entrances[id] = entrance;
        }
        // Unlike the same-lane group drop, newStart is passed as is rather than converted through
        // an offset.
        Command command = new MoveBackgroundFocusCommand(PaneViewModel.Workspace, fromLane, ordered, laneInsertIndex, newStart);
        // The source lane is removed only when every focus in it belongs to the moved group. A
        // lane with three focuses, two of them moved, is kept.
        if (fromLane.Focuses.Items.All(sourceFocus => ordered.Any(focus => focus.Id.Equals(sourceFocus.Id))))
        {
            command = new BatchCommand([
                    command,
                    new RemoveLaneCommand(PaneViewModel.Workspace, [fromLane])
                ]);
        }
        Execute(command, entrances);
    }

    private SceneDropValidation CanDropBackgroundFocusGroupToNewLane(IReadOnlyList<Focus> focuses, Lane sourceLane, int laneInsertIndex, int newStart)
    {
        if (PaneViewModel == null || focuses.Count < 2)
            return SceneDropValidation.Invalid("selected background focuses must stay in their lane");
        // The lane is looked up from the first focus only; it must match the given source lane and
        // be a background lane.
        var fromLane = FindFocusLane(focuses[0]);
        if (fromLane == null || !fromLane.Id.Equals(sourceLane.Id) || !PaneViewModel.Workspace.BackgroundLanes.Contains(sourceLane.Id.Value))
            return SceneDropValidation.Invalid("selected background focuses must stay in their lane");
        // The command is built only to call CanExecute and is never executed.
        var canvasCommand = new MoveBackgroundFocusCommand(PaneViewModel.Workspace, sourceLane, focuses.OrderBy(focus => focus.Start).ToList(), laneInsertIndex, newStart);
        var canvasResult = canvasCommand.CanExecute();
        // When the command gives no error message, a generic text is used instead.
        return canvasResult.Success
            ? SceneDropValidation.Valid("command can execute")
            : SceneDropValidation.Invalid(canvasResult.Error?.Message ?? "selected background focuses cannot move to a new lane");
    }

    private SceneDropValidation CanDropBackgroundFocusGroup(IReadOnlyList<Focus> focuses, Lane targetLane, int newStart)
    {
        if (PaneViewModel == null || focuses.Count < 2)
            return SceneDropValidation.Invalid("selected background focuses can only move between background lanes");
        // Both the lane of the first focus and the target lane must be background lanes.
        var fromLane = FindFocusLane(focuses[0]);
        if (fromLane == null
            || !PaneViewModel.Workspace.BackgroundLanes.Contains(fromLane.Id.Value)
            || !PaneViewModel.Workspace.BackgroundLanes.Contains(targetLane.Id.Value))
        {
            return SceneDropValidation.Invalid("selected background focuses can only move between background lanes");
        }
        var canvasCommand = new MoveBackgroundFocusCommand(PaneViewModel.Workspace, fromLane, targetLane, focuses.OrderBy(focus => focus.Start).ToList(), newStart);
        var canvasResult = canvasCommand.CanExecute();
        return canvasResult.Success
            ? SceneDropValidation.Valid("command can execute")
            : SceneDropValidation.Invalid(canvasResult.Error?.Message ?? "selected background focuses cannot move there");
    }

    /// <summary>
    /// The command chosen here mirrors OnFocusDragCompleted's choice, so validation tests the
    /// command that the drop would run.
    /// </summary>
    private SceneDropValidation CanDropFocus(Focus focus, Lane targetLane, int newStart)
    {
        if (PaneViewModel == null) return SceneDropValidation.Invalid("no workspace view model");
        var sourceLane = FindFocusLane(focus);
        if (sourceLane == null)
            return SceneDropValidation.Invalid("source lane not found");
        // Allow the drop when the lane changes OR the start changes (including same-lane reorder)
        if (sourceLane.Id.Equals(targetLane.Id) && newStart == focus.Start)
            return SceneDropValidation.Invalid("same lane and same start");
        Command canvasCommand;
        if (PaneViewModel.Workspace.BackgroundLanes.Contains(sourceLane.Id.Value))
            canvasCommand = new MoveBackgroundFocusCommand(PaneViewModel.Workspace, sourceLane, targetLane, focus, newStart);
        else if (sourceLane.Id.Equals(targetLane.Id))
            canvasCommand = new MoveFocusCommand(PaneViewModel.Workspace, sourceLane, [focus], newStart);
        else
            canvasCommand = new MoveFocusCommand(PaneViewModel.Workspace, sourceLane, targetLane, [focus], newStart);
        var canvasResult = canvasCommand.CanExecute();
        // The reason reads "command rejected drop" when there is no error, "Type: command has no
        // work" when the message is blank, and "Type: message" otherwise.
        if (!canvasResult.Success)
            return SceneDropValidation.Invalid(canvasResult.Error == null
                ? "command rejected drop"
                : string.IsNullOrWhiteSpace(canvasResult.Error.Message)
                    ? $"{canvasResult.Error.Type}: command has no work"
                    : $"{canvasResult.Error.Type}: {canvasResult.Error.Message}");
        return SceneDropValidation.Valid("command can execute");
    }

    /// <summary>Handles drop of a focus onto an empty region below lanes.</summary>
    private void OnFocusDragCompletedToNewLane(Focus focus, Lane fromLane, int laneInsertIndex, int newStart, Rect originRect)
    {
        if (PaneViewModel == null) return;
        // The drop runs only when new-lane validation passes.
        if (!CanDropFocusToNewLane(focus, laneInsertIndex, newStart).IsValid) return;
        // A background source inserts at laneInsertIndex through MoveBackgroundFocusCommand, and
        // no lane-removal batch is built on this path.
        if (PaneViewModel.Workspace.BackgroundLanes.Contains(fromLane.Id.Value))
        {
            Execute(new MoveBackgroundFocusCommand(PaneViewModel.Workspace, fromLane, focus, laneInsertIndex, newStart), FocusMoveEntrances(focus));
            return;
        }
        var moveCommand = new MoveFocusToNewLaneCommand(PaneViewModel.Workspace, fromLane, [focus], laneInsertIndex, newStart);
        Command command = moveCommand;
        // Fenced-band decision: removed vacated lanes travel inside the move's
        // batch (see OnFocusDragCompleted).
        if (VacatesLane(fromLane, focus))
        {
            command = new BatchCommand([
                    moveCommand,
                    new RemoveLaneCommand(PaneViewModel.Workspace, [fromLane])
                ]);
        }
        Execute(command, FocusMoveEntrances(focus));
    }

    /// <summary>Drop-in entrances for the focus just moved, its scenes and its outgoing connections.</summary>
    private static IReadOnlyDictionary<Guid, Entrance> FocusMoveEntrances(Focus focus)
    {
        // Keys are raw id values, so focus, scene and connection entries share one dictionary.
        var entrances = new Dictionary<Guid, Entrance>();
        // dropDistance 0: the moved items drop in without any travel distance.
        entrances[focus.Id.Value] = Entrance.DropIn(0d);
        // Each scene of the focus drops in with it so the contents appear together with their
        // focus.
        foreach (var scene in focus.Scenes.Items)
        {
            entrances[scene.Id.Value] = Entrance.DropIn(0d);
        }
        // Only outgoing connections are included; incoming connections get no entrance here.
        foreach (var connect in focus.Outgoing.Items)
        {
            entrances[connect.Id.Value] = Entrance.DropIn(0d);
        }
        return entrances;
    }
}
