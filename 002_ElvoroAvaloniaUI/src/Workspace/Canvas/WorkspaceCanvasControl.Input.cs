/*
 * Turns pointer presses, pan and hover events, item clicks and key presses on the workspace canvas
 * into selection changes, placement commits, connection drags and keyboard-cursor moves. A left
 * press is routed through a fixed order of checks: armed placement tool, connection handle, output
 * port, double-click editor, connection line, and only then the layer's general press handling.
 * Click callbacks raised by the layer update the pane view model's scene, focus and timestamp
 * selections according to the modifier keys. Key presses are mapped to shortcuts unless a text
 * input has focus. Arrow keys move a keyboard cursor over lanes in 16-unit slots, and the cursor
 * only lands on a scene or on a fully visible empty slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Input;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace;
using Elvoro.Commands.AppDomain.Workspace.Focuses;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore;
using Elvoro.VisualCore.Geometry;
using BasesGridIdentity = Elvoro.Core.Support.BaseClasses.GridIdentity;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer> {
    /// <summary>
    /// Without a pane view model the item is returned enabled but with no click handler. Otherwise
    /// CanExecute is checked when the menu is built, and a refused disconnect yields a disabled
    /// item whose tooltip is the error message or a fixed fallback.
    /// </summary>
    private MenuItem BuildDisconnectItem(FocusConnect connect) {
        MenuItem item = new() { Header = "Disconnect" };
        if (PaneViewModel is null) {
            return item;
        }

        CommandResult canExecute = new DisconnectFocusCommand(PaneViewModel.Workspace, connect).CanExecute();
        if (!canExecute.Success) {
            item.IsEnabled = false;
            ToolTip.SetTip(item, canExecute.Error?.Message ?? "This connection cannot be removed.");
            return item;
        }

        // A fresh command is built when the item is clicked, so PaneViewModel.Workspace is read at
        // click time rather than when the menu was built.
        item.Click += (_, _) => Execute(new DisconnectFocusCommand(PaneViewModel.Workspace, connect));

        return item;
    }

    /// <summary>
    /// Commits the armed tool at a world point. Both the view model and the layer have their tool
    /// reset only on success, which keeps the two in step. On failure the tool stays armed so the
    /// next press can try again.
    /// </summary>
    private bool TryCommitPlacement(double worldX, double worldY) {
        if (PaneViewModel is null) {
            return false;
        }

        // None, ConnectFocus and any other value reach the default arm and place nothing.
        bool placed = PaneViewModel.PlacementTool switch {
            WorkspacePlacementTool.Scene => PlaceSceneAt(worldX, worldY),
            WorkspacePlacementTool.CharacterFocus => PlaceFocusBranchAt(worldX, worldY, FocusType.Character),
            WorkspacePlacementTool.ChoiceFocus => PlaceFocusBranchAt(worldX, worldY, FocusType.Choice),
            WorkspacePlacementTool.BackgroundFocus => PlaceBackgroundFocusAt(worldX, worldY),
            _ => false
        };

        if (!placed) {
            return false;
        }

        PaneViewModel.ClearPlacementTool();
        _workspaceLayer.PlacementTool = WorkspacePlacementTool.None;
        return true;
    }

    /// <summary>
    /// UsesExistingSplit adds a branch to a split the source already has. Otherwise a new focus is
    /// spawned at the resolved SpawnIndex. Both calls use the target's AnchorRect.
    /// </summary>
    private bool PlaceFocusBranchAt(double worldX, double worldY, FocusType focusType) {
        FocusBranchPlacementTarget? target = _workspaceLayer.ResolveFocusBranchPlacementTarget(worldX, worldY, focusType);
        if (target is null || !target.IsValid) {
            return false;
        }

        return target.UsesExistingSplit
            ? AddFocusBranch(target.Source, focusType, target.AnchorRect)
            : SpawnFocus(target.Source, target.SpawnIndex, focusType, target.AnchorRect);
    }

    private bool PlaceBackgroundFocusAt(double worldX, double worldY) {
        BackgroundFocusPlacementTarget? target = _workspaceLayer.ResolveBackgroundFocusPlacementTarget(worldX, worldY);
        // The short-circuit means AddBackgroundFocusAt runs only for a resolved, valid target.
        return target is not null && target.IsValid && AddBackgroundFocusAt(target);
    }

    /// <summary>
    /// Middle-button panning is off for this canvas. Left drag on empty space pans instead, through
    /// ShouldPanFromEmpty.
    /// </summary>
    protected override bool AllowMiddlePan => false;

    protected override bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY) =>
        DispatchLeftPressCore(worldX, worldY, e.ClickCount, e.KeyModifiers);

    /// <summary>
    /// The order of checks decides which feature owns a press, and the returned flag goes back to
    /// the base DispatchLeftPress. An armed placement tool returns false even after a successful
    /// commit.
    /// </summary>
    private bool DispatchLeftPressCore(
        double worldX,
        double worldY,
        int clickCount,
        KeyModifiers keyModifiers) {
        // With the connect tool armed, every press goes to the layer's connection logic, which
        // decides whether it is handled.
        if (PaneViewModel?.PlacementTool == WorkspacePlacementTool.ConnectFocus) {
            CloseHoverPopups();
            return _workspaceLayer.HandleConnectionPress(worldX, worldY);
        }

        // A null PaneViewModel also enters this branch, because null differs from None.
        // TryCommitPlacement then returns false.
        if (PaneViewModel?.PlacementTool != WorkspacePlacementTool.None) {
            CloseHoverPopups();
            TryCommitPlacement(worldX, worldY);
            return false;
        }

        // Hitting a connection handle arms ConnectFocus in both the view model and the layer
        // before the drag starts. A Source handle drags the source end, and any other kind drags
        // the puck.
        if (_workspaceLayer.HitConnectionHandle(worldX, worldY) is { } handleHit) {
            CloseHoverPopups();
            PaneViewModel?.ArmPlacementTool(WorkspacePlacementTool.ConnectFocus);
            _workspaceLayer.PlacementTool = WorkspacePlacementTool.ConnectFocus;
            if (handleHit.Kind == WorkspaceLayer.ConnectionHandleKind.Source) {
                _workspaceLayer.BeginConnectionSourceDrag(handleHit.Connection, worldX, worldY);
            } else {
                _workspaceLayer.BeginConnectionPuckDrag(handleHit.Connection, worldX, worldY);
            }
            return true;
        }

        // A press on an output port arms only the view model's tool, then hands the press to
        // HandleConnectionPress as if the connect tool were already active.
        if (PaneViewModel?.CanConnectFocus == true && _workspaceLayer.HitOutputConnectionPort(worldX, worldY) is not null) {
            CloseHoverPopups();
            PaneViewModel.ArmPlacementTool(WorkspacePlacementTool.ConnectFocus);
            return _workspaceLayer.HandleConnectionPress(worldX, worldY);
        }

        // Hover popups are closed on every double-click, even when no editor opens. An opened
        // editor ends the press with false.
        if (clickCount == 2) {
            CloseHoverPopups();
        }

        if (clickCount == 2 && TryOpenDoubleTapEditor(worldX, worldY)) {
            return false;
        }

        // A press on a connection line selects that connection, and the reason-card check then
        // decides whether the press is captured.
        FocusConnect? connect = _workspaceLayer.ConnectAt(worldX, worldY);
        if (connect is not null) {
            _workspaceLayer.SelectConnection(connect.Id);
            return _workspaceLayer.TryHandleReasonCardPress(worldX, worldY, keyModifiers);
        }

        // Any earlier connection selection is dropped before the layer handles scenes, foci and
        // empty space.
        _workspaceLayer.SelectConnection(null);
        return _workspaceLayer.HandleLeftPress(worldX, worldY, clickCount, keyModifiers);
    }

    /// <summary>Clears scene/focus selection and connection highlights (empty-canvas click or plain left pan).</summary>
    private void ClearWorkspaceSelection() {
        _workspaceLayer.SelectConnection(null);
        if (PaneViewModel is null) {
            return;
        }
        CancelRegionSelection();
        PaneViewModel.ClearSceneSelection();
        PaneViewModel.ClearFocusSelection();
        PaneViewModel.ClearTimestampSelection();
    }

    /// <summary>Plain left drag pans from empty canvas; placement, handles, reason cards, and connection lines capture on press.</summary>
    protected override bool ShouldPanFromEmpty(PointerPressedEventArgs e, double worldX, double worldY) {
        // Panning needs no armed tool, empty space under the pointer and no Shift key. A null view
        // model compares unequal to None, so it never pans.
        return PaneViewModel?.PlacementTool == WorkspacePlacementTool.None
            && _workspaceLayer.IsEmptyAt(worldX, worldY)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
    }

    /// <summary>
    /// Starting a pan capture clears every selection and cancels the pending hover deadline, so
    /// hover does not fire mid-drag.
    /// </summary>
    protected override void OnPanCaptureBegin() {
        ClearWorkspaceSelection();
        _workspaceLayer.CancelHoverQuietDeadlineForPan();
    }

    /// <summary>
    /// Navigation-only pans cancel the hover deadline but keep the current selection.
    /// </summary>
    protected override void OnPanNavigationBegin() {
        _workspaceLayer.CancelHoverQuietDeadlineForPan();
    }

    protected override void OnPanCaptureEnd(Avalonia.Point worldPoint) {
        // Hover is re-evaluated at the release point, because the item under the pointer may
        // differ after the pan.
        _workspaceLayer.HandleHover(worldPoint.X, worldPoint.Y);
    }

    protected override void OnWheelZoom() {
        _workspaceLayer.ArmCameraMotionHoverSettle();
    }

    /// <summary>
    /// A click released on empty canvas clears the keyboard cursor, all selections and the hover
    /// state.
    /// </summary>
    protected override void OnEmptyClickRelease() {
        ClearKeyboardCursor();
        ClearWorkspaceSelection();
        _workspaceLayer.ClearHoverForBackgroundClick();
    }

    protected override void OnHoverExit() {
        _workspaceLayer.HandleHoverEnd();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        // While a text input has focus the method returns before the base handler, so typing
        // neither triggers shortcuts nor reaches base key handling.
        if (topLevel is not null && FocusDismissal.IsTextInputFocused(topLevel)) {
            return;
        }

        // Shortcuts take priority over base handling, and a handled shortcut stops base.OnKeyDown
        // from running.
        if (!e.Handled && TryHandleWorkspaceShortcut(e)) {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    /// <summary>
    /// The hovered item is cached, mirrored to the view model as a HoverTarget (a null item
    /// included) and used to refresh the hover info.
    /// </summary>
    private void OnHoveredItemChanged(BasesGridIdentity? item) {
        _currentHovered = item;
        if (PaneViewModel is not null) {
            PaneViewModel.HoveredTarget = HoverTarget.From(item);
        }

        UpdateHoverInfoForItem(item);
    }

    private void OnPointerWorldMoved(double worldX, double worldY) {
        if (PaneViewModel is not null) {
            PaneViewModel.CursorWorld = new Avalonia.Point(worldX, worldY);
        }
    }

    private void OnFocusConnectionFeedbackRequested(string message) {
        PaneViewModel?.ShowCommandFeedback(message);
    }

    private void OnFocusConnectionCanceled() {
        PaneViewModel?.ClearPlacementTool();
    }

    private void OnSceneClicked(WorkspaceScene scene, KeyModifiers keyModifiers) {
        if (PaneViewModel is null) {
            return;
        }

        // A scene click moves the keyboard cursor onto the scene and drops focus and timestamp
        // selections. The primary modifier is tested first, so primary plus Shift toggles instead
        // of range-selecting.
        SetKeyboardCursor(scene);
        CancelRegionSelection();
        PaneViewModel.ClearFocusSelection();
        PaneViewModel.ClearTimestampSelection();
        if (PlatformModifiers.IsPrimary(keyModifiers)) {
            PaneViewModel.ToggleSceneSelection(scene);
        } else if (keyModifiers.HasFlag(KeyModifiers.Shift)) {
            PaneViewModel.SelectSceneRange(scene);
        } else {
            PaneViewModel.SelectOnlyScene(scene);
        }
    }

    private void OnFocusClicked(Elvoro.AppDomain.Workspace.Managers.Focus focus, KeyModifiers keyModifiers) {
        if (PaneViewModel is null) {
            return;
        }

        ClearKeyboardCursor();
        CancelRegionSelection();
        // For foci, both primary and Shift toggle, and there is no range selection. Toggling keeps
        // scene and timestamp selections, while a plain click replaces everything.
        if (PlatformModifiers.IsPrimary(keyModifiers) || keyModifiers.HasFlag(KeyModifiers.Shift)) {
            PaneViewModel.ToggleFocusSelection(focus);
        } else {
            PaneViewModel.ClearSceneSelection();
            PaneViewModel.ClearTimestampSelection();
            PaneViewModel.SelectOnlyFocus(focus);
        }
    }

    private void OnTimestampClicked(Timestamp timestamp, WorkspaceTimestampArea area, KeyModifiers keyModifiers) {
        if (PaneViewModel is null) {
            return;
        }

        ClearKeyboardCursor();
        CancelRegionSelection();
        // A primary-click toggle keeps scene and focus selections. Shift and plain clicks clear
        // them and then range-select or single-select within the area.
        if (PlatformModifiers.IsPrimary(keyModifiers)) {
            PaneViewModel.ToggleTimestampSelection(timestamp, area);
        } else {
            PaneViewModel.ClearSceneSelection();
            PaneViewModel.ClearFocusSelection();
            if (keyModifiers.HasFlag(KeyModifiers.Shift)) {
                PaneViewModel.SelectTimestampRange(timestamp, area);
            } else {
                PaneViewModel.SelectOnlyTimestamp(timestamp, area);
            }
        }
    }

    private void OnTimestampRangeSelected(WorkspaceTimestampArea area, IReadOnlyList<TimestampId> timestampIds) {
        if (PaneViewModel is null) {
            return;
        }

        ClearKeyboardCursor();
        CancelRegionSelection();
        PaneViewModel.ClearSceneSelection();
        PaneViewModel.ClearFocusSelection();
        // A drag-selected range replaces the timestamp selection for that area after the other
        // selection kinds are cleared.
        PaneViewModel.ReplaceTimestampSelection(area, timestampIds);
    }

    private void OnSceneEditRequested(WorkspaceScene scene) {
        PaneViewModel?.RequestEditScene(scene);
    }

    private bool TryHandleWorkspaceShortcut(KeyEventArgs e) {
        // Delete, Backspace, Insert, F2, F7 and Escape match whatever modifiers are held. C, X and
        // V use IsPrimaryOnly, whereas N and the bracket keys use IsPrimary. Arrows act only with
        // no modifiers, and the brackets resize by plus or minus 4. The result becomes e.Handled.
        return e.Key switch {
            Key.F7 => ToggleDebugChrome(),
            Key.F2 => TryOpenSceneFieldsEditorForSelection(),
            Key.Escape => HandleEscape(),
            Key.Back or Key.Delete => DeleteSelectedItems(),
            Key.Insert => AddSceneAtCursor(),
            Key.N when PlatformModifiers.IsPrimary(e.KeyModifiers) => AddSceneAtCursor(),
            Key.C when PlatformModifiers.IsPrimaryOnly(e.KeyModifiers) => CopyKeyboardFocusedScenes(),
            Key.X when PlatformModifiers.IsPrimaryOnly(e.KeyModifiers) => CutSelectedOrFocusedScenes(),
            Key.V when PlatformModifiers.IsPrimaryOnly(e.KeyModifiers) => PasteClipboardAtCursor(),
            Key.OemCloseBrackets when PlatformModifiers.IsPrimary(e.KeyModifiers) => ResizeSelectedScenes(4),
            Key.OemOpenBrackets when PlatformModifiers.IsPrimary(e.KeyModifiers) => ResizeSelectedScenes(-4),
            Key.Left or Key.Up or Key.Right or Key.Down when e.KeyModifiers == KeyModifiers.None => MoveKeyboardCursor(e.Key),
            _ => false
        };
    }

    /// <summary>
    /// Always returns true, so arrow keys are consumed even when the cursor cannot move.
    /// </summary>
    private bool MoveKeyboardCursor(Key key) {
        if (PaneViewModel is null) {
            return true;
        }
        // Lanes shorter than 16 are skipped, because they cannot hold a single slot.
        var orderedLanes = PaneViewModel.Workspace.AllLanes.Where(candidate => candidate.Length >= 16).ToList();
        if (orderedLanes.Count == 0) {
            return true;
        }

        // A missing cursor, a cursor on a removed or skipped lane, or an out-of-range position is
        // re-initialised. That press only places the cursor and does not also move it.
        if (_keyboardCursor is not { } current
            || orderedLanes.All(candidate => candidate.Id != current.LaneId)
            || current.Position < 0
            || current.Position >= orderedLanes.First(candidate => candidate.Id == current.LaneId).Length) {
            if (!TryInitializeKeyboardCursor(orderedLanes)) {
                return true;
            }
            PublishKeyboardCursorVisual();
            RevealKeyboardCursor();
            return true;
        }

        // The validity check above ensures the lane is present, so laneIndex is not -1.
        int laneIndex = orderedLanes.FindIndex(lane => lane.Id == current.LaneId);
        Lane lane = orderedLanes[laneIndex];
        int candidatePosition = current.Position;
        WorkspaceScene? focusedScene = KeyboardFocusedScene();
        Focus? focus = focusedScene is null ? null : PaneViewModel.Workspace.GetSceneFocus(focusedScene);

        switch (key) {
            // With a focused scene, Left targets 16 before the scene's absolute start, which is
            // focus start plus the scene's start. For example, focus 32 plus scene 8 gives 40, so
            // the target is 24. Without a focused scene it steps back 16.
            case Key.Left:
                candidatePosition = focusedScene is not null && focus is not null
                    ? focus.Start + focusedScene.Start - 16
                    : candidatePosition - 16;
                break;
            case Key.Right:
                // Right jumps just past the scene: 32 + 8 + length 24 gives 64.
                candidatePosition = focusedScene is not null && focus is not null
                    ? focus.Start + focusedScene.Start + focusedScene.Length
                    : candidatePosition + 16;
                break;
            case Key.Up:
                // Up and Down stop at the first and last usable lane and keep the current
                // position.
                laneIndex = Math.Max(0, laneIndex - 1);
                lane = orderedLanes[laneIndex];
                break;
            case Key.Down:
                laneIndex = Math.Min(orderedLanes.Count - 1, laneIndex + 1);
                lane = orderedLanes[laneIndex];
                break;
        }

        MoveKeyboardCursorToVisibleTarget(orderedLanes, lane, candidatePosition, key);
        return true;
    }

    private void MoveKeyboardCursorToVisibleTarget(
        IReadOnlyList<Lane> lanes,
        Lane candidateLane,
        int candidatePosition,
        Key direction) {
        // The position is clamped so that a full 16-unit slot fits. On a 64-long lane, -16 becomes
        // 0 and 70 becomes 48.
        int clampedPosition = Math.Clamp(candidatePosition, 0, Math.Max(0, candidateLane.Length - 16));
        // A scene at the clamped position takes precedence over the empty slot and supplies the
        // bounds.
        WorkspaceScene? candidateScene = SceneAt(candidateLane, clampedPosition);
        Rect? candidateBounds = candidateScene is null
            ? _workspaceLayer.KeyboardSlotBounds(candidateLane.Id, clampedPosition)
            : _workspaceLayer.SceneBoundsForKeyboard(candidateScene.Id);
        // When the layer returns no bounds, the cursor stays where it was.
        if (candidateBounds is not Rect candidateRect) {
            return;
        }

        // Scenes always count as visible, but an empty slot must be fully in view before the
        // cursor can land on it.
        bool candidateVisible = candidateScene is not null || IsFullyVisible(candidateRect);
        if (candidateVisible) {
            if (candidateScene is null) {
                SetKeyboardCursor(candidateLane, clampedPosition);
            } else {
                SetKeyboardCursor(candidateScene);
            }
            RevealKeyboardCursor();
            return;
        }

        // Otherwise the cursor jumps to the next scene in the arrow's direction, and stays put if
        // there is none.
        WorkspaceScene? visibleScene = FindNextScene(lanes, candidateLane, clampedPosition, direction);
        if (visibleScene is null) {
            return;
        }

        SetKeyboardCursor(visibleScene);
        RevealKeyboardCursor();
    }

}
