/*
 * Moves a keyboard cursor, a lane id plus a position along that lane, between the workspace's
 * scenes, and mirrors it to the workspace layer for drawing. Callers pick a target scene with
 * FindNextScene and commit it with SetKeyboardCursor, which clamps the position, snaps it to the
 * start of the scene under it and publishes the visual. The layer's cursor bounds are turned into
 * screen space so the camera can pan just enough to show the cursor. Copy and cut resolve their
 * targets from the cursor scene and the view model's selection.
 */
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Ids;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Returns the closest scene in the arrow's direction, or null if there is none. Left and Right
    /// search only candidateLane relative to candidatePosition, while Up and Down search other
    /// lanes relative to the current cursor position.
    /// </summary>
    private WorkspaceScene? FindNextScene(
        IReadOnlyList<Lane> lanes,
        Lane candidateLane,
        int candidatePosition,
        Key direction)
    {
        // Without a cursor there is no current lane or position, so every direction returns null.
        if (_keyboardCursor is not { } current)
        {
            return null;
        }

        // If the cursor's lane is not in lanes the index is -1, so Up finds no lanes and Down
        // considers every lane.
        var currentLaneIndex = lanes.ToList().FindIndex(lane => lane.Id == current.LaneId);
        // Scene positions are absolute, focus.Start plus scene.Start. Right takes the earliest
        // start after the position, and Left takes the latest end at or before it.
        WorkspaceScene? scene = direction switch
        {
            Key.Right => candidateLane.Focuses.Items
                .SelectMany(focus => focus.Scenes.Items.Select(scene => (Scene: scene, Position: focus.Start + scene.Start)))
                .Where(candidate => candidate.Position > candidatePosition)
                .OrderBy(candidate => candidate.Position)
                .Select(candidate => candidate.Scene)
                .FirstOrDefault(),
            Key.Left => candidateLane.Focuses.Items
                .SelectMany(focus => focus.Scenes.Items.Select(scene => (
                    Scene: scene,
                    Position: focus.Start + scene.Start + scene.Length)))
                .Where(candidate => candidate.Position <= candidatePosition)
                .OrderByDescending(candidate => candidate.Position)
                .Select(candidate => candidate.Scene)
                .FirstOrDefault(),
            Key.Up or Key.Down => lanes
                .Select((lane, index) => (Lane: lane, Index: index))
                .Where(candidate => direction == Key.Up
                    ? candidate.Index < currentLaneIndex
                    : candidate.Index > currentLaneIndex)
                .OrderBy(candidate => Math.Abs(candidate.Index - currentLaneIndex))
                .SelectMany(candidate => candidate.Lane.Focuses.Items.SelectMany(focus =>
                    focus.Scenes.Items.Select(scene => (
                        Scene: scene,
                        LaneDistance: Math.Abs(candidate.Index - currentLaneIndex),
                        PositionDistance: DistanceToRange(
                            current.Position,
                            focus.Start + scene.Start,
                            focus.Start + scene.Start + scene.Length)))))
                .OrderBy(candidate => candidate.LaneDistance)
                .ThenBy(candidate => candidate.PositionDistance)
                .Select(candidate => candidate.Scene)
                .FirstOrDefault(),
            _ => null,
        };
        return scene;
    }

    /// <summary>
    /// Distances for Up and Down. A scene after the position scores the gap to its start, and one
    /// containing it scores 0. A scene wholly before it scores the gap plus 16: at position 100,
    /// [120,150) gives 20 and [40,90) gives 26, so the later scene wins.
    /// </summary>
    private static int DistanceToRange(int position, int start, int end)
        => position < start ? start - position : position < end ? 0 : position - end + 16;

    private void SetKeyboardCursor(WorkspaceScene scene)
    {
        if (PaneViewModel is not { } viewModel)
        {
            return;
        }
        // The scene is looked up again by id in the workspace, so the focus and lane come from the
        // workspace's own instance.
        var actualScene = viewModel.Workspace.GetAllScenes().FirstOrDefault(candidate => candidate.Id == scene.Id);
        var focus = actualScene is null ? null : viewModel.Workspace.GetSceneFocus(actualScene);
        var lane = focus is null ? null : viewModel.Workspace.AllLanes.FirstOrDefault(candidate => candidate.Focuses.Contains(focus.Id.Value));
        // If the scene, its focus or the lane holding that focus cannot be found, the cursor is
        // cleared rather than left pointing at a stale place.
        if (actualScene is null || focus is null || lane is null)
        {
            ClearKeyboardCursor();
            return;
        }
        SetKeyboardCursor(lane, focus.Start + actualScene.Start);
    }

    private void SetKeyboardCursor(Lane lane, int position)
    {
        // Positions are clamped to [0, Length - 16], and to 0 for short lanes: with Length 100,
        // position 95 becomes 84.
        var maximumPosition = Math.Max(0, lane.Length - 16);
        _keyboardCursor = new KeyboardCursor(lane.Id, Math.Clamp(position, 0, maximumPosition));
        // When the clamped position falls inside a scene, the cursor snaps to that scene's start.
        if (KeyboardFocusedScene() is { } scene && PaneViewModel?.Workspace.GetSceneFocus(scene) is { } focus)
        {
            _keyboardCursor = new KeyboardCursor(lane.Id, focus.Start + scene.Start);
        }
        PublishKeyboardCursorVisual();
    }

    private void PublishKeyboardCursorVisual()
    {
        if (_keyboardCursor is not { } cursor)
        {
            _workspaceLayer.SetKeyboardCursor(null, null, 0);
            return;
        }

        // The scene id is null when the cursor sits on empty lane space.
        _workspaceLayer.SetKeyboardCursor(KeyboardFocusedScene()?.Id, cursor.LaneId, cursor.Position);
    }

    private bool IsFullyVisible(Rect worldBounds)
    {
        if (Camera is not { ViewportSize: { Width: > 0, Height: > 0 } viewport } camera)
        {
            return false;
        }
        // World to screen is world * Scale + Offset. With Scale 2 and OffsetX 10, a world left of
        // 5 maps to 20.
        var left = worldBounds.Left * camera.Scale + camera.OffsetX;
        var right = worldBounds.Right * camera.Scale + camera.OffsetX;
        var top = worldBounds.Top * camera.Scale + camera.OffsetY;
        var bottom = worldBounds.Bottom * camera.Scale + camera.OffsetY;
        return left >= 0 && right <= viewport.Width && top >= 0 && bottom <= viewport.Height;
    }

    private void RevealKeyboardCursor()
    {
        // KeyboardCursorWorldBounds comes from the layer, so it reflects the last published
        // cursor.
        if (Camera is not { } camera || _workspaceLayer.KeyboardCursorWorldBounds is not { } bounds)
        {
            return;
        }
        var viewport = camera.ViewportSize;
        if (viewport.Width <= 0 || viewport.Height <= 0)
        {
            return;
        }

        var left = bounds.Left * camera.Scale + camera.OffsetX;
        var right = bounds.Right * camera.Scale + camera.OffsetX;
        var top = bounds.Top * camera.Scale + camera.OffsetY;
        var bottom = bounds.Bottom * camera.Scale + camera.OffsetY;
        var horizontal = MinimalRevealDelta(left, right, viewport.Width);
        var vertical = MinimalRevealDelta(top, bottom, viewport.Height);
        if (horizontal != 0 || vertical != 0)
        {
            camera.Pan(horizontal, vertical);
        }
    }

    /// <summary>
    /// Returns the smallest shift to apply. Bounds that fit are pulled fully inside: start -30, end
    /// 20, length 100 gives 30. Bounds longer than the viewport move only when wholly outside:
    /// start 150, end 400 gives -50, and partial overlap gives 0.
    /// </summary>
    private static double MinimalRevealDelta(double start, double end, double viewportLength)
    {
        if (end - start <= viewportLength)
        {
            return start < 0 ? -start : end > viewportLength ? viewportLength - end : 0;
        }
        return end < 0 ? -end : start > viewportLength ? viewportLength - start : 0;
    }

    private void ClearKeyboardCursor()
    {
        _keyboardCursor = null;
        _workspaceLayer.SetKeyboardCursor(null, null, 0);
    }

    private static WorkspaceScene? SceneAt(Lane lane, int position)
    {
        foreach (var focus in lane.Focuses.Items)
        {
            foreach (var scene in focus.Scenes.Items)
            {
                var start = focus.Start + scene.Start;
                // Ranges are half-open, so a position equal to a scene's end is not inside it. The
                // first match in focus and scene order wins.
                if (position >= start && position < start + scene.Length)
                {
                    return scene;
                }
            }
        }
        return null;
    }

    private WorkspaceScene? KeyboardFocusedScene()
    {
        // Yields null when the cursor's lane no longer exists in the workspace.
        if (PaneViewModel is not { } viewModel || _keyboardCursor is not { } cursor ||
            viewModel.Workspace.AllLanes.FirstOrDefault(candidate => candidate.Id == cursor.LaneId) is not { } lane)
        {
            return null;
        }
        return SceneAt(lane, cursor.Position);
    }

    private IReadOnlyList<WorkspaceScene> KeyboardFocusedSceneTargets()
    {
        if (PaneViewModel is not { } viewModel || KeyboardFocusedScene() is not { } fallback)
        {
            return [];
        }
        // A focused scene outside the selection is acted on alone. One inside it brings in the
        // whole selection.
        if (!viewModel.SelectedSceneIds.Contains(fallback.Id))
        {
            return [fallback];
        }
        // Selected ids that match no workspace scene are dropped, with the focused scene as
        // fallback if none remain.
        var selected = viewModel.Workspace.GetAllScenes()
            .Where(scene => viewModel.SelectedSceneIds.Contains(scene.Id))
            .ToList();
        return selected.Count > 0 ? selected : [fallback];
    }

    private bool CopyKeyboardFocusedScenes()
    {
        var scenes = KeyboardFocusedSceneTargets();
        return scenes.Count > 0 && CopyScenes(scenes);
    }

    private bool CutSelectedOrFocusedScenes()
    {
        if (PaneViewModel is not { } viewModel)
        {
            return false;
        }
        // Any selection takes precedence over the cursor here, unlike copy.
        var scenes = viewModel.SelectedSceneIds.Count > 0
            ? viewModel.Workspace.GetAllScenes().Where(scene => viewModel.SelectedSceneIds.Contains(scene.Id)).ToList()
            : KeyboardFocusedSceneTargets();
        // Removal runs only after a successful copy, and an empty target list returns false
        // without doing either.
        return scenes.Count > 0 && CopyScenes(scenes) && RemoveScenesFromWorkspace(scenes);
    }
}
