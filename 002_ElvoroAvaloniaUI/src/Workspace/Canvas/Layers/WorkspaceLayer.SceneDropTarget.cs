/*
 * Turns a pointer position during a scene drag into a SceneDropTarget and draws the drop cue for
 * it, and resets or reports the state of a scene resize. ResolveSceneDropTarget picks a target in
 * this order: a scene card to swap with, then a focus to land in. Inside a focus it chooses
 * between a cross-focus swap, a direct landing, a same-focus touch resolution and a hover-slot
 * resolution. Those paths write _resolvedHoverSlot as a side effect, and
 * ResolveSceneDragSeamWorldX later reads it to place the seam. DrawDropIndexMarker reads
 * _lastSceneDropTarget, _sceneDropCue and _dragGhostRects, all held elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.Core.DomainLogic.OrchestratorMutation.Segment;
using Elvoro.Core.DomainLogic.Validation.Orchestrators.Segments;
using Elvoro.Core.Geometry;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Workspace;
using static Elvoro.Core.Geometry.WorkspaceDragGeometry;
using Rect = Elvoro.VisualCore.Geometry.Rect;
using SceneMoveOutcome = Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel.MoveSceneCommand.SceneMoveOutcome;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// The empty drag effect goes out first so no scene stays marked once resizing ends. Validity
    /// then falls back to true with the reason "not checked", and the hover filter is removed
    /// before repainting.
    /// </summary>
    private void ClearResize() {
        SendDragEffect(Array.Empty<Guid>());
        _resizeScene = null;
        _resizeFocus = null;
        _resizeHandle = SceneResizeHandle.None;
        _resizeGhostRect = default;
        _resizeOriginRect = default;
        _resizeNewStart = 0;
        _resizeNewLength = 0;
        _resizeDropIsValid = true;
        _resizeValidationReason = "not checked";
        _resizeValidationMemo.Reset();
        HoverFilter = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Nothing is published unless debug chrome is shown and both a resize scene and focus exist;
    /// the event fires only when something is subscribed.
    /// </summary>
    private void PublishResizeDebug()
    {
        if (!DebugChromeVisible || _resizeScene is null || _resizeFocus is null)
            return;

        SceneDragDebugChanged?.Invoke(
            $"scene resize move\npayload: scene {_resizeScene.Id} in {_resizeFocus.Concept}\n" +
            $"target: start={_resizeNewStart}, length={_resizeNewLength}, valid={_resizeDropIsValid}\n" +
            $"reason: {_resizeValidationReason}");
    }

    private void DrawDropIndexMarker(DrawingContext context, double offsetX, double offsetY, double scale)
    {
        // Nothing is drawn without a target or dragged scenes, or when the target is a no-op
        // insertion.
        var target = _lastSceneDropTarget;
        if (target is null || _dragScenes is null || _dragScenes.Count == 0)
            return;

        if (target.IsNoOpInsertion)
            return;

        // An invalid drop uses the palette's invalid colour, or IndianRed when there is no
        // palette; a valid one uses the hover border colour.
        var cue = !_sceneDropIsValid ? (_palette?.Invalid ?? Colors.IndianRed) : HoverStyle.BorderColor;
        // A blank-slot fill is drawn fully opaque, while every other cue uses the grow-in factor.
        // Disposing at method end pops the opacity so later drawing is unaffected.
        using var _ = context.PushOpacity(target.FillsBlankSlot ? 1 : _sceneCueGrowInFactor);
        switch (_sceneDropCue)
        {
            // A move cue draws one landing line per ghost rect.
            case SceneDropCue.Move:
                foreach (var ghost in _dragGhostRects)
                    DrawLandingLineWorld(context, ghost, offsetX, offsetY, scale, cue);
                break;
            // A swap draws no marker here.
            case SceneDropCue.Swap:
                break;
            // The displayed seam X takes precedence when set; otherwise the seam X carried by the
            // shift cue is used.
            case SceneDropCue.Shift shift:
                DrawSceneShiftSeamAndLabel(
                    context,
                    target,
                    _sceneSeamDisplayedX ?? shift.SeamWorldX,
                    offsetX,
                    offsetY,
                    scale,
                    cue);
                break;
            default:
                break;
        }
    }

    private void DrawSceneShiftSeamAndLabel(
        DrawingContext context,
        SceneDropTarget target,
        double seamWorldX,
        double offsetX,
        double offsetY,
        double scale,
        Color color)
    {
        // The seam spans the vertical union of all ghost rects, or the anchor rect when there are
        // none. For example, ghosts with tops 100 and 90 and bottoms 300 and 310 give a seam from
        // 90 to 310.
        var rowTop = _dragGhostRects.Count > 0 ? _dragGhostRects[0].Top : target.AnchorRect.Top;
        var rowBottom = _dragGhostRects.Count > 0 ? _dragGhostRects[0].Bottom : target.AnchorRect.Bottom;
        foreach (var ghost in _dragGhostRects.Skip(1))
        {
            rowTop = Math.Min(rowTop, ghost.Top);
            rowBottom = Math.Max(rowBottom, ghost.Bottom);
        }

        DrawSeamLineWorld(context, seamWorldX, rowTop, rowBottom, offsetX, offsetY, scale, color);

        // The index label is debug-only.
        if (!DebugChromeVisible)
            return;

        var (cueX, cueY) = WorldViewport.WorldToScreen(seamWorldX, rowTop, offsetX, offsetY, scale);
        var accent = new SolidColorBrush(color);
        var pen = new Pen(accent, 2);
        var text = new FormattedText(
            $"idx {target.LocalDropIndex}",
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            11,
            accent)
        {
            MaxTextWidth = 160,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        // The pill adds 6 units of horizontal padding on each side and 3 vertical, and sits
        // centred on the seam 8 screen units above its top.
        var width = text.Width + 12;
        var height = text.Height + 6;
        var pill = new Avalonia.Rect(cueX - width / 2, cueY - height - 8, width, height);
        context.DrawRectangle(new SolidColorBrush(HoverStyle.BorderFill), pen, pill, 3, 3);
        context.DrawText(text, new Point(pill.Left + 6, pill.Top + 3));
    }

    /// <summary>Seam X of the hovered slot for the current scene drop, or null when there is none.</summary>
    internal double? ResolveSceneDragSeamWorldX()
    {
        // Returns null under the same conditions that suppress the marker. It also returns null
        // when the last resolution cleared the hover slot, which the swap and direct-landing paths
        // do.
        var target = _lastSceneDropTarget;
        if (target is null || _dragScenes is null || _dragScenes.Count == 0 || target.IsNoOpInsertion)
            return null;

        if (_resolvedHoverSlot is not { } hover)
            return null;

        return ResolveSeamWorldX(hover.BoundaryIndex, hover.SideIsRight);
    }

    internal double ResolveSeamWorldX(int globalAnchor, bool sideIsRight)
    {
        // The seam sits 32 world units outside the anchor: past its exclusive right edge, or
        // before its left edge. For example, a left side with LeftPx 400 gives 368.
        const double gapHalf = 32d;
        return sideIsRight
            ? _layout.GapMap.RightExclusivePx(globalAnchor) + gapHalf
            : _layout.GapMap.LeftPx(globalAnchor) - gapHalf;
    }

    /// <summary>
    /// Read-only probes of the current drag state; the gap map is null without a layout.
    /// </summary>
    internal RenderGapMap? GapMapForTests => _layout?.GapMap;
    internal bool IsFreeMoveWithinFocusForTests => _dragIsFreeMoveWithinFocus;
    internal SceneMoveOutcome SceneDropOutcomeForTests => _sceneDropOutcome;
    internal int? LastSceneDropGlobalIndexForTests => _lastSceneDropTarget?.GlobalDropIndex;
    internal int? LastSceneCommandLocalDropIndexForTests => _lastSceneDropTarget?.CommandLocalDropIndex;
    internal bool FillsBlankSlotForTests => _lastSceneDropTarget?.FillsBlankSlot == true;
    internal bool SwapsCardBodyForTests => _lastSceneDropTarget?.SwapsCardBody == true;
    internal bool IsNoOpInsertionForTests => _lastSceneDropTarget?.IsNoOpInsertion == true;
    internal IReadOnlyList<Rect> SceneDragGhostRectsForTests => _dragGhostRects;
    internal IReadOnlyList<SceneSettleBlankTarget>? PendingSceneSettleBlanksForTests =>
        _lastSentSceneSettleBlanksForTests;

    internal SceneDropTarget? ResolveSceneDropTarget(
        double worldX,
        double worldY,
        int sceneLength,
        double? anchorWorldX = null)
    {
        // Without a layout, indices cannot be mapped to pixels, so no target is resolved.
        if (_layout is null)
            return null;

        Focus? focus;
        // A card swap is only considered when no anchor X is given and the pointer is over a scene
        // whose host focus is known.
        if (anchorWorldX is null)
        {
            var hoveredScene = DropTargetAt<WorkspaceScene>(worldX, worldY);
            if (hoveredScene is not null)
            {
                var hostFocus = Workspace?.GetSceneFocus(hoveredScene);
                if (hostFocus is not null)
                {
                    var sceneRect = WorkspaceHitboxes.BodyOf(VisualBoundsOf(hoveredScene), hoveredScene);
                    // The swap boundary is local: the left half of the card gives the scene start,
                    // and the right half gives its end. For example, a scene at 32 with length 16
                    // in a focus starting at 100, hovered on the right, gives swapSide 48 and
                    // swapIndex 148.
                    var swapSide = worldX < (sceneRect.Left + sceneRect.Right) / 2d
                        ? hoveredScene.Start
                        : hoveredScene.Start + hoveredScene.Length;
                    var swapIndex = hostFocus.Start + swapSide;
                    var hostRect = VisualBoundsOf(hostFocus);
                    var swapRect = new Rect(
                        _layout.GapMap.LeftPx(swapIndex),
                        hostRect.Bottom - 256,
                        _layout.GapMap.RightExclusivePx(swapIndex + sceneLength),
                        hostRect.Bottom);
                    // This is the only path that passes true as the sixth argument, and its
                    // landing, local and command indices are all the same boundary.
                    return new SceneDropTarget(hostFocus, swapIndex, swapSide, swapSide, swapRect, true, false, false, null, false);
                }
            }
        }

        // If no focus is under the pointer during a drag from a focus, the source focus is kept
        // while the pointer is within its vertical extent but past its left or right edge.
        focus = DropTargetAt<Focus>(worldX, worldY);
        if (focus is null)
        {
            var sourceFocus = _dragFocus;
            if (sourceFocus is not null && _dragScenes is { Count: > 0 })
            {
                var sourceRect = VisualBoundsOf(sourceFocus);
                if (worldY >= sourceRect.Top && worldY <= sourceRect.Bottom)
                {
                    if (worldX < sourceRect.Left || worldX > sourceRect.Right)
                        focus = sourceFocus;
                }
            }
        }

        if (focus is null)
            return null;

        // The last local start at which the scene still fits, never below zero. A focus of length
        // 96 and a scene of 32 give 64.
        var maxRelativeIndex = Math.Max(0, focus.Length - sceneLength);
        // This is true for any drag that started in a focus, whichever focus is now targeted;
        // sameFocus below is what compares the ids. Such drags read the live pointer X, and others
        // prefer the anchor X.
        var isSameFocusDrag = _dragFocus is not null && _dragScenes is { Count: > 0 };
        var pointerWorldX = isSameFocusDrag ? worldX : (anchorWorldX ?? worldX);
        var pointerIndex = _layout.GapMap.PixelToIndex((int)Math.Round(pointerWorldX));

        int localDropIndex;
        int commandLocalDropIndex;
        bool isNoOpInsertion;
        bool fillsBlankSlot;
        bool isCrossFocusSwap;
        int? forcedShiftSpaceDrop;

        if (isSameFocusDrag)
        {
            var sameFocus = focus.Id.Equals(_dragFocus!.Id);
            // The anchor position in focus-local units, clamped so the scene fits.
            var anchorLocalIndex = Math.Clamp(
                _layout.GapMap.PixelToIndex((int)Math.Round(anchorWorldX ?? worldX)) - focus.Start,
                0,
                maxRelativeIndex);
            var targetRect = VisualBoundsOf(focus);
            // This is true only inside the source focus, when the pointer has left it on the side
            // the drag is heading.
            var pointerBeyondFocusEdge = sameFocus
                && ((worldX < targetRect.Left && _sceneDragDirection == HorizontalDragDirection.Left)
                    || (worldX > targetRect.Right && _sceneDragDirection == HorizontalDragDirection.Right));

            // A move into another focus becomes a swap when the snapped landing range overlaps an
            // existing scene there.
            if (!sameFocus
                && TryResolveCrossFocusSwapRange(focus, pointerIndex, maxRelativeIndex, sceneLength, out var swapLocalStart))
            {
                localDropIndex = swapLocalStart;
                commandLocalDropIndex = swapLocalStart;
                isNoOpInsertion = false;
                fillsBlankSlot = false;
                isCrossFocusSwap = true;
                forcedShiftSpaceDrop = null;
                _resolvedHoverSlot = null;
            }
            else if ((!sameFocus
                      || (_dragScenes!.Count == 1
                          && SegmentTrackOrchestrator<WorkspaceScene>.IsWithinFreeMoveEnvelope(
                              focus.Scenes,
                              _dragScenes[0],
                              anchorLocalIndex)))
                && TryResolveDirectSceneLanding(focus, anchorLocalIndex, out var directLanding))
            {
                localDropIndex = directLanding;
                commandLocalDropIndex = directLanding;
                isNoOpInsertion = false;
                isCrossFocusSwap = false;
                forcedShiftSpaceDrop = null;
                fillsBlankSlot = true;
                _resolvedHoverSlot = null;
            }
            else if (sameFocus)
            {
                // Touch resolution works with the dragged scene's current range. A pointer past
                // the edge becomes index -1 or focus.Length, so the geometry treats it as lying
                // beyond the first or last boundary.
                var touchRange = new HalfOpenRange(
                    _dragScenes![0].Start,
                    sceneLength);
                var touchCursorIndex = pointerBeyondFocusEdge
                    ? (_sceneDragDirection == HorizontalDragDirection.Right ? focus.Length : -1)
                    : pointerIndex - focus.Start;
                var touchResolution = WorkspaceDragGeometry.ResolveSameFocusDrop(
                    touchCursorIndex,
                    focus.Length,
                    sceneLength,
                    touchRange,
                    OccupiedLocalRangesExcludingDrag(focus),
                    16,
                    _sceneDragDirection);
                localDropIndex = touchResolution.LandingStart;
                commandLocalDropIndex = touchResolution.CommandLocalDropIndex;
                isNoOpInsertion = touchResolution.IsNoOpInsertion;
                fillsBlankSlot = touchResolution.Kind == SameFocusDropKind.Fill;
                isCrossFocusSwap = false;
                forcedShiftSpaceDrop = touchResolution.ForcedShiftSpaceDrop;
                // The geometry returns a focus-local slot, which is shifted to global here for
                // seam placement.
                _resolvedHoverSlot = touchResolution.Slot is { } touchSlot
                    ? new HoveredSlot(focus.Start + touchSlot.BoundaryIndex, touchSlot.SideIsRight)
                    : null;
            }
            else
            {
                (localDropIndex, commandLocalDropIndex, isNoOpInsertion) =
                    ResolveHoverDropIndex(focus, pointerIndex, maxRelativeIndex);
                // This branch is reached for a different focus when neither swap nor direct
                // landing applied; ResolveHoverDropIndex has already set the hover slot.
                fillsBlankSlot = false;
                isCrossFocusSwap = false;
                forcedShiftSpaceDrop = null;
            }
        }
        else
        {
            // When no drag focus exists, the pointer index is clamped, snapped to the space grid
            // and marked as a blank fill when nothing overlaps the landing range.
            var rawLocalDropIndex = Math.Max(0, pointerIndex - focus.Start);
            var boundedLocalDropIndex = Math.Clamp(rawLocalDropIndex, 0, maxRelativeIndex);
            localDropIndex = SnapLocalToSpaceGrid(focus, boundedLocalDropIndex);
            commandLocalDropIndex = localDropIndex;
            isNoOpInsertion = false;
            fillsBlankSlot = !focus.Scenes.GetSegmentsOverlapping(
                    new HalfOpenRange(localDropIndex, sceneLength))
                .Any();
            isCrossFocusSwap = false;
            forcedShiftSpaceDrop = null;
        }

        // The preview is 16 units wide for a blank fill and the scene length otherwise. It is
        // inset 80 + 44 from the focus top and 44 from its bottom.
        var globalDropIndex = focus.Start + localDropIndex;
        var focusRect = VisualBoundsOf(focus);
        var previewRect = new Rect(
            _layout.GapMap.LeftPx(globalDropIndex),
            focusRect.Top + 80 + 44,
            _layout.GapMap.RightExclusivePx(globalDropIndex + (fillsBlankSlot ? 16 : sceneLength)),
            focusRect.Bottom - 44);

        // The command index can differ from the landing index, because the hover path derives it
        // from a separate probe.
        return new SceneDropTarget(
            focus,
            globalDropIndex,
            localDropIndex,
            commandLocalDropIndex,
            previewRect,
            false,
            fillsBlankSlot,
            isCrossFocusSwap,
            forcedShiftSpaceDrop,
            isNoOpInsertion);
    }

    private List<HalfOpenRange> OccupiedLocalRangesExcludingDrag(Focus focus)
    {
        // With no drag, the set is empty and every scene counts as occupied.
        var draggedIds = _dragScenes?
            .Select(s => s.Id)
            .ToHashSet() ?? [];
        var list = new List<HalfOpenRange>();
        foreach (var scene in focus.Scenes.Items)
        {
            if (draggedIds.Contains(scene.Id))
                continue;

            list.Add(new HalfOpenRange(scene.Start, scene.Length));
        }

        return list;
    }

    /// <summary>
    /// Slot identity is the space-occupant boundary; landing start and command handoff
    /// are separate values.
    /// </summary>
    private (int LocalDropIndex, int CommandLocalDropIndex, bool IsNoOpInsertion) ResolveHoverDropIndex(
        Focus focus,
        int pointerIndex,
        int maxRelativeIndex)
    {
        // Before any horizontal direction is known, the drop stays where the first dragged scene
        // is, as a no-op, and the hover slot is cleared.
        var drag = _sceneDragDirection;
        if (drag is null)
        {
            _resolvedHoverSlot = null;
            return (_dragScenes![0].Start, _dragScenes[0].Start, true);
        }

        WorkspaceScene? leftOccupant = null;
        var candidateRanges = new List<HalfOpenRange>();
        // Candidate ranges are global and exclude dragged scenes. If several ranges contain the
        // pointer, the last one in item order becomes the containing range.
        foreach (var scene in focus.Scenes.Items)
        {
            if (_dragScenes!.Any(dragged => dragged.Id == scene.Id))
                continue;

            var globalRange = new HalfOpenRange(focus.Start + scene.Start, scene.Length);
            candidateRanges.Add(globalRange);
            if (globalRange.Contains(pointerIndex))
                leftOccupant = scene;
        }

        HalfOpenRange? containingRange = leftOccupant is { } hit
            ? new HalfOpenRange(focus.Start + hit.Start, hit.Length)
            : null;

        var towardRight = drag == HorizontalDragDirection.Right;
        var hover = WorkspaceDragGeometry.ResolveHoveredSlot(
            pointerIndex,
            towardRight,
            containingRange,
            candidateRanges,
            focus.Start,
            focus.Start + focus.Length,
            16);
        _resolvedHoverSlot = hover;

        // The no-op check uses the unclamped boundary. The landing index and the command index,
        // which comes from the geometry's probe, are clamped separately to the fitting range.
        var isNoOpInsertion = ResolveIsNoOpInsertion(focus, hover.BoundaryIndex);
        var boundedLandingIndex = Math.Clamp(hover.BoundaryIndex - focus.Start, 0, maxRelativeIndex);
        var commandProbeIndex = WorkspaceDragGeometry.ResolveCommandProbeIndex(hover);
        var boundedCommandLocalDropIndex = Math.Clamp(
            commandProbeIndex - focus.Start,
            0,
            maxRelativeIndex);
        return (boundedLandingIndex, boundedCommandLocalDropIndex, isNoOpInsertion);
    }

    private bool ResolveIsNoOpInsertion(Focus focus, int boundaryGlobalIndex)
    {
        // The dragged span runs from the first dragged scene's start to the last one's end, in
        // global units. For example, focus start 100 with scenes at 16 and 32, each 16 long, gives
        // 116 to 148.
        var draggedGlobalStart = _dragFocus!.Start + _dragScenes![0].Start;
        var draggedGlobalEnd = _dragFocus.Start + _dragScenes[^1].Start + _dragScenes[^1].Length;
        var dragged = new HalfOpenRange(draggedGlobalStart, draggedGlobalEnd - draggedGlobalStart);
        return focus.Id.Equals(_dragFocus.Id)
            && WorkspaceDragGeometry.IsNoOpInsertion(boundaryGlobalIndex, dragged);
    }

    private bool TryResolveCrossFocusSwapRange(
        Focus focus,
        int pointerIndex,
        int maxRelativeIndex,
        int sceneLength,
        out int candidateLocalStart)
    {
        // The snapped candidate is written out even when the method returns false.
        candidateLocalStart = SnapLocalToSpaceGrid(
            focus,
            Math.Clamp(pointerIndex - focus.Start, 0, maxRelativeIndex));
        // A swap applies only when the candidate range overlaps a scene in the target focus.
        return focus.Scenes.GetSegmentsOverlapping(
                new HalfOpenRange(candidateLocalStart, sceneLength))
            .Any();
    }

    /// <summary>
    /// Direct resolved scene-cell landing for same-focus free movement and
    /// cross-focus moves.
    /// </summary>
    private bool TryResolveDirectSceneLanding(
        Focus focus,
        int proposedLocalDropIndex,
        out int localDropIndex)
    {
        var sourceFocus = _dragFocus!;
        var scene = _dragScenes![0];
        // The timestamp track is null when there is no workspace.
        var timestampTrack = Workspace?.TimestampTrackForFocus(focus);
        var sameFocus = sourceFocus.Id.Equals(focus.Id);

        // For a single scene in its own focus, the out value snaps by distance, while the rules
        // check the proposed index. Proposing the scene's current start is accepted without any
        // rule check.
        if (_dragScenes.Count == 1 && sameFocus)
        {
            localDropIndex = SegmentTrackOrchestrator<WorkspaceScene>.GetSnapByDistanceIndex(
                focus.Scenes,
                scene,
                proposedLocalDropIndex);
            if (proposedLocalDropIndex == scene.Start)
                return true;

            return SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentWithinTrack(
                    focus.Scenes,
                    scene,
                    proposedLocalDropIndex,
                    null,
                    timestampTrack)
                .Success;
        }

        // Other cases use the plain snap; for another focus the snap also sees the source track.
        localDropIndex = sameFocus
            ? SegmentTrackOrchestrator<WorkspaceScene>.GetSnapIndex(focus.Scenes, scene, proposedLocalDropIndex)
            : SegmentTrackOrchestrator<WorkspaceScene>.GetSnapIndex(sourceFocus.Scenes, focus.Scenes, scene, proposedLocalDropIndex);

        // A cross-focus move validates the whole dragged list between the two tracks.
        if (!sameFocus)
            return SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentRangeBetweenTracks(
                    sourceFocus.Scenes,
                    focus.Scenes,
                    _dragScenes!,
                    proposedLocalDropIndex,
                    timestampTrack)
                .Success;

        // A multi-scene move within the same focus validates the dragged range inside that track.
        return SegmentTrackOrchestratorRules<WorkspaceScene>.CanMoveSegmentRangeWithinTrack(
                focus.Scenes,
                _dragScenes!,
                proposedLocalDropIndex,
                timestampTrack)
            .Success;
    }
}
