/*
 * Drives moving scenes by drag and resizing a scene by an edge handle, from the start of the
 * gesture through live ghost updates to the commit. `BeginSceneDrag` and `BeginSceneResize`
 * snapshot the scenes, origin rects and focus into fields. After that, `UpdateDragGhost` or
 * `UpdateResizeGhost` resolves the target on each pointer move, asks the app-supplied validators
 * through per-key memos, and rebuilds the ghost rects. The commit methods copy what they need,
 * clear the state and then raise `SceneDragCompleted` or `SceneResizeCompleted`. A 16 ms
 * `DispatcherTimer` animates the grow-in of the drop cue and the slide of the seam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Input;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.Geometry;
using Elvoro.Core;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Enums;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer
{
    /// <summary>Fires when a scene drag commits. App builds and executes the planned move.</summary>
    public event Action<IReadOnlyList<WorkspaceScene>, Focus, Focus, int, int?, IReadOnlyDictionary<WorkspaceSceneId, Rect>, bool>? SceneDragCompleted;

    /// <summary>Fires when a scene resize commits. App publishes the resize command.</summary>
    public event Action<WorkspaceScene, Focus, int, int, Rect>? SceneResizeCompleted;

    /// <summary>App-supplied validator for resize ghost feedback; execution still uses the normal command result.</summary>
    internal Func<WorkspaceScene, Focus, int, int, SceneDropValidation>? SceneResizeValidator { get; set; }

    /// <summary>App-supplied validator for move ghost feedback; execution still uses the normal command result.</summary>
    internal Func<IReadOnlyList<WorkspaceScene>, Focus, int, int?, SceneDropValidation>? SceneDropValidator { get; set; }

    /// <summary>
    /// Seeds every per-drag field and draws the first ghost at once. Hover is suppressed for the
    /// duration of the drag, and the validation memo is reset so results from an earlier drag are
    /// not reused.
    /// </summary>
    internal void BeginSceneDrag(
        IReadOnlyList<WorkspaceScene> scenes, Focus focus, int worldX, int worldY)
    {
        _dragScenes.Clear();
        // Sorting by Start makes index 0 and ^1 the ends of the dragged range, which the later
        // range-length and command calls rely on.
        _dragScenes.AddRange(scenes.OrderBy(scene => scene.Start));
        SendDragEffect(_dragScenes.Select(scene => scene.Id.Value).ToArray());
        _dragFocus = focus;
        _dragOriginRects.Clear();
        _dragGhostRects.Clear();
        DiscardPreparedSceneSettle();
        foreach (var scene in _dragScenes)
            _dragOriginRects[scene.Id] = WorkspaceHitboxes.BodyOf(VisualBoundsOf(scene), scene);
        _dragRangeLocalStart = _dragScenes.Count > 0 ? _dragScenes[0].Start : 0;
        // Keeps the ghost aligned with the point that was grabbed. A press at X 130 on a body
        // starting at 100 gives an offset of 30, so a later pointer X of 250 places the range's
        // left edge at 220.
        _sceneDragGrabOffsetWorldX = _dragScenes.Count > 0
            ? _drag.PressPoint.X - _dragOriginRects[_dragScenes[0].Id].Left
            : 0;
        _lastSceneDragPointerWorldX = worldX;
        _sceneDragDirection = WorkspaceDragGeometry.ResolveHorizontalDirection(
            worldX,
            _drag.PressPoint.X,
            null);
        _resolvedHoverSlot = null;

        HoverFilter = _ => false;
        _sceneDropValidationMemo.Reset();
        PublishDragDebug("begin", null);
        UpdateDragGhost(worldX, worldY);
    }

    internal void UpdateDragGhost(int worldX, int worldY)
    {
        // Pointer moves are ignored when no drag is active or no layout exists.
        if (_dragScenes.Count == 0 || _dragFocus is null || _layout is null) return;
        // Direction is resolved against the previous pointer X, which is then updated for the next
        // move.
        _sceneDragDirection = WorkspaceDragGeometry.ResolveHorizontalDirection(
            worldX,
            _lastSceneDragPointerWorldX,
            _sceneDragDirection);
        _lastSceneDragPointerWorldX = worldX;

        // Range length spans from the first start to the last end, including any gaps between the
        // selected scenes. Scenes at 10 (length 5) and 20 (length 4) give 24 - 10 = 14.
        var rangeLength = _dragScenes[^1].Start + _dragScenes[^1].Length - _dragScenes[0].Start;
        var pointerWorldX = worldX - _sceneDragGrabOffsetWorldX;
        var target = ResolveSceneDropTarget(
            worldX, worldY, rangeLength, pointerWorldX);
        // With no target, the previous target, validation and ghost stay as they were.
        if (target is null)
        {
            PublishDragDebug("target: none", null);
            return;
        }

        _lastSceneDropTarget = target;
        // Keyed by focus, command index and the forced-shift flag, so the validator runs once per
        // distinct key during a drag. A missing validator counts as valid, with the reason "not
        // checked".
        var validationKey = (target.Focus.Id, target.CommandLocalDropIndex, target.ForcedShiftSpaceDrop);
        if (!_sceneDropValidationMemo.TryGet(validationKey, out _sceneDropIsValid, out _sceneDropValidationReason))
        {
            var validation = SceneDropValidator?.Invoke(_dragScenes, target.Focus, target.CommandLocalDropIndex, target.ForcedShiftSpaceDrop);
            _sceneDropIsValid = validation?.IsValid ?? true;
            _sceneDropValidationReason = validation?.Reason ?? "not checked";
            _sceneDropValidationMemo.Store(validationKey, _sceneDropIsValid, _sceneDropValidationReason);
        }
        // The outcome is predicted regardless of validity, so the cue and ghost show even for an
        // invalid drop.
        _sceneDropOutcome = MoveSceneCommand.PredictOutcome(
            _dragFocus,
            target.Focus,
            _dragScenes[0].Id,
            _dragScenes[^1].Id,
            target.CommandLocalDropIndex,
            target.ForcedShiftSpaceDrop);
        // A card-body swap takes priority. Filling a blank slot, or a Move outcome, shows the Move
        // cue. A Swap outcome shows Swap. Any other outcome shows a Shift cue at the seam X, or no
        // cue when no seam resolves.
        _sceneDropCue = target.SwapsCardBody
            ? SceneDropCue.Swap.Instance
            : !target.FillsBlankSlot
              && _sceneDropOutcome != MoveSceneCommand.SceneMoveOutcome.Move
                ? _sceneDropOutcome == MoveSceneCommand.SceneMoveOutcome.Swap
                    ? SceneDropCue.Swap.Instance
                    : ResolveSceneDragSeamWorldX() is { } seamWorldX
                        ? new SceneDropCue.Shift(seamWorldX)
                        : SceneDropCue.None.Instance
                : SceneDropCue.Move.Instance;
        UpdateSceneCueAnimation();
        // A free move requires a Move outcome, exactly one scene, the same focus, and a drop index
        // inside the orchestrator's free-move envelope.
        _dragIsFreeMoveWithinFocus = _sceneDropOutcome == MoveSceneCommand.SceneMoveOutcome.Move
            && _dragScenes.Count == 1
            && target.Focus.Id.Equals(_dragFocus.Id)
            && SegmentTrackOrchestrator<WorkspaceScene>.IsWithinFreeMoveEnvelope(
                target.Focus.Scenes, _dragScenes[0], target.CommandLocalDropIndex);
        PublishDragDebug("move", target);
        // A Shift lands where the command predicts after shifting; every other outcome lands at
        // the target's local drop index.
        var landingLocalStart = _sceneDropOutcome == MoveSceneCommand.SceneMoveOutcome.Shift
            ? MoveSceneCommand.PredictShiftLandingStart(
                target.Focus,
                _dragScenes[0].Id,
                _dragScenes[^1].Id,
                target.CommandLocalDropIndex,
                target.ForcedShiftSpaceDrop)
            : target.LocalDropIndex;
        _dragGhostRects.Clear();
        foreach (var scene in _dragScenes)
            _dragGhostRects.Add(GhostRectFor(scene, target, landingLocalStart));
        PrepareSceneDropSettle(target, landingLocalStart);
        InvalidateVisual();
    }

    /// <summary>
    /// A None cue leaves the animation state alone. With animations off, the cue snaps to full size
    /// and the seam jumps to its target. A change of cue kind restarts the grow-in from 0 and
    /// places the seam directly; setting the slide frame to the total means no slide runs. For the
    /// same kind, a moved seam slides from its displayed X.
    /// </summary>
    private void UpdateSceneCueAnimation()
    {
        if (_sceneDropCue is SceneDropCue.None)
            return;

        var seamTarget = _sceneDropCue is SceneDropCue.Shift shift ? shift.SeamWorldX : (double?)null;
        // Kind is compared by runtime type, so two Shift cues with different seam X count as the
        // same kind.
        var kindChanged = _lastDrawnSceneCueKind != _sceneDropCue.GetType();
        _lastDrawnSceneCueKind = _sceneDropCue.GetType();

        if (!AnimationsEnabled)
        {
            StopSceneCueAnimTimer();
            _sceneCueGrowInFactor = 1.0;
            _sceneSeamDisplayedX = seamTarget;
            return;
        }

        if (kindChanged)
        {
            _sceneCueGrowInFrame = 0;
            _sceneCueGrowInFactor = 0.0;
            _sceneSeamDisplayedX = seamTarget;
            _sceneSeamSlideFrame = SceneCueAnimTotalFrames;
            StartSceneCueAnimTicking();
            return;
        }

        // A slide needs both a target and a displayed X. The first Shift after another kind was
        // already placed by the kind-change branch.
        if (seamTarget is double targetX && _sceneSeamDisplayedX is double displayed && displayed != targetX)
        {
            _sceneSeamSlideFromX = displayed;
            _sceneSeamSlideToX = targetX;
            _sceneSeamSlideFrame = 0;
            StartSceneCueAnimTicking();
        }
    }

    private void StartSceneCueAnimTicking()
    {
        if (_sceneCueAnimTimer is null)
        {
            // The timer is created once and its Tick handler attached once; later calls only start
            // it again.
            _sceneCueAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _sceneCueAnimTimer.Tick += OnSceneCueAnimTick;
        }
        _sceneCueAnimTimer.Start();
    }

    /// <summary>
    /// Each tick advances the grow-in and the seam slide by one frame, eases both with a cubic
    /// ease-out, and repaints. Halfway through the frames, the seam sits at `EaseOutCubic(0.5)` of
    /// the way from the start X to the end X.
    /// </summary>
    private void OnSceneCueAnimTick(object? sender, EventArgs e)
    {
        var tickTracking = false;

        if (_sceneCueGrowInFrame < SceneCueAnimTotalFrames)
        {
            _sceneCueGrowInFrame++;
            // True only while a frame remains, so the tick that reaches the last frame still
            // paints and then stops the timer.
            tickTracking |= _sceneCueGrowInFrame < SceneCueAnimTotalFrames;
        }
        // Recomputed on every tick, so a finished grow-in stays at the eased value of 1.
        _sceneCueGrowInFactor = AnimMath.EaseOutCubic(Math.Clamp(
            (double)_sceneCueGrowInFrame / SceneCueAnimTotalFrames, 0.0, 1.0));

        if (_sceneSeamSlideFrame < SceneCueAnimTotalFrames)
        {
            _sceneSeamSlideFrame++;
            tickTracking |= _sceneSeamSlideFrame < SceneCueAnimTotalFrames;
            var seamEased = AnimMath.EaseOutCubic(Math.Clamp(
                (double)_sceneSeamSlideFrame / SceneCueAnimTotalFrames, 0.0, 1.0));
            _sceneSeamDisplayedX = AnimMath.LerpDouble(
                _sceneSeamSlideFromX, _sceneSeamSlideToX, seamEased);
        }

        InvalidateVisual();
        if (!tickTracking)
            StopSceneCueAnimTimer();
    }

    private void StopSceneCueAnimTimer()
    {
        _sceneCueAnimTimer?.Stop();
    }

    /// <summary>
    /// Commits only a validated target that is not a no-op insertion. Values are copied before
    /// `ClearDrag` empties the lists and fields, and the origin dictionary is handed out as a copy.
    /// The prepared settle survives `ClearDrag` for the handler and is discarded in `finally`, even
    /// if a handler throws.
    /// </summary>
    internal void CommitSceneDrag()
    {
        if (_dragScenes.Count == 0 || _dragFocus is null || _lastSceneDropTarget is null
            || !_sceneDropIsValid || _lastSceneDropTarget.IsNoOpInsertion)
        {
            ClearDrag();
            return;
        }

        var scenes = _dragScenes.ToArray();
        var source = _dragFocus;
        var targetFocus = _lastSceneDropTarget.Focus;
        var originRects = new Dictionary<WorkspaceSceneId, Rect>(_dragOriginRects);
        var dropIndex = _lastSceneDropTarget.CommandLocalDropIndex;
        var forcedShiftSpaceDrop = _lastSceneDropTarget.ForcedShiftSpaceDrop;
        var isFreeMoveWithinFocus = _dragIsFreeMoveWithinFocus;
        PublishDragDebug("commit", _lastSceneDropTarget);
        ClearDrag(discardSceneSettle: false);
        try
        {
            SceneDragCompleted?.Invoke(
                scenes,
                source, targetFocus, dropIndex, forcedShiftSpaceDrop, originRects, isFreeMoveWithinFocus);
        }
        finally
        {
            DiscardPreparedSceneSettle();
        }
    }

    private void BeginSceneResize(WorkspaceScene scene, Focus focus, SceneResizeHandle handle, int worldX)
    {
        _resizeScene = scene;
        SendDragEffect([scene.Id.Value]);
        _resizeFocus = focus;
        _resizeHandle = handle;
        _resizeNewStart = scene.Start;
        _resizeNewLength = scene.Length;
        // The ghost starts at the scene's current start, length and body rect.
        _resizeOriginRect = WorkspaceHitboxes.BodyOf(VisualBoundsOf(scene), scene);

        HoverFilter = _ => false;
        _resizeValidationMemo.Reset();
        UpdateResizeGhost(worldX);
    }

    internal void UpdateResizeGhost(int worldX)
    {
        if (_resizeScene is null || _resizeFocus is null || _layout is null) return;
        var resizingLeft = _resizeHandle == SceneResizeHandle.Left;
        // Converts the pointer to an index and lets `ResolveSceneResize` produce the new bounds
        // within the focus span.
        var bounds = WorkspaceDragGeometry.ResolveSceneResize(
            resizingLeft,
            _resizeFocus.Start, _resizeFocus.Start + _resizeFocus.Length,
            _resizeScene.Start, _resizeScene.Length,
            _layout.GapMap.PixelToIndex(worldX),
            4, 64);
        _resizeNewStart = bounds.NewStart;
        _resizeNewLength = bounds.NewLength;
        // The left handle moves only the left edge to the clamped start pixel; the right handle
        // moves only the right edge to the clamped exclusive end pixel.
        _resizeGhostRect = resizingLeft
            ? new Rect(
                _layout.GapMap.LeftPx(bounds.ClampedAbsoluteStart),
                _resizeOriginRect.Top, _resizeOriginRect.Right, _resizeOriginRect.Bottom)
            : new Rect(
                _resizeOriginRect.Left, _resizeOriginRect.Top,
                _layout.GapMap.RightExclusivePx(bounds.ClampedAbsoluteEnd), _resizeOriginRect.Bottom);

        // Keyed by proposed start and length, so each distinct size is validated once per resize.
        var validationKey = (_resizeNewStart, _resizeNewLength);
        if (!_resizeValidationMemo.TryGet(validationKey, out _resizeDropIsValid, out _resizeValidationReason))
        {
            var validation = SceneResizeValidator?.Invoke(_resizeScene, _resizeFocus, _resizeNewStart, _resizeNewLength);
            _resizeDropIsValid = validation?.IsValid ?? true;
            _resizeValidationReason = validation?.Reason ?? "not checked";
            _resizeValidationMemo.Store(validationKey, _resizeDropIsValid, _resizeValidationReason);
        }
        PublishResizeDebug();
        InvalidateVisual();
    }

    /// <summary>
    /// An incomplete or invalid resize ends without an event. Otherwise the state is copied and
    /// cleared before the event is raised with the original body rect.
    /// </summary>
    internal void CommitSceneResize()
    {
        if (_resizeScene is null || _resizeFocus is null || _layout is null || !_resizeDropIsValid)
        {
            ClearResize();
            return;
        }
        var scene = _resizeScene;
        var focus = _resizeFocus;
        var originRect = _resizeOriginRect;
        var newStart = _resizeNewStart;
        var newLength = _resizeNewLength;
        ClearResize();
        SceneResizeCompleted?.Invoke(scene, focus, newStart, newLength, originRect);
    }

    /// <summary>
    /// The commit passes false so the prepared settle stays available while `SceneDragCompleted`
    /// runs.
    /// </summary>
    private void ClearDrag(bool discardSceneSettle = true)
    {
        SendDragEffect(Array.Empty<Guid>());
        if (discardSceneSettle)
            DiscardPreparedSceneSettle();
        _dragScenes.Clear();
        _dragFocus = null;
        _lastSceneDropTarget = null;
        _dragGhostRects.Clear();
        _dragOriginRects.Clear();
        _dragRangeLocalStart = 0;
        _sceneDragGrabOffsetWorldX = 0;
        _lastSceneDragPointerWorldX = 0;
        _sceneDragDirection = null;
        // Idle state reads as valid and unchecked, with a None outcome, so stale results from
        // this drag never carry into the next one.
        _sceneDropIsValid = true;
        _sceneDropValidationReason = "not checked";
        _sceneDropOutcome = MoveSceneCommand.SceneMoveOutcome.None;
        _sceneDropCue = SceneDropCue.None.Instance;
        _resolvedHoverSlot = null;
        _dragIsFreeMoveWithinFocus = false;
        _sceneDropValidationMemo.Reset();
        // Restores normal hover: the filter is removed, hover state is cleared, and the cleared
        // hover is sent to the compositor.
        HoverFilter = null;
        _hoveredItem = null;
        _altHoveredIds.Clear();
        SendCompositorHover();
        InvalidateVisual();
    }

    private void PublishDragDebug(string phase, SceneDropTarget? target)
    {
        // Debug text is built only while the debug chrome is visible.
        if (!DebugChromeVisible) return;
        var payload = _dragScenes.Count > 0
            ? $"payload: {_dragScenes.Count} scene(s), first={_dragScenes[0].Start}, last={_dragScenes[^1].Start}"
            : "payload: none";
        var source = _dragFocus is null ? "source: none" : $"source: {_dragFocus.Concept} {_dragFocus.Id}";
        var dropTarget = target is null
            ? "target: none"
            : $"target: {target.Focus.Concept} {target.Focus.Id}, boundary={target.LocalDropIndex}, command={target.CommandLocalDropIndex}, global={target.GlobalDropIndex}, valid={_sceneDropIsValid}";
        // One line each for phase, payload, source, target and validation reason.
        SceneDragDebugChanged?.Invoke($"scene drag {phase}\n{payload}\n{source}\n{dropTarget}\nreason: {_sceneDropValidationReason}");
    }
}
