/*
 * Prepares and plays the settle animation that follows a scene move or shift, runs live previews
 * of timestamp resize and shift drags, and resolves what lies under a pointer. For scenes,
 * PrepareSceneDropSettle records the start and end rectangles of each scene that will move, plus a
 * snapshot of blank space cells. CompletePreparedSceneSettle then runs after the command, diffs
 * the blank cells and sends a single message to the content visual. Each timestamp drag follows
 * Begin, then Update on each pointer move, then Commit, which clears the drag state before raising
 * its completion event. ResolveHit tries resize handles first, then items, the selected focus
 * interior and connections.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Elvoro.Core.Geometry;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Constants;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.Viewer.Contracts;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using SkiaSharp;
using Rect = Elvoro.VisualCore.Geometry.Rect;
using SceneMoveOutcome = Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel.MoveSceneCommand.SceneMoveOutcome;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    // Prepares the settle animation for a move or split. The prepared payload is published only
    // after the command reports success and a content visual exists, so failed moves cannot animate.
    private void PrepareSceneDropSettle(SceneDropTarget target, int landingLocalDropIndex)
    {
        // Settles are prepared only for a drag onto its own focus with a Move or Shift outcome;
        // anything else drops a payload left from an earlier target so it cannot be sent later.
        if (_contentVisual == null || _dragFocus == null || _layout == null || target.Focus.Id != _dragFocus.Id ||
            _sceneDropOutcome is not (SceneMoveOutcome.Move or SceneMoveOutcome.Shift))
        {
            DiscardPreparedSceneSettle();
            return;
        }

        // The key covers everything the payload depends on, so repeated calls for the same target
        // keep the prepared items and skip recomputing them on each pointer move.
        var key = (target.Focus.Id, target.LocalDropIndex, target.CommandLocalDropIndex, _sceneDropOutcome);
        if (_sceneSettleKey is { } current && current == key)
        {
            return;
        }

        _sceneSettleKey = key;
        var focus = target.Focus;
        // The dragged block spans the first to the last dragged scene; its space-grid range and
        // the landing cell feed the shift calculation below.
        var dragRange = focus.Scenes.GetRangeBetween(_dragScenes[0], _dragScenes[^1]);
        var dragSpaceRange = focus.Scenes.GetSpaceGridRange(dragRange);
        int dragSpaceStart = focus.Scenes.GetSpaceIndex(landingLocalDropIndex);
        var items = new List<SceneSettleItemTarget>();

        foreach (var scene in focus.Scenes.Items)
        {
            int targetStart = scene.Start;
            if (_sceneDropOutcome == SceneMoveOutcome.Move)
            {
                if (_dragScenes.Any(dragged => dragged.Id == scene.Id))
                {
                    // In a Move every dragged scene shifts by the same offset, so the block keeps
                    // its shape: first dragged start 4 and landing index 10 add 6 to each dragged
                    // scene.
                    targetStart += landingLocalDropIndex - _dragScenes[0].Start;
                }
            }
            else
            {
                // In a Shift, scenes move whole cells. The resolved cell change becomes a local
                // offset equal to the difference between the two cells' start indexes.
                int currentSpace = focus.Scenes.GetSpaceIndex(scene.Start);
                int targetSpace = WorkspaceDragGeometry.ResolveShiftedCellIndex(currentSpace, dragSpaceRange, dragSpaceStart);
                if (targetSpace != currentSpace)
                {
                    int currentLocal = focus.Scenes.GetSpaceIndexRange(currentSpace).Start;
                    int targetLocal = focus.Scenes.GetSpaceIndexRange(targetSpace).Start;
                    targetStart += targetLocal - currentLocal;
                }
            }

            // Scenes that stay in place get no settle item, so only moving scenes animate.
            if (targetStart == scene.Start)
            {
                continue;
            }

            // The animation runs from the scene's current body bounds to the same vertical band at
            // its target global start, mapped to pixels by the gap map.
            var from = WorkspaceHitboxes.BodyOf(VisualBoundsOf(scene), scene);
            int targetGlobalStart = focus.Start + targetStart;
            var to = new Rect(
                _layout.GapMap.LeftPx(targetGlobalStart),
                from.Top,
                _layout.GapMap.RightExclusivePx(targetGlobalStart + scene.Length),
                from.Bottom);
            items.Add(new SceneSettleItemTarget(scene.Id.Value, from, to));
        }

        _pendingSceneSettleItems = items;
        _pendingBlankFocusId = focus.Id;
        // This snapshot is taken before the command runs. ResolvePostCommitBlankGrowTargets
        // compares it with one taken after the commit.
        _pendingBlankCellsBeforeCommit = SnapshotBlankCells(focus);
    }

    // Records the global start of every space-grid cell that holds no scene. Comparing a
    // snapshot taken before commit with one taken after gives the blank cells to settle.
    private static HashSet<int> SnapshotBlankCells(Elvoro.AppDomain.Workspace.Managers.Focus focus)
    {
        var blanks = new HashSet<int>();
        // Walks the focus in steps of one space length. Each cell whose range no scene segment
        // overlaps is stored by its global start, so snapshots compare directly across layouts.
        for (int localStart = 0; localStart < focus.Length; localStart += AppConst.SpaceLength)
        {
            var localRange = new HalfOpenRange(localStart, AppConst.SpaceLength);
            if (!focus.Scenes.GetSegmentsOverlapping(localRange).Any())
            {
                blanks.Add(focus.Start + localStart);
            }
        }

        return blanks;
    }

    private Rect EmptySlotBarRect(int globalSpace, int barTop, int barBottom) =>
        new(
            _layout!.GapMap.LeftPx(globalSpace),
            barTop,
            _layout.GapMap.RightInclusivePx(globalSpace + AppConst.SpaceLength),
            barBottom);

    /// <summary>
    /// Runs after the move command. A failure or a missing prepared key discards everything, so
    /// only successful moves animate.
    /// </summary>
    internal void CompletePreparedSceneSettle(bool commandSucceeded)
    {
        if (!commandSucceeded || _sceneSettleKey == null || _contentVisual == null)
        {
            DiscardPreparedSceneSettle();
            return;
        }

        // Must run before DiscardPreparedSceneSettle, which clears the before-commit snapshot that
        // this diff depends on.
        var matBarBlankGrows = ResolvePostCommitBlankGrowTargets();

        var items = _pendingSceneSettleItems;
        // With animations disabled the duration is zero, so the settle is sent but finishes at
        // once.
        long duration = AnimationsEnabled ? RenderClock.FromMilliseconds(360.0) : 0;
        _contentVisual.Send(new WorkspaceSceneSettleMsg(items, matBarBlankGrows, RenderClock.NowTicks, duration));
        // Keeps the last sent blank targets so tests can inspect them.
        _lastSentSceneSettleBlanksForTests = matBarBlankGrows;
        DiscardPreparedSceneSettle();
    }

    // Post-commit diff. The layout now reflects the committed order/split, so each cell that is
    // blank after the commit but was not blank before gets its destination bar geometry.
    private IReadOnlyList<SceneSettleBlankTarget> ResolvePostCommitBlankGrowTargets()
    {
        var before = _pendingBlankCellsBeforeCommit;
        // The focus is looked up again by id so that the post-commit snapshot reads the committed
        // scenes. If it is gone, no blank cells grow.
        if (before == null || _pendingBlankFocusId == null ||
            Workspace?.FindFocus(_pendingBlankFocusId.Value) is not { } focus || _layout == null)
        {
            return Array.Empty<SceneSettleBlankTarget>();
        }

        var after = SnapshotBlankCells(focus);
        var focusVisual = VisualBoundsOf(focus);
        // The bar ends 32 rows above the focus bottom and spans 18 rows inclusive: a bottom of 200
        // gives rows 151 through 168.
        int projectBarBottom = focusVisual.Bottom - 32;
        int projectBarTop = projectBarBottom - 18 + 1;

        var results = new List<SceneSettleBlankTarget>();
        foreach (int space in after)
        {
            // Cells that were already blank before the commit are skipped; only newly emptied
            // cells grow.
            if (before.Contains(space))
            {
                continue;
            }

            var rect = EmptySlotBarRect(space, projectBarTop, projectBarBottom);
            // Start and end rectangles are the same, so the movement comes from the Grow mode
            // rather than from a change of position.
            results.Add(new SceneSettleBlankTarget(
                _pendingBlankFocusId.Value.Value,
                rect,
                rect,
                SceneSettleBlankMode.Grow));
        }

        return results;
    }

    private void DiscardPreparedSceneSettle()
    {
        _sceneSettleKey = null;
        _pendingSceneSettleItems = Array.Empty<SceneSettleItemTarget>();
        _pendingBlankCellsBeforeCommit = null;
        _pendingBlankFocusId = null;
    }

    private static int SnapLocalToSpaceGrid(Elvoro.AppDomain.Workspace.Managers.Focus focus, int rawLocalDropIndex)
    {
        // Rounds the global position down to a space boundary, then converts back to local. With a
        // space length of 4, focus start 10 and raw index 7: global 17 snaps to 16, giving local
        // 6. Math.Max keeps a boundary that falls before the focus start at 0.
        int globalSpaceStart = (focus.Start + rawLocalDropIndex) / AppConst.SpaceLength * AppConst.SpaceLength;
        return Math.Max(0, globalSpaceStart - focus.Start);
    }

    private Rect GhostRectFor(WorkspaceScene scene, SceneDropTarget target, int landingLocalDropIndex)
    {
        // The scene keeps its offset inside the dragged range, so a multi-scene ghost keeps its
        // shape at the landing index.
        int offsetWithinRange = scene.Start - _dragRangeLocalStart;
        int landingGlobalStart = target.Focus.Start + landingLocalDropIndex + offsetWithinRange;
        int landingGlobalEnd = landingGlobalStart + scene.Length;

        int top = target.AnchorRect.Top;
        int bottom = target.AnchorRect.Bottom;
        // Inside the drag's own focus the ghost keeps the scene's original vertical band. In
        // another focus it takes the drop anchor's band.
        if (_dragFocus != null &&
            target.Focus.Id.Equals(_dragFocus.Id) &&
            _dragOriginRects.TryGetValue(scene.Id, out var originRect))
        {
            top = originRect.Top;
            bottom = originRect.Bottom;
        }

        return new Rect(
            _layout!.GapMap.LeftPx(landingGlobalStart),
            top,
            _layout.GapMap.RightExclusivePx(landingGlobalEnd),
            bottom);
    }

/// <summary>
/// Resize reports the timestamp, the size delta and whether the left edge moved. Shift reports the
/// timestamp and the drop index. Both events are raised only from the commit methods.
/// </summary>
public event Action<Timestamp, int, bool>? TimestampResizeCompleted;
public event Action<Timestamp, int>? TimestampShiftCompleted;
/// <summary>
/// When a validator is not set, every candidate counts as valid, with the reason "not checked".
/// </summary>
internal Func<Timestamp, int, bool, SceneDropValidation>? TimestampResizeValidator { get; set; }
internal Func<Timestamp, int, SceneDropValidation>? TimestampShiftValidator { get; set; }

internal void BeginTimestampResize(Timestamp timestamp, bool isLeftEdge, int worldX)
{
    _timestampResizeTarget = timestamp;
    // Marks the timestamp as the dragged item. The clear methods call SendDragEffect with no
    // argument.
    SendDragEffect(timestamp.Id.Value);
    _timestampResizeIsLeftEdge = isLeftEdge;
    _timestampResizeOriginRect = WorkspaceHitboxes.TimestampHeaderOf(VisualBoundsOf(timestamp));
    _timestampResizeSizeDelta = 0;
    // Hover is suppressed for every item while the drag runs; clearing the drag resets the filter
    // to null.
    HoverFilter = _ => false;
    // Resets cached validation results so that results from an earlier drag are not reused.
    _timestampResizeValidationMemo.Reset();
    // Runs one update right away so the ghost and the validity are set before the first pointer
    // move.
    UpdateTimestampResizeGhost(worldX);
}

internal void UpdateTimestampResizeGhost(int worldX)
{
    if (_timestampResizeTarget == null || _layout == null || Workspace == null)
    {
        return;
    }

    var timestamp = _timestampResizeTarget;
    int spaceLength = AppConst.SpaceLength;
    // The pointer is in gap-map index units, while track ranges are in spaces; dividing by the
    // space length and rounding snaps the edge to the nearest space.
    int pointerIndex = _layout.GapMap.PixelToIndex(worldX);
    int oldStart = Workspace.TimestampTrack(TimestampAreaOf(timestamp)).GetRangeOf(timestamp).Start;

    if (_timestampResizeIsLeftEdge)
    {
        int rightEdge = oldStart + timestamp.Length;
        int maxStart = rightEdge - 1;
        // The left edge may not cross the right edge. With start 3 and length 5, the right edge is
        // 8, so the start is clamped to 0 through 7. A pointer rounding to 1 gives length 7 and a
        // delta of +2.
        int clampedStart = Math.Max(0, Math.Min(maxStart, (int)Math.Round((double)pointerIndex / spaceLength)));
        int newLength = rightEdge - clampedStart;
        _timestampResizeSizeDelta = newLength - timestamp.Length;
        _timestampResizeGhostRect = new Rect(
            _layout.GapMap.LeftPx(clampedStart * spaceLength),
            _timestampResizeOriginRect.Top,
            _timestampResizeOriginRect.Right,
            _timestampResizeOriginRect.Bottom);
    }
    else
    {
        // The right edge stays at least one space past the start. With start 3, a pointer rounding
        // to 2 still gives end 4 and length 1.
        int newEnd = Math.Max(oldStart + 1, (int)Math.Round((double)pointerIndex / spaceLength));
        int newLength = newEnd - oldStart;
        _timestampResizeSizeDelta = newLength - timestamp.Length;
        _timestampResizeGhostRect = new Rect(
            _timestampResizeOriginRect.Left,
            _timestampResizeOriginRect.Top,
            _layout.GapMap.RightExclusivePx((oldStart + newLength) * spaceLength),
            _timestampResizeOriginRect.Bottom);
    }

    var length = _timestampResizeSizeDelta;
    var edge = _timestampResizeIsLeftEdge;

    // Validation is cached by delta and edge, so the validator runs once per distinct candidate in
    // a drag instead of on every pointer move.
    if (_timestampResizeValidationMemo.TryGet(
            (Length: length, IsLeftEdge: edge),
            out bool valid,
            out var reason))
    {
        _timestampResizeIsValid = valid;
        _timestampResizeValidationReason = reason;
    }
    else
    {
        var validation = TimestampResizeValidator?.Invoke(timestamp, _timestampResizeSizeDelta, _timestampResizeIsLeftEdge);
        _timestampResizeIsValid = validation?.IsValid ?? true;
        _timestampResizeValidationReason = validation?.Reason ?? "not checked";
        _timestampResizeValidationMemo.Store(
            (Length: length, IsLeftEdge: edge),
            _timestampResizeIsValid,
            _timestampResizeValidationReason);
    }
    PublishTimestampResizeDebug();
    InvalidateVisual();
}

internal void CommitTimestampResize()
{
    // An invalid resize, or one that ends at its original size, raises no event.
    if (_timestampResizeTarget == null || !_timestampResizeIsValid || _timestampResizeSizeDelta == 0)
    {
        ClearTimestampResize();
        return;
    }

    var timestamp = _timestampResizeTarget;
    int sizeDelta = _timestampResizeSizeDelta;
    bool isLeftEdge = _timestampResizeIsLeftEdge;
    // Drag state is cleared before the event so that handlers see an idle layer.
    ClearTimestampResize();
    TimestampResizeCompleted?.Invoke(timestamp, sizeDelta, isLeftEdge);
}

private void ClearTimestampResize()
{
    SendDragEffect();
    _timestampResizeTarget = null;
    _timestampResizeIsLeftEdge = false;
    _timestampResizeOriginRect = default;
    _timestampResizeGhostRect = default;
    _timestampResizeSizeDelta = 0;
    _timestampResizeIsValid = true;
    _timestampResizeValidationReason = "not checked";
    _timestampResizeValidationMemo.Reset();
    HoverFilter = null;
    InvalidateVisual();
}

private void PublishTimestampResizeDebug()
{
    if (!DebugChromeVisible || _timestampResizeTarget == null)
    {
        return;
    }

    SceneDragDebugChanged?.Invoke(
        $"timestamp resize move\n" +
        $"payload: timestamp {_timestampResizeTarget.Id} ({_timestampResizeTarget.Text})\n" +
        $"target: edge={(_timestampResizeIsLeftEdge ? "left" : "right")}, sizeDelta={_timestampResizeSizeDelta}, valid={_timestampResizeIsValid}\n" +
        $"reason: {_timestampResizeValidationReason}");
}

internal void BeginTimestampShift(Timestamp timestamp, int worldX)
{
    _timestampShiftTarget = timestamp;
    SendDragEffect(timestamp.Id.Value);
    _timestampShiftOriginRect = WorkspaceHitboxes.TimestampHeaderOf(VisualBoundsOf(timestamp));
    _timestampShiftGhostRect = _timestampShiftOriginRect;
    HoverFilter = _ => false;
    _timestampShiftValidationMemo.Reset();
    UpdateTimestampShiftGhost(worldX);
}

internal void UpdateTimestampShiftGhost(int worldX)
{
    if (_timestampShiftTarget == null || _layout == null || Workspace == null)
    {
        return;
    }

    var timestamp = _timestampShiftTarget;
    var dropTarget = ResolveTimestampDropTarget(worldX);
    // With no drop target, the previous drop index, ghost and validity stay as they were.
    if (dropTarget == null)
    {
        PublishTimestampShiftDebug();
        return;
    }

    _timestampShiftDropIndex = dropTarget.DropIndex;
    var track = Workspace.TimestampTrack(TimestampAreaOf(timestamp));
    var areaTimestamps = track.Items;
    int sourceIndex = track.IndexOf(timestamp);
    int spaceLength = track.SpaceLength;
    int targetRangeStart = track.GetRangeOf(areaTimestamps[dropTarget.DropIndex]).Start;
    // Moving left inserts before the target and moving right inserts after it. A target at start
    // 10 with length 3 gives an insertion at space 10 or at space 13, scaled to index units.
    int insertionPosition = dropTarget.DropIndex < sourceIndex
        ? targetRangeStart * spaceLength
        : (targetRangeStart + areaTimestamps[dropTarget.DropIndex].Length) * spaceLength;
    // Dropping on the timestamp's own index gives no insertion point, which also hides the
    // insertion line.
    _timestampShiftInsertionWorldX = dropTarget.DropIndex == sourceIndex
        ? null
        : _layout.GapMap.GapCenterPx(insertionPosition);

    // When moving right, the ghost lines up with the target's end. A target at 10 with length 3
    // and a dragged length of 2 puts the ghost at spaces 11 to 13.
    int displayStart = dropTarget.DropIndex > sourceIndex
        ? targetRangeStart + areaTimestamps[dropTarget.DropIndex].Length - timestamp.Length
        : targetRangeStart;
    int displayEx = displayStart + timestamp.Length;
    _timestampShiftGhostRect = new Rect(
        _layout.GapMap.LeftPx(displayStart * spaceLength),
        _timestampShiftOriginRect.Top,
        _layout.GapMap.RightExclusivePx(displayEx * spaceLength),
        _timestampShiftOriginRect.Bottom);

    // Validation is cached by drop index for the current drag.
    if (_timestampShiftValidationMemo.TryGet(
            dropTarget.DropIndex,
            out bool valid,
            out var reason))
    {
        _timestampShiftIsValid = valid;
        _timestampShiftValidationReason = reason;
    }
    else
    {
        var validation = TimestampShiftValidator?.Invoke(timestamp, dropTarget.DropIndex);
        _timestampShiftIsValid = validation?.IsValid ?? true;
        _timestampShiftValidationReason = validation?.Reason ?? "not checked";
        _timestampShiftValidationMemo.Store(
            dropTarget.DropIndex,
            _timestampShiftIsValid,
            _timestampShiftValidationReason);
    }
    PublishTimestampShiftDebug();
    InvalidateVisual();
}

internal void CommitTimestampShift()
{
    // Only validity is checked here, so a valid drop on the timestamp's own index still raises
    // TimestampShiftCompleted.
    if (_timestampShiftTarget == null || !_timestampShiftIsValid)
    {
        ClearTimestampShift();
        return;
    }

    var timestamp = _timestampShiftTarget;
    int dropIndex = _timestampShiftDropIndex;
    ClearTimestampShift();
    TimestampShiftCompleted?.Invoke(timestamp, dropIndex);
}

private void ClearTimestampShift()
{
    SendDragEffect();
    _timestampShiftTarget = null;
    _timestampShiftOriginRect = default;
    _timestampShiftGhostRect = default;
    _timestampShiftInsertionWorldX = null;
    _timestampShiftDropIndex = 0;
    _timestampShiftIsValid = true;
    _timestampShiftValidationReason = "not checked";
    _timestampShiftValidationMemo.Reset();
    HoverFilter = null;
    InvalidateVisual();
}

private void PublishTimestampShiftDebug()
{
    if (!DebugChromeVisible || _timestampShiftTarget == null)
    {
        return;
    }

    SceneDragDebugChanged?.Invoke(
        $"timestamp shift move\n" +
        $"payload: timestamp {_timestampShiftTarget.Id} ({_timestampShiftTarget.Text})\n" +
        $"target: dropIndex={_timestampShiftDropIndex}, valid={_timestampShiftIsValid}\n" +
        $"reason: {_timestampShiftValidationReason}");
}

private TimestampDropTarget? ResolveTimestampDropTarget(double worldX)
{
    if (_layout == null || Workspace == null || _timestampShiftTarget == null)
    {
        return null;
    }

    var track = Workspace.TimestampTrack(TimestampAreaOf(_timestampShiftTarget));
    // An empty track yields no target, so the index lookup below runs only when the track has
    // items.
    if (track.Items.Count == 0)
    {
        return null;
    }

    var areaTimestamps = track.Items;
    int stride = track.SpaceLength;
    int pixelIndex = _layout.GapMap.PixelToIndex((int)Math.Round(worldX));
    // A negative pixel index is clamped to space 0.
    int localSpaceIndex = Math.Max(0, pixelIndex / stride);
    var spaceRanges = areaTimestamps.Select(track.GetRangeOf).ToList();
    int index = WorkspaceDragGeometry.ResolveTimestampDropIndex(spaceRanges, localSpaceIndex);
    return new TimestampDropTarget(areaTimestamps[index], index);
}

private void DrawTimestampShiftInsertionLine(
    DrawingContext context,
    double offsetX,
    double offsetY,
    double scale)
{
    if (_timestampShiftTarget == null || _timestampShiftInsertionWorldX is not { } worldX)
    {
        return;
    }

    // The line uses the hover border colour while the drop is valid, and the palette's invalid
    // colour otherwise, with IndianRed when no palette is set.
    var color = _timestampShiftIsValid ? HoverStyle.BorderColor : (_palette?.Invalid ?? Colors.IndianRed);
    DrawSeamLineWorld(
        context,
        worldX,
        _timestampShiftOriginRect.Top,
        _timestampShiftOriginRect.Bottom,
        offsetX,
        offsetY,
        scale,
        color);
}

internal WorkspaceHit ResolveHit(
    double worldX,
    double worldY,
    bool forHover = false,
    bool allowSelectedFocusInterior = false)
{
    // Resize handles are tested first, so edges win over the bodies they overlap: scene handles,
    // then timestamp edges, then background focus edges.
    if (HitTestSceneResizeHandle(worldX, worldY) is (var resizeScene, var resizeHandle))
    {
        return WorkspaceHit.ForSceneResize(resizeScene, resizeHandle);
    }

    if (HitTestTimestampResizeHandle(worldX, worldY) is (var resizeTimestamp, var isLeftEdge))
    {
        return WorkspaceHit.ForTimestampResize(resizeTimestamp, isLeftEdge);
    }

    if (HitTestBackgroundFocusResizeHandle(worldX, worldY) is (var resizeFocus, var isTopEdge))
    {
        return WorkspaceHit.ForBackgroundFocusResize(resizeFocus, isTopEdge);
    }

    if (forHover)
    {
        int hoverX = (int)Math.Round(worldX);
        int hoverY = (int)Math.Round(worldY);
        // For hover, the item already hovered is kept while the pointer stays on it, which
        // prevents flicker between overlapping items.
        if (hoverX >= 0 && hoverY >= 0 && TryStickToHovered(hoverX, hoverY) && _hoveredItem is { } sticky)
        {
            return BuildItemHit(sticky, isExact: true);
        }
    }

    if (ResolveItemHit(worldX, worldY, forHover) is { } itemHit)
    {
        return itemHit;
    }

    // The interior of the selected focus is hit only when the caller allows it, and only after
    // every item has missed.
    if (allowSelectedFocusInterior &&
        ResolveSelectedFocusInteriorHit(worldX, worldY) is { } selectedFocus)
    {
        return WorkspaceHit.ForFocus(selectedFocus, isExact: true);
    }

    // Connections come last, so any item or focus over a connection takes precedence.
    if (HitTestConnection(worldX, worldY, out var connRectHit) is var connId and not null)
    {
        return WorkspaceHit.ForConnection(connId.Value);
    }

    return WorkspaceHit.Empty;
}
}
